/*
 * Captures microphone audio through WASAPI in shared mode, converts each buffer to 16-bit mono
 * PCM, applies gain and signal processing, and then either holds the result in a short pre-roll
 * queue or hands it to a transmit pump. While the user is not talking, the most recent frames
 * (about 120 ms) are kept so that they are sent ahead of live audio when talking starts. Capture
 * problems are recorded in one error string that the health properties read. An unexpected stop
 * starts up to three delayed restart attempts on a background task. Suspending, muting and
 * disposing all end the current talk and drop pre-roll, and one lock keeps suspend and recovery
 * from starting or stopping capture at the same time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RendavioVoiceEngine;

internal sealed class VoiceCapture : IDisposable
{
    private const int PreRollMilliseconds = 120;
    /// <summary>
    /// Byte cap for pre-roll: sample rate × 2 bytes per 16-bit sample × 120 ms / 1000. At 48000 Hz
    /// this gives 11520 bytes. Multiplying before dividing keeps integer precision.
    /// </summary>
    private static readonly int MaxPreRollBytes = (EngineConstants.SampleRate * 2 * PreRollMilliseconds) / 1000;

    private readonly RendavioMumbleProtocol _protocol;
    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDevice _inputDevice;
    private readonly WasapiCapture _input;
    private readonly CaptureAudioConverter _converter;
    private readonly MicrophoneSignalProcessor _processor;
    private readonly VoiceTransmitPump _transmitPump;
    /// <summary>
    /// Serialises StartRecording/StopRecording between SetSuspended and the recovery task.
    /// </summary>
    private readonly object _captureRecoveryGate = new();
    /// <summary>
    /// Guards _preRoll and _preRollBytes, and also the switch of _talking to true, so no frame can
    /// land in pre-roll after it has been flushed.
    /// </summary>
    private readonly object _preRollGate = new();
    private readonly Queue<byte[]> _preRoll = new();
    private volatile bool _talking;
    private volatile bool _muted;
    private volatile bool _suspended;
    private float _gain;
    private bool _disposed;
    private long _lastMicFrameTick;
    private long _lastMicSignalTick;
    /// <summary>
    /// Incremented at each talk start. Comparing it with _loggedMicGeneration lets only the first
    /// transmitted frame of each talk be logged.
    /// </summary>
    private int _talkGeneration;
    private int _loggedMicGeneration;
    /// <summary>
    /// 0/1 flag set with Interlocked so that only one recovery task runs at a time.
    /// </summary>
    private int _captureRecoveryRunning;
    private int _preRollBytes;
    /// <summary>
    /// Empty means capture is healthy. It is written with Volatile.Write because the capture
    /// thread, the recovery task and callers all touch it.
    /// </summary>
    private string _lastCaptureError = string.Empty;

    public VoiceCapture(RendavioMumbleProtocol protocol, EngineAudioOptions audio)
    {
        _protocol = protocol;
        _gain = GainScale(audio.InputGainPercent);

        // Kept as nullable locals so the catch block can dispose only what was actually created
        // before the failure.
        MMDeviceEnumerator? enumerator = null;
        MMDevice? inputDevice = null;
        WasapiCapture? input = null;
        try
        {
            enumerator = new MMDeviceEnumerator();
            inputDevice = AudioDeviceResolver.ResolveInput(enumerator, audio.InputId, audio.InputName);
            input = new WasapiCapture(inputDevice, useEventSync: true, audioBufferMillisecondsLength: 80)
            {
                ShareMode = AudioClientShareMode.Shared
            };
            _enumerator = enumerator;
            _inputDevice = inputDevice;
            _input = input;
            _converter = new CaptureAudioConverter(input.WaveFormat);
            _processor = new MicrophoneSignalProcessor(audio);
            _transmitPump = new VoiceTransmitPump(_protocol);
            // Handlers are attached before StartRecording so the first buffer and any early stop
            // are seen.
            input.DataAvailable += Input_DataAvailable;
            input.RecordingStopped += Input_RecordingStopped;
            input.StartRecording();
            EngineLog.Write($"Voice input ready: '{_inputDevice.FriendlyName}' | native {_converter.SourceDescription} -> 48000 Hz / 16-bit / 1ch.");
        }
        catch
        {
            // Tears down whatever was built and rethrows the original exception. Each unsubscribe
            // and stop has its own try so one failure does not skip the rest.
            if (input is not null)
            {
                try
                {
                    input.DataAvailable -= Input_DataAvailable;
                }
                catch
                {
                }
                try
                {
                    input.RecordingStopped -= Input_RecordingStopped;
                }
                catch
                {
                }
                try
                {
                    input.StopRecording();
                }
                catch
                {
                }
                input.Dispose();
            }
            _transmitPump?.Dispose();
            inputDevice?.Dispose();
            enumerator?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Recent means stamped within the last 2000 ms (see IsRecent).
    /// </summary>
    public bool MicFrameRecent => IsRecent(Volatile.Read(ref _lastMicFrameTick));
    public bool MicSignalRecent => IsRecent(Volatile.Read(ref _lastMicSignalTick));
    public bool TransmitQueuedRecent => _transmitPump.TransmitRecent;
    /// <summary>
    /// A capture-side error takes precedence over the transmit pump's own error.
    /// </summary>
    public string LastTransmitError => string.IsNullOrWhiteSpace(_lastCaptureError) ? _transmitPump.LastError : _lastCaptureError;
    public bool CaptureHealthy => !_disposed && !_suspended && string.IsNullOrWhiteSpace(_lastCaptureError);
    public bool InputSuspended => _suspended;
    public long DroppedTransmitFrames => _transmitPump.DroppedFrameCount;
    public int QueuedTransmitFrames => _transmitPump.QueuedFrameCount;

    public void SetTalking(bool talking)
    {
        if (_disposed)
        {
            return;
        }
        // Repeated calls with the same state do nothing, so BeginTalk/EndTalk are not sent twice.
        if (_talking == talking)
        {
            return;
        }
        if (talking)
        {
            Interlocked.Increment(ref _talkGeneration);
            _transmitPump.BeginTalk();
            // Flushing pre-roll and setting _talking under the same lock as Input_DataAvailable
            // means each frame either enters pre-roll before the flush or goes straight to the
            // pump after it, so order is kept.
            lock (_preRollGate)
            {
                foreach (byte[] pcm in _preRoll)
                {
                    _transmitPump.QueuePcm(pcm);
                }
                _preRoll.Clear();
                _preRollBytes = 0;
                _talking = true;
            }
        }
        else
        {
            // No lock is needed here: frames arriving afterwards simply go back into pre-roll.
            _talking = false;
            _transmitPump.EndTalk();
        }
    }

    public void SetMuted(bool muted)
    {
        _muted = muted;
        // Muting ends the talk and drops buffered audio. Unmuting does not resume talking;
        // SetTalking(true) must be called again.
        if (muted)
        {
            _talking = false;
            _transmitPump.EndTalk();
            ClearPreRoll();
        }
    }

    public void ApplyAudio(EngineAudioOptions audio)
    {
        // For example, 80% gives 0.8, and 200% is capped at 1.5.
        _gain = GainScale(audio.InputGainPercent);
        _processor.ApplySettings(audio);
    }

    /// <summary>
    /// Returns true when capture is now in the requested state, and false if disposed or if
    /// resuming failed. The cheap check outside the lock is repeated inside it in case Dispose ran
    /// in between.
    /// </summary>
    public bool SetSuspended(bool suspended)
    {
        if (_disposed || _suspended == suspended)
        {
            return !_disposed;
        }

        lock (_captureRecoveryGate)
        {
            if (_disposed)
            {
                return false;
            }

            // Set before StopRecording so that Input_RecordingStopped sees the stop as intentional
            // and does not start recovery.
            _suspended = suspended;
            if (suspended)
            {
                _talking = false;
                _transmitPump.EndTalk();
                ClearPreRoll();
                try
                {
                    _input.StopRecording();
                }
                catch
                {
                }

                // Stop errors are ignored and the error is cleared, since this stop was requested.
                Volatile.Write(ref _lastCaptureError, string.Empty);
                return true;
            }

            try
            {
                _input.StartRecording();
                Volatile.Write(ref _lastCaptureError, string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                // _suspended is already false here, so CaptureHealthy reports false only through
                // this error text.
                Volatile.Write(ref _lastCaptureError, "Microphone resume failed: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Runs on the capture thread. A converted non-empty frame stamps the frame tick and clears any
    /// earlier error, because receiving data shows capture is working.
    /// </summary>
    private void Input_DataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_disposed || _suspended || e.BytesRecorded <= 0)
        {
            return;
        }

        byte[] pcm;
        try
        {
            pcm = _converter.Convert(e.Buffer, e.BytesRecorded);
        }
        catch (Exception ex)
        {
            Volatile.Write(ref _lastCaptureError, "Microphone conversion failed: " + ex.Message);
            return;
        }
        if (pcm.Length == 0)
        {
            return;
        }
        Volatile.Write(ref _lastMicFrameTick, Environment.TickCount64);
        Volatile.Write(ref _lastCaptureError, string.Empty);
        // Ticks are updated even when muted, so the activity indicators keep working while audio
        // is discarded.
        int peak = _processor.ProcessInPlace(pcm, _gain);
        if (peak >= 96)
        {
            Volatile.Write(ref _lastMicSignalTick, Environment.TickCount64);
        }
        if (_muted)
        {
            ClearPreRoll();
            return;
        }
        lock (_preRollGate)
        {
            if (!_talking)
            {
                _preRoll.Enqueue(pcm);
                _preRollBytes += pcm.Length;
                // Drops the oldest frames until the total fits the cap. With 3840-byte frames and
                // an 11520-byte cap, three frames are kept and a fourth enqueue removes the
                // oldest. A single frame larger than the cap is removed too, leaving the queue
                // empty.
                while (_preRollBytes > MaxPreRollBytes && _preRoll.Count > 0)
                {
                    byte[] removed = _preRoll.Dequeue();
                    _preRollBytes -= removed.Length;
                }
                return;
            }
        }
        // Logs only the first frame of each talk. For example, a peak of 16384 gives 16384 / 32767
        // × 100 ≈ 50%.
        int generation = Volatile.Read(ref _talkGeneration);
        if (Volatile.Read(ref _loggedMicGeneration) != generation)
        {
            Volatile.Write(ref _loggedMicGeneration, generation);
            int peakPercent = Math.Clamp((int)Math.Round(peak / 32767d * 100d), 0, 100);
            EngineLog.Write($"Microphone frame received for transmit. Peak={peakPercent}% Bytes={pcm.Length}.");
        }
        _transmitPump.QueuePcm(pcm);
    }

    private void ClearPreRoll()
    {
        lock (_preRollGate)
        {
            _preRoll.Clear();
            _preRollBytes = 0;
        }
    }

    /// <summary>
    /// Stops during suspend or dispose are expected and ignored.
    /// </summary>
    private void Input_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (_disposed || _suspended)
        {
            return;
        }

        string detail = e.Exception?.Message ?? string.Empty;
        Volatile.Write(ref _lastCaptureError, string.IsNullOrWhiteSpace(detail)
            ? "Microphone capture stopped unexpectedly."
            : "Microphone capture stopped: " + detail);
        EngineLog.Write("Voice microphone capture stopped unexpectedly. " + detail);
        // If a recovery task is already running, this stop only updates the error text.
        if (Interlocked.Exchange(ref _captureRecoveryRunning, 1) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                for (int attempt = 1; attempt <= 3 && !_disposed; attempt++)
                {
                    try
                    {
                        // Waits 150, 300 and then 450 ms before successive attempts.
                        await Task.Delay(150 * attempt).ConfigureAwait(false);
                        lock (_captureRecoveryGate)
                        {
                            // Rechecked under the lock so that a suspend or dispose during the
                            // delay takes priority over restarting.
                            if (_disposed || _suspended)
                            {
                                return;
                            }
                            _input.StartRecording();
                        }
                        Volatile.Write(ref _lastCaptureError, string.Empty);
                        EngineLog.Write($"Voice microphone capture recovered on attempt {attempt}.");
                        return;
                    }
                    catch (Exception recoveryEx)
                    {
                        Volatile.Write(ref _lastCaptureError, "Microphone recovery failed: " + recoveryEx.Message);
                        EngineLog.Write($"Voice microphone recovery attempt {attempt} failed: {recoveryEx.GetType().Name} 0x{recoveryEx.HResult:X8} {recoveryEx.Message}");
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns, so a later stop can start
                // recovery again.
                Interlocked.Exchange(ref _captureRecoveryRunning, 0);
            }
        });
    }

    private static float GainScale(int percent)
    {
        return Math.Clamp(percent / 100f, 0f, 1.5f);
    }

    private static bool IsRecent(long tick)
    {
        // A tick of 0 means the value was never stamped.
        return tick > 0 && Environment.TickCount64 - tick <= 2000;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Setting _disposed and _suspended first makes the capture handlers and the recovery task
        // bail out. Handlers are detached before StopRecording so the stop does not trigger
        // recovery.
        _disposed = true;
        _suspended = true;
        _talking = false;
        _transmitPump.EndTalk();
        ClearPreRoll();
        try
        {
            _input.DataAvailable -= Input_DataAvailable;
            _input.RecordingStopped -= Input_RecordingStopped;
            _input.StopRecording();
        }
        catch
        {
        }
        // Resources are released in roughly the reverse order of construction.
        _input.Dispose();
        _transmitPump.Dispose();
        _inputDevice.Dispose();
        _enumerator.Dispose();
    }
}
