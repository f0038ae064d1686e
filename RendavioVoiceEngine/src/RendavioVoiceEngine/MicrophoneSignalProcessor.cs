/*
 * Cleans up a buffer of 16-bit little-endian mono PCM in place and reports its loudest sample. A
 * first pass decodes each sample, optionally high-pass filters it, applies the manual gain, stores
 * it in _scratch and sums its energy. The buffer's RMS then sets the automatic gain and the
 * noise-gate target. A second pass applies the smoothed gate, the automatic gain, optional
 * compression and the limiter, and writes the samples back. Filter memory and both gains carry
 * over between calls, so one instance must see buffers in stream order.
 */
namespace RendavioVoiceEngine;

// A caller-supplied input buffer is processed deterministically. It does not
// need a Windows audio endpoint and must remain independent of capture timing.
internal sealed class MicrophoneSignalProcessor
{
    private const float HighPassCutoffHz = 80f;
    private const float CompressorThreshold = 0.65f;
    private const float CompressorRatio = 3.5f;
    private const float LimiterCeiling = 0.98f;
    private const float AutomaticTargetRms = 0.16f;
    private const float AutomaticMinimumGain = 0.7f;
    private const float AutomaticMaximumGain = 2.25f;
    private const float GateClosedGain = 0.03f;

    private readonly float _highPassAlpha;
    private volatile bool _enhancementEnabled = true;
    private volatile bool _automaticLevelEnabled = true;
    private volatile bool _noiseGateEnabled;
    private volatile int _noiseGateThresholdDb = -48;
    private float _previousInput;
    private float _previousHighPassed;
    private float _automaticGain = 1f;
    private float _gateGain = 1f;
    private float[] _scratch = [];

    public MicrophoneSignalProcessor(EngineAudioOptions audio)
    {
        const float rcSeconds = 1f / (2f * MathF.PI * HighPassCutoffHz);
        const float dtSeconds = 1f / EngineConstants.SampleRate;
        // First-order high-pass coefficient for an 80 Hz cutoff: RC ≈ 0.001989 s and dt ≈
        // 0.0000208 s give alpha ≈ 0.9896.
        _highPassAlpha = rcSeconds / (rcSeconds + dtSeconds);
        ApplySettings(audio);
    }

    // Processing reads these volatile fields once per buffer.
    public void ApplySettings(EngineAudioOptions audio)
    {
        _enhancementEnabled = audio.VoiceEnhancementEnabled;
        _automaticLevelEnabled = audio.AutomaticMicLevelEnabled;
        _noiseGateEnabled = audio.NoiseGateEnabled;
        // The threshold is held to -60..-30 dB, so -20 becomes -30. Disabling automatic level or
        // the gate snaps that gain back to unity at once instead of waiting for smoothing.
        _noiseGateThresholdDb = Math.Clamp(audio.NoiseGateThresholdDb, -60, -30);
        if (!_automaticLevelEnabled)
        {
            _automaticGain = 1f;
        }
        if (!_noiseGateEnabled)
        {
            _gateGain = 1f;
        }
    }

    /// <summary>Mutates <paramref name="buffer"/> and returns its peak amplitude.</summary>
    public int ProcessInPlace(byte[] buffer, float manualGain)
    {
        // Buffers shorter than one sample come back untouched with peak 0. With an odd length, the
        // trailing byte is never read or written.
        if (buffer.Length < 2)
        {
            return 0;
        }

        // Manual gain is limited to 0..1.5, so a negative value silences the buffer.
        manualGain = Math.Clamp(manualGain, 0f, 1.5f);
        var enhancementEnabled = _enhancementEnabled;
        var automaticLevelEnabled = _automaticLevelEnabled;
        var noiseGateEnabled = _noiseGateEnabled;
        var noiseGateThresholdDb = _noiseGateThresholdDb;
        double sumSquared = 0;
        var sampleCount = buffer.Length / sizeof(short);
        EnsureScratch(sampleCount);
        for (var index = 0; index < sampleCount; index++)
        {
            var byteIndex = index * sizeof(short);
            var sample = (short)(buffer[byteIndex] | (buffer[byteIndex + 1] << 8));
            var value = sample / 32768f;
            if (enhancementEnabled)
            {
                var highPassed = _highPassAlpha * (_previousHighPassed + value - _previousInput);
                _previousInput = value;
                _previousHighPassed = highPassed;
                value = highPassed;
            }
            value *= manualGain;
            _scratch[index] = value;
            sumSquared += value * value;
        }

        // The gate target and automatic gain both depend on the whole-buffer RMS, which is why the
        // first pass stores samples instead of writing them back.
        var rms = sampleCount > 0 ? (float)Math.Sqrt(sumSquared / sampleCount) : 0f;
        UpdateAutomaticGain(rms, sampleCount, automaticLevelEnabled, noiseGateEnabled, noiseGateThresholdDb);
        var targetGate = 1f;
        if (noiseGateEnabled)
        {
            var thresholdLinear = DbToLinear(noiseGateThresholdDb);
            // At the default -48 dB the gate opens once RMS reaches about 0.00398. Below that, the
            // gain heads toward 0.03 rather than full silence.
            targetGate = rms >= thresholdLinear ? 1f : GateClosedGain;
        }

        // Per-sample coefficients: the 8 ms attack gives about 0.0026 and the 180 ms release about
        // 0.000116, so the gate opens quickly and closes slowly.
        var attackAlpha = OnePoleCoefficient(0.008f);
        var releaseAlpha = OnePoleCoefficient(0.18f);
        var peak = 0;
        for (var index = 0; index < sampleCount; index++)
        {
            var byteIndex = index * sizeof(short);
            var value = _scratch[index];
            var gateAlpha = targetGate > _gateGain ? attackAlpha : releaseAlpha;
            _gateGain += (targetGate - _gateGain) * gateAlpha;
            value *= _automaticGain * _gateGain;
            if (enhancementEnabled)
            {
                value = Compress(value);
            }
            value = Math.Clamp(value, -LimiterCeiling, LimiterCeiling);
            var output = WritePcm16(buffer, byteIndex, value);
            // Mapping short.MinValue to short.MaxValue keeps the reported peak within 0..32767.
            var magnitude = output == short.MinValue ? short.MaxValue : Math.Abs((int)output);
            if (magnitude > peak)
            {
                peak = magnitude;
            }
        }

        return peak;
    }

    private void EnsureScratch(int samples)
    {
        if (_scratch.Length >= samples)
        {
            return;
        }

        // Grows to at least 2048 or double the old size: 480 samples gives 2048, then 3000 gives
        // 4096. The array is never shrunk.
        var capacity = Math.Max(samples, Math.Max(2048, _scratch.Length * 2));
        _scratch = new float[capacity];
    }

    private void UpdateAutomaticGain(float rms, int sampleCount, bool automatic, bool gateEnabled, int thresholdDb)
    {
        if (!automatic)
        {
            _automaticGain = 1f;
            return;
        }

        // With the gate off the floor is 0.004. With a -30 dB gate it is about 0.0316 × 0.65 ≈
        // 0.0206.
        var gateFloor = gateEnabled ? DbToLinear(thresholdDb) : 0.004f;
        var speechFloor = Math.Max(0.004f, gateFloor * CompressorThreshold);
        float targetGain;
        if (rms <= speechFloor)
        {
            // Below the speech floor the gain drifts back to unity so that
            // silence and background noise are not amplified.
            targetGain = 1f;
        }
        else
        {
            // Gain aims the RMS at 0.16: an RMS of 0.08 gives 2.0, while 0.4 gives 0.4, which is
            // lifted to the 0.7 minimum.
            targetGain = Math.Clamp(
                AutomaticTargetRms / Math.Max(rms, 0.0001f),
                AutomaticMinimumGain,
                AutomaticMaximumGain);
        }

        // Smoothing scales with buffer duration. A 480-sample buffer lasts 10 ms, giving alpha ≈
        // 0.0645 when gain falls (0.15 s) and ≈ 0.0124 when it rises (0.8 s).
        var seconds = Math.Max(1, sampleCount) / (float)EngineConstants.SampleRate;
        var timeConstant = targetGain < _automaticGain
            ? 0.15f
            : 0.8f;
        var alpha = 1f - MathF.Exp(-seconds / timeConstant);
        _automaticGain += (targetGain - _automaticGain) * alpha;
        _automaticGain = Math.Clamp(_automaticGain, AutomaticMinimumGain, AutomaticMaximumGain);
    }

    private static float Compress(float value)
    {
        var magnitude = MathF.Abs(value);
        if (magnitude <= CompressorThreshold)
        {
            return value;
        }

        // Above 0.65 the excess is divided by 3.5, so 0.9 becomes 0.65 + 0.25/3.5 ≈ 0.7214, and
        // the sign is then restored.
        var compressed = CompressorThreshold + ((magnitude - CompressorThreshold) / CompressorRatio);
        return MathF.CopySign(compressed, value);
    }

    private static float DbToLinear(int db) => MathF.Pow(10f, db / 20f);

    private static float OnePoleCoefficient(float seconds)
        => 1f - MathF.Exp(-1f / (Math.Max(0.001f, seconds) * EngineConstants.SampleRate));

    private static short WritePcm16(byte[] buffer, int byteIndex, float value)
    {
        var clamped = Math.Clamp(value, -1f, 1f);
        // Scales by 32767 and rounds ties to even, so 0.5 gives 16384. The short is then written
        // low byte first.
        var sample = (short)Math.Clamp(
            (int)Math.Round(clamped * short.MaxValue),
            short.MinValue,
            short.MaxValue);
        buffer[byteIndex] = (byte)(sample & 0xff);
        buffer[byteIndex + 1] = (byte)((sample >> 8) & 0xff);
        return sample;
    }
}
