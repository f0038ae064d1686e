/*
 * Exercises AudioDeviceService against device files in a temp folder named by
 * QUABEREL_AUDIO_DEVICES: input-*.wav files are listed as microphones and output-*.wav files as
 * outputs. The constructor writes one second of a 300 Hz sine at amplitude 0.3 as the Mic, plus
 * two empty outputs. The tests read back what the service wrote to output-Headset.wav and judge
 * loudness by RMS over sample ranges. The waits count 48000 samples per second of output, while
 * the input is 44.1 kHz.
 */
using NAudio.Wave;
using QuabeRel.Services;
using Xunit;

namespace QuabeRel.Tests.Audio;

/// <summary>AudioDeviceService on stand-in devices (stubs/CoreAudio): a 44.1 kHz stereo microphone WAV and two outputs.</summary>
[Collection("AudioDevices")]
public sealed class AudioDeviceServiceTests : IDisposable
{
    private readonly string _devices = TestPaths.TempFolder("audio-devices");
    private readonly AudioDeviceService _audio = new();

    public AudioDeviceServiceTests()
    {
        Environment.SetEnvironmentVariable("QUABEREL_AUDIO_DEVICES", _devices);
        // The format is 16-bit stereo at 44.1 kHz, and 44100 frames make one second. WriteSamples
        // gets the same value for both channels.
        using (var writer = new WaveFileWriter(Path.Combine(_devices, "input-Mic.wav"), new WaveFormat(44100, 16, 2)))
        {
            for (var i = 0; i < 44100; i++)
            {
                var sample = (float)(0.3 * Math.Sin(2 * Math.PI * 300 * i / 44100));
                writer.WriteSamples([sample, sample], 0, 2);
            }
        }

        // Empty files are enough for the outputs to be listed, as the listing test shows.
        File.WriteAllBytes(Path.Combine(_devices, "output-Headset.wav"), []);
        File.WriteAllBytes(Path.Combine(_devices, "output-Speakers.wav"), []);
    }

    private string Output => Path.Combine(_devices, "output-Headset.wav");

    private static float[] ReadSamples(string path)
    {
        // Sharing ReadWrite and Delete lets the test read the file while the service may still
        // hold it open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new WaveFileReader(stream);
        var samples = new float[reader.SampleCount];
        // The array is trimmed to the count Read actually returned.
        return samples[..reader.ToSampleProvider().Read(samples, 0, samples.Length)];
    }

    /// <summary>
    /// This is the root mean square over samples[from..to], with the end excluded. For example, a
    /// sine of amplitude 0.3 gives about 0.3/√2 ≈ 0.21.
    /// </summary>
    private static double Rms(float[] samples, int from, int to) =>
        Math.Sqrt(samples[from..to].Average(sample => (double)sample * sample));

    [Fact]
    public void Lists_ShowStandInDevices_DefaultFirstAndMarked_EmptyFolderNone()
    {
        // The only input is both available and the system default. Of the outputs only the first,
        // Headset, is marked default.
        Assert.Equal([("input-Mic.wav", "Mic", true, true)], _audio.GetInputDevices().Select(d => (d.Id, d.DisplayName, d.Available, d.IsSystemDefault)));
        Assert.Equal([("Headset", true), ("Speakers", false)], _audio.GetOutputDevices().Select(d => (d.DisplayName, d.IsSystemDefault)));

        // An empty folder leaves both lists empty.
        Environment.SetEnvironmentVariable("QUABEREL_AUDIO_DEVICES", TestPaths.TempFolder("no-devices"));
        Assert.Empty(_audio.GetInputDevices());
        Assert.Empty(_audio.GetOutputDevices());
    }

    [Fact]
    public async Task MicrophoneTest_PlaysProcessedMicrophone_AtChosenVolume_UntilStopped()
    {
        var levels = new List<float>();
        // The level callback and the later read of levels can run on different threads, so both
        // take the lock on the list.
        var result = await _audio.StartMicrophoneMonitorAsync("input-Mic.wav", "output-Headset.wav", 50, 100, true, false, false, -48, level => { lock (levels) levels.Add(level); });
        Assert.True(result.Success, result.Message);
        // The test waits for 0.6 s of output (28800 samples) before changing the volume; loud
        // records how many samples existed by then.
        await HubStandIn.WaitUntilAsync(() => ReadSamples(Output).Length > 48000 * 6 / 10, 5);
        var loud = ReadSamples(Output).Length;
        // Only the second volume changes, from 100 to 0, so samples written after this point are
        // expected to be near silent.
        _audio.UpdateMicrophoneMonitorSettings(50, 0, true, false, false, -48);
        await HubStandIn.WaitUntilAsync(() => ReadSamples(Output).Length > loud + 48000 / 2, 5);
        // After stopping, a read 200 ms later must find the same length, so nothing is written any
        // more.
        await _audio.StopMicrophoneMonitorAsync();
        var samples = ReadSamples(Output);
        await Task.Delay(200);
        Assert.Equal(samples.Length, ReadSamples(Output).Length);

        lock (levels) Assert.Contains(levels, level => level > 0.1f);
        // The loud range skips the first 0.2 s (9600 samples), and the quiet range skips 0.1 s
        // (4800) after the change, leaving out samples near each transition.
        Assert.InRange(Rms(samples, 48000 / 5, loud), 0.07, 0.14);
        Assert.InRange(Rms(samples, loud + 48000 / 10, samples.Length), 0, 0.001);

        var missing = await _audio.StartMicrophoneMonitorAsync("input-Gone.wav", "output-Headset.wav", 100, 100, true, true, false, -48, _ => { });
        Assert.Equal((false, "The selected microphone is not available."), (missing.Success, missing.Message));
    }

    [Fact]
    public async Task OutputTest_PlaysToneAtVolume_VolumeChangeApplies_StopEndsIt()
    {
        var result = await _audio.StartOutputTestAsync("output-Headset.wav", 100);
        Assert.True(result.Success, result.Message);
        await HubStandIn.WaitUntilAsync(() => ReadSamples(Output).Length > 48000 / 2, 5);
        var full = ReadSamples(Output).Length;
        // 25 percent of full volume: the ratio band 0.22–0.28 around 0.25 checks that the later
        // RMS scales with the percent.
        _audio.UpdateOutputTestVolume(25);
        await HubStandIn.WaitUntilAsync(() => ReadSamples(Output).Length > full + 48000 / 2, 5);
        await _audio.StopOutputTestAsync();
        var samples = ReadSamples(Output);
        await Task.Delay(200);
        Assert.Equal(samples.Length, ReadSamples(Output).Length);

        var loud = Rms(samples, 0, full);
        Assert.InRange(loud, 0.1, 1);
        Assert.InRange(Rms(samples, full + 48000 / 10, samples.Length) / loud, 0.22, 0.28);
        // An unknown output file makes the start fail.
        Assert.False((await _audio.StartOutputTestAsync("output-Gone.wav", 100)).Success);
    }

    public void Dispose() => _audio.Dispose();
}
