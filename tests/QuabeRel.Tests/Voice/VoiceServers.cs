/*
 * Sets up the voice servers shared by the voice job tests and tears them down in Dispose: murmurd
 * on a free loopback port, file-backed audio devices, and a HubStandIn whose state places the
 * accounts. The constructor writes the murmur config into a temp folder and starts the server. It
 * then writes the device files, waits for the port to accept connections and only after that
 * starts the Hub, whose state carries that port. State can be called again with other positions or
 * frame intervals and passed to Hub.SetState. VoiceApp joins one app's services the way the tests
 * use them and is disposed after each test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NAudio.Wave;
using QuabeRel.Models;
using QuabeRel.Services;

namespace QuabeRel.Tests.Voice;

/// <summary>
/// What the voice job tests share: the real Mumble server (Debian mumble-server's murmurd) on a free
/// 127.0.0.1 port, the Hub stand-in with three accounts (a and b linked, c without Steam), and the
/// stand-in audio devices: microphone "mic" plays a 440 Hz tone, playback devices "a", "b" and "b2".
/// </summary>
public sealed class VoiceServers : IDisposable
{
    public const string Channel = "Rendavio";
    private readonly Process _murmur;

    public VoiceServers()
    {
        var folder = TestPaths.TempFolder("murmur");
        // Sets every permission bit for user, group and others, so the server's own account can
        // write its database, log and pid file in this folder.
        File.SetUnixFileMode(folder, (UnixFileMode)0x1FF); // murmurd started as root runs as mumble-server
        Port = FreePort();
        // registerName is set to Channel, the channel name that ConnectAsync must find.
        // opusthreshold=0 makes the server always use Opus, and autobanAttempts=0 keeps repeated
        // test connections from being banned.
        File.WriteAllLines(Path.Combine(folder, "murmur.ini"), [$"database={folder}/murmur.sqlite", $"logfile={folder}/murmur.log", $"pidfile={folder}/murmur.pid", "host=127.0.0.1", $"port={Port}", $"registerName={Channel}", "opusthreshold=0", "autobanAttempts=0"]);
        _murmur = Process.Start(new ProcessStartInfo("murmurd", ["-fg", "-ini", Path.Combine(folder, "murmur.ini")]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both redirected streams are read and discarded, so murmurd never blocks on a full pipe.
        _murmur.OutputDataReceived += (_, _) => { };
        _murmur.ErrorDataReceived += (_, _) => { };
        _murmur.BeginOutputReadLine();
        _murmur.BeginErrorReadLine();

        Devices = TestPaths.TempFolder("devices");
        using (var mic = new WaveFileWriter(Path.Combine(Devices, "input-mic.wav"), new WaveFormat(48000, 16, 1)))
        {
            // One second of a 440 Hz tone at amplitude 0.3, which is what the "mic" device plays.
            for (var i = 0; i < 48000; i++) mic.WriteSample(0.3f * MathF.Sin(2 * MathF.PI * 440 * i / 48000));
        }
        // Playback files start empty, and ListenAsync reads a file without a data chunk as
        // silence.
        foreach (var output in new[] { "a", "b", "b2" }) File.WriteAllBytes(Path.Combine(Devices, $"output-{output}.wav"), []);

        // Polls every 100 ms for up to 20 s and fails early if murmurd exits.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !Listening(Port); Thread.Sleep(100))
        {
            if (DateTime.UtcNow > deadline || _murmur.HasExited) throw new TimeoutException("murmurd did not start.");
        }
        Hub = HubStandIn.Start(State());
    }

    public int Port { get; }
    public string Devices { get; }
    internal HubStandIn Hub { get; }

    /// <summary>
    /// The engine host has the .exe name only on Windows.
    /// </summary>
    public static string EnginePath { get; } = Path.Combine(TestPaths.Output("RendavioVoiceEngine"), OperatingSystem.IsWindows() ? "RendavioVoiceEngine.exe" : "RendavioVoiceEngine");

    /// <summary>Hub state: b listens at (0.5, 0.5) facing +x, a speaks from (ax, ay); voice range 0.2.</summary>
    public object State(double ax = 0.5, double ay = 0.55, int frameIntervalMs = 100) => new
    {
        voice = new { host = "127.0.0.1", port = Port, channel = Channel, range = 0.2 },
        frameIntervalMs,
        accounts = new[] { Account("1", "a", ax, ay, true), Account("2", "b", 0.5, 0.5, true), Account("3", "c", 0.5, 0.5, false) },
    };

    /// <summary>
    /// Only linked accounts get a Steam id. Each account's session token is its name plus "-token",
    /// the value VoiceApp stores.
    /// </summary>
    private static object Account(string id, string name, double x, double y, bool linked) => new
    {
        discord = new { userId = id, username = name, displayName = name },
        account = new { linked, steamId = linked ? "7656119000000000" + id : string.Empty, playerName = name },
        currentDino = new { online = true, species = "Utahraptor", playerName = name, growthPercent = 100, alive = true, positionAvailable = true },
        sessionTokens = new[] { name + "-token" },
        voiceId = "voice-" + name,
        x, y, yaw = 0,
    };

    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port, which is then released for the
    /// caller.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Listening(int port)
    {
        // A successful TCP connect means the port is listening.
        try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        Hub.Dispose();
        // Kill throws InvalidOperationException when the process has already gone, and that is
        // ignored. The wait for exit is capped at 5 s.
        try { _murmur.Kill(); _murmur.WaitForExit(5000); } catch (InvalidOperationException) { }
        _murmur.Dispose();
    }
}

/// <summary>One app as AppServices joins it (instance config, settings, Hub client, session store, state, voice), signed in with a stored session token.</summary>
internal sealed record VoiceApp(InstanceConfigService Instance, SettingsService Settings, AppStateService State, VoiceTransportService Voice) : IAsyncDisposable
{
    public static async Task<VoiceApp> StartAsync(VoiceServers servers, string? token, string output = "a")
    {
        // Points the voice section at the shared murmurd and at the built engine, and leaves the
        // rest of the instance config to the Hub.
        var instance = await servers.Hub.LoadInstanceAsync(config => config.Voice = new VoiceTransportSection { Host = "127.0.0.1", Port = servers.Port, Channel = VoiceServers.Channel, EngineRelativePath = VoiceServers.EnginePath });
        var settings = new SettingsService(instance);
        await settings.LoadAsync();
        // Auto connect is off so that each test decides when ConnectAsync runs.
        settings.Current.VoiceAutoConnect = false;
        settings.Current.InputDevice = "mic";
        settings.Current.OutputDevice = output;
        var api = new HubApiClient(instance);
        var store = new SecureSessionStore(instance);
        // A null token clears any stored session, which gives a signed-out app.
        await (token is null ? store.ClearAsync() : store.SaveAsync(token));
        var state = new AppStateService(instance, settings, api, store);
        await state.StartAsync();
        var voice = new VoiceTransportService(instance, settings, state, api);
        voice.Start();
        // Returns only after AppStateService has set Authentication, so tests start from a settled
        // sign-in state.
        await HubStandIn.WaitUntilAsync(() => state.Authentication is not null);
        return new VoiceApp(instance, settings, state, voice);
    }

    public async ValueTask DisposeAsync()
    {
        // Shutdown is bounded at 10 s. If it takes longer, WaitAsync throws and State.Stop is
        // skipped.
        await Voice.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(10));
        State.Stop();
    }
}
