/*
 * Lists Windows audio endpoints and runs two local tests that never run together: a microphone
 * monitor that captures the microphone, converts and processes it into the engine format and plays
 * it back, and a sine test tone on an output device. Each start first stops both tests, builds its
 * NAudio chain on a thread-pool thread and stores the live objects in fields under _gate. The
 * update methods change the running chain's gain, volume and processor settings under the same
 * lock. The stop methods clear the fields under the lock and stop and dispose the devices outside
 * it. A failure is written to StartupDiagnostics and returned as an unsuccessful AudioTestResult
 * instead of being thrown.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using QuabeRel.Models;
using RendavioVoiceEngine;

namespace QuabeRel.Services;

// Local audio for the Voice page and first-run setup: the Windows endpoints, the microphone monitor
// (the engine's CaptureAudioConverter and MicrophoneSignalProcessor, played back) and the output test tone.
public sealed class AudioDeviceService : IDisposable
{
    /// <summary>
    /// The tone's base frequency and gain, applied before the user's volume scaling.
    /// </summary>
    private const float TestToneFrequencyHz = 440f;
    private const float TestToneGain = 0.25f;

    /// <summary>
    /// Guards the monitor and test fields. _monitorGain is also read in the capture callback
    /// without taking this lock.
    /// </summary>
    private readonly object _gate = new();
    private WasapiCapture? _monitorInput;
    private WasapiOut? _monitorOutput;
    private VolumeSampleProvider? _monitorVolume;
    private MicrophoneSignalProcessor? _monitorProcessor;
    /// <summary>
    /// A linear factor from Scale that is read for every captured buffer, so a change takes effect
    /// on the next buffer.
    /// </summary>
    private float _monitorGain;
    private WasapiOut? _testOutput;
    private VolumeSampleProvider? _testVolume;
    private bool _disposed;

    public IReadOnlyList<AudioDeviceOption> GetInputDevices() => GetDevices(DataFlow.Capture);

    public IReadOnlyList<AudioDeviceOption> GetOutputDevices() => GetDevices(DataFlow.Render);

    public Task<AudioTestResult> StartMicrophoneMonitorAsync(
        string inputId, string outputId,
        int inputVolume, int outputVolume,
        bool enhancement, bool autoLevel,
        bool noiseGate, int gateDb,
        Action<float> level) => Task.Run(() =>
    {
        // Starting either test stops both, so only one test holds devices at a time.
        StopAllTests();
        WasapiCapture? input = null;
        WasapiOut? output = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            MMDevice? inputDevice = FindDevice(enumerator, inputId);
            MMDevice? outputDevice = FindDevice(enumerator, outputId);
            // When both devices are missing, the message names the microphone.
            if (inputDevice is null || outputDevice is null)
            {
                return new AudioTestResult(false, inputDevice is null
                    ? "The selected microphone is not available."
                    : "The selected output device is not available.");
            }
            // Shared-mode capture using event sync with a 40 ms buffer.
            input = new WasapiCapture(inputDevice, true, 40) { ShareMode = AudioClientShareMode.Shared };

            // Converts whatever format the device captures into the engine's PCM format, so the
            // playback buffer below can be declared with the engine constants.
            var converter = new CaptureAudioConverter(input.WaveFormat);

            // Holds up to 500 ms of audio. When the buffer is full, new samples are discarded
            // instead of raising an error, so slow playback never stops capture.
            var playback = new BufferedWaveProvider(new WaveFormat(EngineConstants.SampleRate, EngineConstants.BitsPerSample, EngineConstants.Channels))
            {
                BufferDuration = TimeSpan.FromMilliseconds(500),
                DiscardOnBufferOverflow = true
            };
            // Volume is applied to float samples, and SampleToWaveProvider16 converts the result
            // back to 16-bit for WasapiOut. Scale allows up to 1.5 times.
            var volume = new VolumeSampleProvider(playback.ToSampleProvider()) { Volume = Scale(outputVolume) };
            var processor = new MicrophoneSignalProcessor(BuildOptions(enhancement, autoLevel, noiseGate, gateDb));
            // Shared-mode output using event sync with 60 ms of latency.
            output = new WasapiOut(outputDevice, AudioClientShareMode.Shared, true, 60);
            output.Init(new SampleToWaveProvider16(volume));

            // For each buffer: convert it, process it in place with the current gain, queue it for
            // playback and report the peak divided by 32767, so a full-scale 16-bit peak reads as
            // 1.0. This runs on the capture thread, and so does the level callback.
            input.DataAvailable += (_, e) =>
            {
                byte[] pcm = converter.Convert(e.Buffer, e.BytesRecorded);
                int peak = processor.ProcessInPlace(pcm, _monitorGain);
                playback.AddSamples(pcm, 0, pcm.Length);
                level(peak / 32767f);
            };
            // The objects are stored before playback and recording start, so an update or stop
            // that arrives afterwards finds them.
            lock (_gate)
            {
                _monitorInput = input;
                _monitorOutput = output;
                _monitorVolume = volume;
                _monitorProcessor = processor;
                _monitorGain = Scale(inputVolume);
            }
            // Output starts before capture, so the first captured buffers already have a player.
            output.Play();
            input.StartRecording();
            return new AudioTestResult(true, "Microphone test started.");
        }
        catch (Exception ex)
        {
            // If Play or StartRecording threw, the objects were already stored, and
            // StopMicrophoneMonitor takes and disposes them. The local disposes cover objects
            // created before they were stored.
            StopMicrophoneMonitor();
            input?.Dispose();
            output?.Dispose();
            return Failed("The microphone test could not be started.", ex);
        }
    });

    /// <summary>
    /// This only affects a running monitor, except that the gain is stored either way, and the next
    /// start overwrites it.
    /// </summary>
    public void UpdateMicrophoneMonitorSettings(int inputVolume, int outputVolume, bool enhancement, bool autoLevel, bool noiseGate, int gateDb)
    {
        lock (_gate)
        {
            _monitorGain = Scale(inputVolume);
            if (_monitorVolume is not null) _monitorVolume.Volume = Scale(outputVolume);
            _monitorProcessor?.ApplySettings(BuildOptions(enhancement, autoLevel, noiseGate, gateDb));
        }
    }

    /// <summary>
    /// Stopping runs on the thread pool, so the caller's thread does not wait for the device stop.
    /// </summary>
    public Task StopMicrophoneMonitorAsync() => Task.Run(StopMicrophoneMonitor);

    public Task<AudioTestResult> StartOutputTestAsync(string outputId, int volume) => Task.Run(() =>
    {
        StopAllTests();
        WasapiOut? output = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (FindDevice(enumerator, outputId) is not { } device)
            {
                return new AudioTestResult(false, "The selected output device is not available.");
            }
            output = new WasapiOut(device, AudioClientShareMode.Shared, true, 60);
            // The sine wave uses the engine's sample rate and channel count.
            var tone = new SignalGenerator(EngineConstants.SampleRate, EngineConstants.Channels) { Type = SignalGeneratorType.Sin, Frequency = TestToneFrequencyHz, Gain = TestToneGain };
            var toneVolume = new VolumeSampleProvider(tone) { Volume = Scale(volume) };
            output.Init(new SampleToWaveProvider16(toneVolume));
            lock (_gate)
            {
                _testOutput = output;
                _testVolume = toneVolume;
            }
            output.Play();
            return new AudioTestResult(true, "Output test started.");
        }
        catch (Exception ex)
        {
            StopOutputTest();
            output?.Dispose();
            return Failed("The output test could not be started.", ex);
        }
    });

    public void UpdateOutputTestVolume(int volume)
    {
        lock (_gate)
        {
            if (_testVolume is not null) _testVolume.Volume = Scale(volume);
        }
    }

    public Task StopOutputTestAsync() => Task.Run(StopOutputTest);

    public Task StopAllTestsAsync() => Task.Run(StopAllTests);

    /// <summary>
    /// The token only cancels waiting; the stop work still finishes on the thread pool.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken) => StopAllTestsAsync().WaitAsync(cancellationToken);

    public void Dispose()
    {
        // A second call does nothing. Disposing only stops both tests.
        if (_disposed) return;
        _disposed = true;
        StopAllTests();
    }

    private static IReadOnlyList<AudioDeviceOption> GetDevices(DataFlow flow)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // The default Multimedia endpoint is marked as default. With no default endpoint the
            // id is empty, so no device is marked.
            string defaultId = enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)
                ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia).ID
                : string.Empty;
            // Only active endpoints are listed, with the default first and the rest ordered by
            // name, ignoring case.
            return enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
                .Select(device => new AudioDeviceOption(device.ID, device.FriendlyName, true, device.ID == defaultId))
                .OrderByDescending(device => device.IsSystemDefault)
                .ThenBy(device => device.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Audio device list failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            // On failure the caller gets an empty list instead of an exception.
            return [];
        }
    }

    private void StopAllTests()
    {
        StopMicrophoneMonitor();
        StopOutputTest();
    }

    private void StopMicrophoneMonitor()
    {
        WasapiCapture? input;
        WasapiOut? output;
        lock (_gate)
        {
            (input, output) = (_monitorInput, _monitorOutput);
            (_monitorInput, _monitorOutput, _monitorVolume, _monitorProcessor) = (null, null, null, null);
        }
        // Errors from StopRecording are ignored so the capture and the output are still disposed.
        try { input?.StopRecording(); } catch { }
        input?.Dispose();
        output?.Stop();
        output?.Dispose();
    }

    private void StopOutputTest()
    {
        WasapiOut? output;
        lock (_gate)
        {
            output = _testOutput;
            (_testOutput, _testVolume) = (null, null);
        }
        output?.Stop();
        output?.Dispose();
    }

    private static EngineAudioOptions BuildOptions(bool enhancement, bool autoLevel, bool noiseGate, int gateDb) => new()
    {
        VoiceEnhancementEnabled = enhancement,
        AutomaticMicLevelEnabled = autoLevel,
        NoiseGateEnabled = noiseGate,
        NoiseGateThresholdDb = gateDb
    };

    /// <summary>
    /// Converts a percentage to a factor limited to 0–1.5: 80 gives 0.8, 200 gives 1.5, and -10
    /// gives 0.
    /// </summary>
    private static float Scale(int percent) => Math.Clamp(percent / 100f, 0f, 1.5f);

    private static MMDevice? FindDevice(MMDeviceEnumerator enumerator, string id)
    {
        try
        {
            // GetDevice throws for an unknown id, and that case returns null. A device that is
            // present but inactive also returns null.
            MMDevice device = enumerator.GetDevice(id);
            return device.State == DeviceState.Active ? device : null;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Audio device lookup failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            return null;
        }
    }

    private static AudioTestResult Failed(string message, Exception ex)
    {
        StartupDiagnostics.Write($"Audio test failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
        return new AudioTestResult(false, message);
    }
}
