/*
 * Runs voice end to end between two signed-in apps built by VoiceApp.StartAsync, each with its own
 * engine process, through the shared murmurd. Results are judged by the audio the playback devices
 * write to output-<name>.wav. The VoiceServers fixture is created once for the class. The
 * constructor gives each test a fresh LocalAppData, points QUABEREL_AUDIO_DEVICES at the device
 * folder and resets the Hub state that an earlier test may have changed. HearAsync polls
 * ListenAsync until a level condition holds, AssertSilentAsync then checks that the silence lasts,
 * and Audible and Silent set the RMS thresholds. Results are compared as (Success, Message) tuples
 * so that a failed assert shows the message.
 */
using QuabeRel.Services;
using Xunit;

namespace QuabeRel.Tests.Voice;

/// <summary>
/// The voice jobs end to end: VoiceTransportService → RendavioVoiceEngine process (named pipe) → murmurd →
/// the other account's engine → its mixed output, written by the stand-in playback device.
/// </summary>
[Collection(ProcessEnvironment.Name)]
public sealed class VoiceJobTests : IClassFixture<VoiceServers>
{
    private readonly VoiceServers _servers;
    private readonly string _localAppData;

    public VoiceJobTests(VoiceServers servers)
    {
        _servers = servers;
        _localAppData = ProcessEnvironment.UseFreshLocalAppData();
        Environment.SetEnvironmentVariable("QUABEREL_AUDIO_DEVICES", servers.Devices);
        servers.Hub.SetState(servers.State());
    }

    [Fact]
    public async Task Connect_JoinsChannelAndFollowsSpatialFrames_ErrorsNamed()
    {
        // A null token clears the stored session, and c-token belongs to the account without
        // Steam. Both connects are refused before any engine starts.
        await using (var unsigned = await VoiceApp.StartAsync(_servers, null))
        await using (var unlinked = await VoiceApp.StartAsync(_servers, "c-token"))
        {
            Assert.Equal((false, "Sign in with Discord before connecting voice."), Result(await unsigned.Voice.ConnectAsync()));
            Assert.Equal((false, "Link your Steam account before connecting voice."), Result(await unlinked.Voice.ConnectAsync()));
            Assert.False(unsigned.Voice.EngineRunning || unlinked.Voice.EngineRunning);
        }

        await using var a = await VoiceApp.StartAsync(_servers, "a-token");
        // Nothing listens on this port, so the connect fails while the engine keeps running.
        a.Instance.Current.Voice.Port = VoiceServers.FreePort();
        Assert.Equal((false, "Rendavio voice server could not be reached."), Result(await a.Voice.ConnectAsync()));
        Assert.Equal(("Voice connection failed", true), (a.Voice.StatusLabel, a.Voice.EngineRunning));
        a.Instance.Current.Voice.Port = _servers.Port;
        // The server can be reached now, so the failure message names the channel.
        a.Instance.Current.Voice.Channel = "Missing";
        Assert.Equal((false, "The required Rendavio voice channel 'Missing' was not found on the server."), Result(await a.Voice.ConnectAsync()));

        a.Instance.Current.Voice.Channel = VoiceServers.Channel;
        Assert.Equal((true, "Rendavio voice connected."), Result(await a.Voice.ConnectAsync()));
        Assert.Equal((true, "Voice engine active"), (a.Voice.VoiceConnected, a.Voice.StatusLabel));
        // Being connected is not enough to talk, so the test also waits until the position link
        // and the microphone report ready.
        await HubStandIn.WaitUntilAsync(() => a.Voice.PositionLinkActive && a.Voice.MicrophoneReady, 5);
    }

    [Fact]
    public async Task TalkAndHear_PannedToSpeakerSide_SilentOutOfRangeOrStale()
    {
        var (a, b) = await ConnectPairAsync();
        await using (a)
        await using (b)
        {
            Assert.True((await a.Voice.SetTalkingAsync(true)).Success);
            var (left, right) = await HearAsync("b", Audible);
            // A stands at (0.5, 0.55) and B at (0.5, 0.5) facing +x, and the right channel must be
            // more than four times as loud as the left.
            Assert.True(right > 4 * left, $"A speaks from B's right: left {left:F0}, right {right:F0}.");

            // Moving A to y = 0.9 puts it 0.4 away from B, beyond the 0.2 range, so B's output
            // must go silent.
            _servers.Hub.SetState(_servers.State(ay: 0.9));
            await AssertSilentAsync("b");
            _servers.Hub.SetState(_servers.State());
            await HearAsync("b", Audible);
            // A frame interval of 60 s leaves the positions stale, which must also silence B.
            _servers.Hub.SetState(_servers.State(frameIntervalMs: 60_000));
            await AssertSilentAsync("b");
        }
    }

    [Fact]
    public async Task MuteAndDeafen_StopTalkingAndHearing_UntilToggledBack()
    {
        var (a, b) = await ConnectPairAsync();
        await using (a)
        await using (b)
        {
            Assert.True((await a.Voice.SetTalkingAsync(true)).Success);
            await HearAsync("b", Audible);
            Assert.Equal((true, "Microphone muted."), Result(await a.Voice.ToggleMuteAsync()));
            // Muting also ends talking, and talk requests are refused until the microphone is
            // unmuted.
            Assert.Equal((true, false, "Microphone muted"), (a.Voice.IsMuted, a.Voice.IsTalking, a.Voice.StatusLabel));
            Assert.Equal((false, "Voice is muted."), Result(await a.Voice.SetTalkingAsync(true)));
            await AssertSilentAsync("b");

            Assert.Equal((true, "Microphone unmuted."), Result(await a.Voice.ToggleMuteAsync()));
            Assert.True((await a.Voice.SetTalkingAsync(true)).Success);
            await HearAsync("b", Audible);
            Assert.Equal((true, "Voice deafened."), Result(await b.Voice.ToggleDeafenAsync()));
            // Deafening B also reports B as muted.
            Assert.Equal((true, true, "Voice deafened"), (b.Voice.IsDeafened, b.Voice.IsMuted, b.Voice.StatusLabel));
            await AssertSilentAsync("b");
            Assert.Equal((true, "Voice undeafened."), Result(await b.Voice.ToggleDeafenAsync()));
            // A kept talking the whole time, so undeafening alone brings the audio back.
            await HearAsync("b", Audible);
        }
    }

    [Fact]
    public async Task AudioSettingsAndMicTest_ApplyLive()
    {
        var (a, b) = await ConnectPairAsync();
        await using (a)
        await using (b)
        {
            Assert.True((await a.Voice.SetTalkingAsync(true)).Success);
            await HearAsync("b", Audible);
            Assert.True((await a.Voice.SetMicrophoneTestActiveAsync(true)).Success);
            // The microphone test takes over the microphone: it is no longer ready, talking stops
            // and a new talk request fails.
            Assert.Equal((true, false, false), (a.Voice.MicrophoneTestActive, a.Voice.MicrophoneReady, a.Voice.IsTalking));
            Assert.False((await a.Voice.SetTalkingAsync(true)).Success);
            await AssertSilentAsync("b");
            Assert.True((await a.Voice.SetMicrophoneTestActiveAsync(false)).Success);
            // Talking is enabled again only after the microphone reports ready.
            await HubStandIn.WaitUntilAsync(() => a.Voice.MicrophoneReady, 5);
            Assert.True((await a.Voice.SetTalkingAsync(true)).Success);

            // Output device and volume are changed in settings and applied to the running engine
            // without reconnecting: B's audio moves to b2, then goes silent at volume 0.
            b.Settings.Current.OutputDevice = "b2";
            await b.Voice.ApplyAudioSettingsAsync();
            await HearAsync("b2", Audible);
            b.Settings.Current.OutputVolumePercent = 0;
            await b.Voice.ApplyAudioSettingsAsync();
            await AssertSilentAsync("b2");
        }
    }

    [Fact]
    public async Task Disconnect_RevokesSession_EngineLossNoticedAndRestarted()
    {
        await using var a = await VoiceApp.StartAsync(_servers, "a-token");
        Assert.True((await a.Voice.ConnectAsync()).Success);
        Assert.Equal((true, "Rendavio voice disconnected."), Result(await a.Voice.DisconnectAsync()));
        Assert.Equal((false, "Voice disconnected"), (a.Voice.VoiceConnected, a.Voice.StatusLabel));
        // Disconnecting revokes the session at the Hub, so a new spatial stream with the same
        // token is refused as expired.
        await Assert.ThrowsAsync<HubVoiceSessionExpiredException>(async () => await new HubApiClient(a.Instance).StreamSpatialVoiceAsync("a-token").GetAsyncEnumerator().MoveNextAsync());

        Assert.True((await a.Voice.ConnectAsync()).Success);
        // Kills a's engine from outside, found by the fresh LocalAppData folder in its command
        // line, and the service has to notice the loss and drop the connection.
        KillEngines(_localAppData);
        await HubStandIn.WaitUntilAsync(() => !a.Voice.EngineRunning, 5);
        Assert.False(a.Voice.VoiceConnected);

        // A bare engine client outside VoiceTransportService, with its own log path serving as the
        // kill marker.
        using var engine = new RendavioVoiceEngineClient();
        var log = Path.Combine(TestPaths.TempFolder("engine"), "voice-engine.log");
        Assert.True((await engine.StartAsync(VoiceServers.EnginePath, "test", log)).Success);
        KillEngines(log);
        await HubStandIn.WaitUntilAsync(() => !engine.IsAttached, 5);
        Assert.Equal((false, "The Rendavio voice engine is not running."), Result(await engine.GetStatusAsync()));
        // Without allowRestart a lost engine is only reported. With it, the client starts a new
        // engine, which answers idle.
        var restarted = await engine.GetStatusAsync(allowRestart: true);
        Assert.Equal((true, "idle", true), (restarted.Success, restarted.Status?.State, engine.IsAttached));
        await engine.StopAsync();
    }

    private static (bool, string) Result(Models.VoiceOperationResult result) => (result.Success, result.Message);

    private static (bool, string) Result(EngineCommandResult result) => (result.Success, result.Message);

    private async Task<(VoiceApp A, VoiceApp B)> ConnectPairAsync()
    {
        var a = await VoiceApp.StartAsync(_servers, "a-token");
        var b = await VoiceApp.StartAsync(_servers, "b-token", output: "b");
        Assert.Equal((true, "Rendavio voice connected."), Result(await a.Voice.ConnectAsync()));
        Assert.Equal((true, "Rendavio voice connected."), Result(await b.Voice.ConnectAsync()));
        // Before any test speaks, B must be receiving positions and A's microphone must be ready.
        await HubStandIn.WaitUntilAsync(() => b.Voice.PositionLinkActive && a.Voice.MicrophoneReady, 5);
        return (a, b);
    }

    /// <summary>Kills the engine processes whose command line holds the marker (their log path).</summary>
    private static void KillEngines(string marker)
    {
        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                // cmdline holds the arguments separated by NUL bytes, so Contains still finds a
                // marker inside a single argument. A process that is gone or unreadable throws
                // IOException and is skipped.
                var commandLine = File.ReadAllText($"/proc/{process.Id}/cmdline");
                if (commandLine.Contains("RendavioVoiceEngine") && commandLine.Contains(marker)) process.Kill();
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// An RMS above 500 counts as hearing the other side and one below 30 as silence. Levels in
    /// between satisfy neither.
    /// </summary>
    private static bool Audible((double Left, double Right) level) => Math.Max(level.Left, level.Right) > 500;

    private static bool Silent((double Left, double Right) level) => Math.Max(level.Left, level.Right) < 30;

    private async Task AssertSilentAsync(string output)
    {
        // First waits for audio already in flight to fade, then listens 600 ms more so that a
        // brief dip does not pass as silence.
        await HearAsync(output, Silent);
        var level = await ListenAsync(output, 600);
        Assert.True(Silent(level), $"Output {output} should stay silent: {level}.");
    }

    /// <summary>Listens in 400 ms windows until the condition holds (8 s at most) and returns that level.</summary>
    private async Task<(double Left, double Right)> HearAsync(string output, Func<(double, double), bool> condition)
    {
        var level = (0.0, 0.0);
        // Each pass listens for 400 ms, so about 20 passes fit into 8 s, and the last level
        // measured goes into the failure message.
        for (var deadline = DateTime.UtcNow.AddSeconds(8); DateTime.UtcNow < deadline;)
        {
            level = await ListenAsync(output, 400);
            if (condition(level)) return level;
        }
        Assert.Fail($"Output {output} did not reach the expected level in time: {level}.");
        return level;
    }

    /// <summary>RMS of each channel of what the stand-in playback device writes to output-&lt;name&gt;.wav (48 kHz 16-bit stereo) over the next milliseconds.</summary>
    private async Task<(double Left, double Right)> ListenAsync(string output, int milliseconds)
    {
        var path = Path.Combine(_servers.Devices, $"output-{output}.wav");
        // The file length before the wait marks where the new audio begins.
        var start = new FileInfo(path).Length;
        await Task.Delay(milliseconds);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        // Skips the 4-byte "data" tag and its 4-byte size. With no tag yet, as in the empty files
        // VoiceServers creates, IndexOf gives -1, so data is 7 and the file reads as silence.
        var data = bytes.AsSpan().IndexOf("data"u8) + 8;
        if (data < 8) return (0, 0);
        // Rounds the start down to whole 4-byte stereo frames after the header. With data 44 and
        // start 1002, (1002 - 44) / 4 * 4 = 956, so reading begins at 1000. A start before the
        // header, such as 0, gives a smaller value, and Max keeps it at data.
        var from = Math.Max(data, data + (start - data) / 4 * 4);
        double left = 0, right = 0;
        var frames = (bytes.Length - from) / 4;
        for (var i = from; i + 4 <= bytes.Length; i += 4)
        {
            left += Math.Pow(BitConverter.ToInt16(bytes, (int)i), 2);
            right += Math.Pow(BitConverter.ToInt16(bytes, (int)i + 2), 2);
        }
        // Left is the first 16-bit sample of each frame and right is the second. When no new
        // frames were written, the result reads as silence.
        return frames == 0 ? (0, 0) : (Math.Sqrt(left / frames), Math.Sqrt(right / frames));
    }
}
