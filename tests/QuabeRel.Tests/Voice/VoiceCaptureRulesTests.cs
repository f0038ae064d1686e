using NAudio.Wave;
using RendavioVoiceEngine;
using Xunit;

namespace QuabeRel.Tests.Voice;

/// <summary>The engine's capture rules: microphone formats to 48 kHz 16-bit mono, then the gate and the limiter.</summary>
public sealed class VoiceCaptureRulesTests
{
    [Fact]
    public void ConverterAveragesFloatStereoAndResamplesOtherRatesAcrossBuffers()
    {
        var floatStereo = new CaptureAudioConverter(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        var floats = new[] { 0.5f, 0.25f, -0.5f, 0f };
        var bytes = new byte[floats.Length * 4];
        Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
        Assert.Equal(new short[] { 12288, -8192 }, Samples(floatStereo.Convert(bytes, bytes.Length)));

        // 1 kHz at 44.1 kHz in ten 10 ms buffers: 4800 samples of the same tone at 48 kHz.
        var converter = new CaptureAudioConverter(new WaveFormat(44100, 16, 1));
        var output = new List<short>();
        for (var buffer = 0; buffer < 10; buffer++)
        {
            var input = new byte[441 * 2];
            for (var index = 0; index < 441; index++)
            {
                var sample = (short)Math.Round(16000 * Math.Sin(2 * Math.PI * 1000 * (buffer * 441 + index) / 44100));
                BitConverter.TryWriteBytes(input.AsSpan(index * 2), sample);
            }
            output.AddRange(Samples(converter.Convert(input, input.Length)));
        }

        Assert.InRange(output.Count, 4799, 4801);
        for (var index = 0; index < output.Count; index++)
        {
            Assert.InRange(output[index] - 16000 * Math.Sin(2 * Math.PI * 1000 * index / 48000), -160, 160);
        }
    }

    [Fact]
    public void ProcessorGateClosesBelowThresholdAndLimiterHoldsTheCeiling()
    {
        var gate = new MicrophoneSignalProcessor(new EngineAudioOptions
        {
            VoiceEnhancementEnabled = false,
            AutomaticMicLevelEnabled = false,
            NoiseGateEnabled = true,
            NoiseGateThresholdDb = -40
        });
        var quietPeak = 0;
        for (var buffer = 0; buffer < 50; buffer++)
        {
            quietPeak = gate.ProcessInPlace(Tone(146), 1f); // about -50 dBFS RMS
        }
        Assert.InRange(quietPeak, 0, 15);

        var loudPeak = 0;
        for (var buffer = 0; buffer < 5; buffer++)
        {
            loudPeak = gate.ProcessInPlace(Tone(4634), 1f); // about -20 dBFS RMS
        }
        Assert.InRange(loudPeak, 4400, 4700);

        var limiter = new MicrophoneSignalProcessor(new EngineAudioOptions { VoiceEnhancementEnabled = false, AutomaticMicLevelEnabled = false });
        Assert.Equal((int)Math.Round(0.98 * short.MaxValue), limiter.ProcessInPlace(Tone(short.MaxValue), 1.5f));
    }

    // One 20 ms buffer of a 1 kHz tone at 48 kHz.
    private static byte[] Tone(int amplitude)
    {
        var buffer = new byte[960 * 2];
        for (var index = 0; index < 960; index++)
        {
            BitConverter.TryWriteBytes(buffer.AsSpan(index * 2), (short)Math.Round(amplitude * Math.Sin(2 * Math.PI * 1000 * index / 48000)));
        }
        return buffer;
    }

    private static short[] Samples(byte[] pcm)
    {
        var samples = new short[pcm.Length / 2];
        Buffer.BlockCopy(pcm, 0, samples, 0, pcm.Length);
        return samples;
    }
}
