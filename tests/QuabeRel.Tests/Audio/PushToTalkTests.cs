/*
 * Checks GlobalPushToTalkService wired to the settings and voice service of a VoiceApp on the
 * shared VoiceServers fixture, feeding key events straight into OnKeyboardKey. One test walks the
 * steps in order. Capture binds B, and Escape during a second capture keeps B. An unbound key is
 * handed on once through KeyboardKeyPressed. Holding B makes the voice service talk until the
 * release delay passes, and disabling push-to-talk opens the microphone.
 */
using System.Diagnostics;
using QuabeRel.Services;
using QuabeRel.Tests.Voice;
using Xunit;

namespace QuabeRel.Tests.Audio;

/// <summary>
/// GlobalPushToTalkService as AppServices joins it, on a voice connection through the engine and murmurd.
/// The Windows keyboard hook does not exist here, so key events go through the service's own handler.
/// </summary>
[Collection(ProcessEnvironment.Name)]
public sealed class PushToTalkTests : IClassFixture<VoiceServers>
{
    private readonly VoiceServers _servers;

    public PushToTalkTests(VoiceServers servers)
    {
        _servers = servers;
        ProcessEnvironment.UseFreshLocalAppData();
        Environment.SetEnvironmentVariable("QUABEREL_AUDIO_DEVICES", servers.Devices);
        // The fixture and its hub are shared by every test in the class, so each test resets the
        // hub to the fixture's default state.
        servers.Hub.SetState(servers.State());
    }

    [Fact]
    public async Task Keys_BindWithCapture_TalkWhileHeld_ReleaseAfterDelay_OpenMicWhenOff()
    {
        Assert.Equal(["A", "7", "F12", "Space"], new[] { 0x41, 0x37, 0x7B, 0x20 }.Select(GlobalPushToTalkService.GetBindingName));
        await using var app = await VoiceApp.StartAsync(_servers, "a-token");
        using var ptt = new GlobalPushToTalkService(app.Settings, app.Voice);
        ptt.Start();
        var handedOn = new List<int>();
        ptt.KeyboardKeyPressed += handedOn.Add;

        // Capture takes the next pressed key, B, as the binding and writes it into settings. The
        // second capture is ended by Escape (0x1B) and keeps B.
        ptt.BeginCapture();
        ptt.OnKeyboardKey(0x42, true);
        ptt.OnKeyboardKey(0x42, false);
        ptt.BeginCapture();
        ptt.OnKeyboardKey(0x1B, true);
        Assert.Equal((false, false, 0x42, "B", 0x42), (ptt.Available, ptt.IsCapturing, ptt.VirtualKey, ptt.KeyLabel, app.Settings.Current.PushToTalkVirtualKey));
        // 0x78 is pressed twice without a release but handed on once, so a held key's repeats are
        // not passed on.
        ptt.OnKeyboardKey(0x78, true);
        ptt.OnKeyboardKey(0x78, true);
        Assert.Equal([0x78], handedOn);

        Assert.True((await app.Voice.ConnectAsync()).Success);
        await HubStandIn.WaitUntilAsync(() => app.Voice.MicrophoneReady, 5);
        // With a 300 ms release delay, talking must go on for at least about 250 ms after the key
        // is released.
        app.Settings.Current.PushToTalkReleaseDelayMs = 300;
        ptt.OnKeyboardKey(0x42, true);
        await HubStandIn.WaitUntilAsync(() => app.Voice.IsTalking, 5);
        ptt.OnKeyboardKey(0x42, false);
        var released = Stopwatch.StartNew();
        await HubStandIn.WaitUntilAsync(() => !app.Voice.IsTalking, 5);
        Assert.InRange(released.ElapsedMilliseconds, 250, 3000);

        // With push-to-talk off, the microphone is expected to stay open until it is turned back
        // on.
        await ptt.SetEnabledAsync(false);
        await HubStandIn.WaitUntilAsync(() => app.Voice.IsTalking, 5);
        await ptt.SetEnabledAsync(true);
        await HubStandIn.WaitUntilAsync(() => !app.Voice.IsTalking, 5);
    }
}
