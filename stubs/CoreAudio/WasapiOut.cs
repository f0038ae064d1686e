// Stand-in for NAudio.Wasapi's WasapiOut on non-Windows builds (see the devices folder in
// MMDeviceEnumerator.cs). Init opens the device's output-<name>.wav for the provider's format: what the
// file already holds in that format stays and playback appends to it; anything else is replaced. Play pulls
// the provider on its own thread in real time, keeping `latency` ms ahead of the clock, and after each
// block it writes rewrites the WAV header's sizes, so a reader may open the file while or after it plays.
// A provider that returns 0 bytes ends playback. One player per output file at a time (no mixing).
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public sealed class WasapiOut : IDisposable
{
    private readonly MMDevice _device;
    private readonly int _latency;
    private readonly object _gate = new();
    private IWaveProvider? _provider;
    private WaveFileWriter? _writer;
    private Thread? _thread;
    private ManualResetEventSlim? _stop;

    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
    {
        _device = device;
        _latency = Math.Max(1, latency);
    }

    public void Init(IWaveProvider waveProvider)
    {
        WaveFormat format = waveProvider.WaveFormat;
        byte[] kept = [];
        try
        {
            using var reader = new WaveFileReader(_device.FilePath);
            if (reader.WaveFormat.Equals(format))
            {
                kept = new byte[reader.Length];
                reader.ReadExactly(kept);
            }
        }
        catch (Exception ex) when (ex is FormatException or EndOfStreamException)
        {
        }
        _writer?.Dispose();
        var stream = new FileStream(_device.FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        _writer = new WaveFileWriter(stream, format);
        _writer.Write(kept, 0, kept.Length);
        _writer.Flush();
        _provider = waveProvider;
    }

    public void Play()
    {
        lock (_gate)
        {
            if (_provider is null || _writer is null)
            {
                throw new InvalidOperationException("Must call Init first");
            }
            if (_thread is not null)
            {
                return;
            }
            var stop = new ManualResetEventSlim();
            _stop = stop;
            _thread = new Thread(() => Render(_provider, _writer, stop)) { IsBackground = true, Name = "WASAPI output stand-in" };
            _thread.Start();
        }
    }

    public void Stop()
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

    private void Render(IWaveProvider provider, WaveFileWriter writer, ManualResetEventSlim stop)
    {
        WaveFormat format = provider.WaveFormat;
        byte[] buffer = new byte[format.AverageBytesPerSecond / format.BlockAlign * format.BlockAlign];
        var clock = Stopwatch.StartNew();
        long written = 0;
        try
        {
            do
            {
                long due = (clock.ElapsedMilliseconds + _latency) * format.AverageBytesPerSecond / 1000;
                int count = (int)Math.Min(due - written, buffer.Length) / format.BlockAlign * format.BlockAlign;
                if (count <= 0)
                {
                    continue;
                }
                int read = provider.Read(buffer, 0, count);
                if (read <= 0)
                {
                    break;
                }
                writer.Write(buffer, 0, read);
                writer.Flush();
                written += read;
            }
            while (!stop.Wait(Math.Max(5, _latency / 4)));
        }
        catch (Exception ex)
        {
            Trace.WriteLine("WasapiOut stand-in stopped: " + ex.Message);
        }
        lock (_gate)
        {
            _thread = null;
            _stop = null;
        }
        stop.Dispose();
    }

    public void Dispose()
    {
        Stop();
        _writer?.Dispose();
        _writer = null;
    }
}
