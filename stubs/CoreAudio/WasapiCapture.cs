// Stand-in for NAudio.Wasapi's WasapiCapture on non-Windows builds (see MMDeviceEnumerator.cs for the
// devices folder). Streams the device's input-<name>.wav in real time on its own thread: every
// audioBufferMillisecondsLength it raises DataAvailable with that much audio in the file's own format,
// starting again at the file's beginning when it ends (the event's buffer is reused, as in the real one).
// StopRecording returns once the thread has raised RecordingStopped (the real one returns at once).
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public sealed class WasapiCapture : IDisposable
{
    private readonly MMDevice _device;
    private readonly int _bufferMilliseconds;
    private readonly object _gate = new();
    private Thread? _thread;
    private ManualResetEventSlim? _stop;

    /// <summary>
    /// useEventSync is ignored here, while NAudio's WasapiCapture uses it to choose event-driven
    /// rather than polled buffer delivery.
    /// </summary>
    public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
    {
        _device = captureDevice;
        _bufferMilliseconds = Math.Max(1, audioBufferMillisecondsLength);
        using var reader = new WaveFileReader(captureDevice.FilePath);
        WaveFormat = reader.WaveFormat;
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    /// <summary>
    /// Nothing here reads ShareMode, so Exclusive changes nothing, unlike NAudio, where it selects
    /// exclusive-mode initialisation of the device.
    /// </summary>
    public AudioClientShareMode ShareMode { get; set; } = AudioClientShareMode.Shared;
    /// <summary>
    /// Fixed to the file's format with no setter, unlike NAudio's settable WaveFormat, which starts
    /// as the device mix format.
    /// </summary>
    public WaveFormat WaveFormat { get; }

    public void StartRecording()
    {
        lock (_gate)
        {
            if (_thread is not null)
            {
                throw new InvalidOperationException("Previous recording still in progress");
            }
            var stop = new ManualResetEventSlim();
            _stop = stop;
            _thread = new Thread(() => Capture(stop)) { IsBackground = true, Name = "WASAPI capture stand-in" };
            _thread.Start();
        }
    }

    public void StopRecording()
    {
        Thread? thread;
        lock (_gate)
        {
            thread = _thread;
            _stop?.Set();
        }
        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join();
        }
    }

    private void Capture(ManualResetEventSlim stop)
    {
        Exception? error = null;
        try
        {
            using var reader = new WaveFileReader(_device.FilePath);
            int align = WaveFormat.BlockAlign;
            int chunk = Math.Max(align, (int)((long)WaveFormat.AverageBytesPerSecond * _bufferMilliseconds / 1000) / align * align);
            byte[] buffer = new byte[chunk];
            var clock = Stopwatch.StartNew();
            long delivered = 0;
            while (true)
            {
                long dueMs = (delivered + chunk) * 1000 / WaveFormat.AverageBytesPerSecond;
                if (stop.Wait((int)Math.Max(0, dueMs - clock.ElapsedMilliseconds)))
                {
                    break;
                }
                int filled = 0;
                while (filled < chunk)
                {
                    int want = (chunk - filled) / align * align;
                    int read = want == 0 ? 0 : reader.Read(buffer, filled, want);
                    if (read > 0)
                    {
                        filled += read;
                        continue;
                    }
                    if (want == 0 || reader.Position == 0)
                    {
                        break;
                    }
                    reader.Position = 0;
                }
                if (filled == 0)
                {
                    throw new InvalidDataException($"'{_device.ID}' holds no audio.");
                }
                delivered += chunk;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, filled));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        lock (_gate)
        {
            _thread = null;
            _stop = null;
        }
        stop.Dispose();
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose() => StopRecording();
}
