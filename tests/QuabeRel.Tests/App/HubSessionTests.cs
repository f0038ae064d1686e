/*
 * Drives InstanceConfigService, SettingsService, HubApiClient, SecureSessionStore and
 * AppStateService against a HubStandIn process whose answers come from the anonymous objects State
 * builds, and checks the connection label, server status, Discord sign-in and sign-out. Each test
 * starts the hub with a state and builds the services through StartAppAsync, which ends with
 * AppStateService.StartAsync. Tests wait for a label or sign-in and then call Stop. Later steps
 * rewrite the hub state with SetState and call RefreshAsync, SignInWithDiscordAsync or StartAsync
 * themselves. The constructor points LocalApplicationData at a new folder for each test.
 */
using QuabeRel.Services;
using Xunit;

namespace QuabeRel.Tests.App;

/// <summary>Hub status, Discord sign-in and sign-out through the services as AppServices joins them, over HTTP to stubs/HubServer.</summary>
[Collection(ProcessEnvironment.Name)]
public sealed class HubSessionTests
{
    /// <summary>
    /// Api is kept to query the hub directly after sign-out, Store to plant or read the saved
    /// token, and State for the assertions.
    /// </summary>
    private sealed record App(InstanceConfigService Instance, HubApiClient Api, SecureSessionStore Store, AppStateService State);

    public HubSessionTests() => ProcessEnvironment.UseFreshLocalAppData();

    /// <summary>
    /// The defaults give an online server for instance "Ragtest" and two accounts whose currentDino
    /// is online, and the first test expects OnlinePlayers 2. online false also switches the
    /// message to "Restarting". name changes only instance.name. signIn replaces the default
    /// answer, which resolves to Discord user 1.
    /// </summary>
    private static object State(bool online = true, string name = "Ragtest", object? signIn = null) => new
    {
        instance = new { name, environment = "test", displayName = "ragtest", serverName = "Rendavio Test" },
        server = new { online, message = online ? "Running" : "Restarting" },
        signIn = signIn ?? new { discordUserId = "1" },
        accounts = new object[]
        {
            new
            {
                // This account matches the default signIn discordUserId and lists "anna-token", so
                // a Discord sign-in or a start with that stored token resolves to Anna.
                // growthPercent 75 is expected back as Growth 0.75f.
                discord = new { userId = "1", username = "anna", displayName = "Anna" },
                account = new { linked = true, steamId = "76561190000000001", playerName = "AnnaRex", runes = 1200, storedDinos = 3, ownedSkins = 5, founder = true },
                currentDino = new { online = true, species = "Carnotaurus", playerName = "AnnaRex", growthPercent = 75, alive = true, positionAvailable = true },
                sessionTokens = new[] { "anna-token" },
            },
            new { discord = new { userId = "2" }, currentDino = new { online = true } },
        },
    };

    /// <summary>
    /// Settings are loaded before AppStateService receives them. A storedToken is saved before
    /// StartAsync so that the start can find it. The method returns right after StartAsync, so
    /// callers wait for ConnectionLabel or SignedIn themselves.
    /// </summary>
    private static async Task<App> StartAppAsync(HubStandIn hub, string? storedToken = null)
    {
        var instance = await hub.LoadInstanceAsync();
        var settings = new SettingsService(instance);
        await settings.LoadAsync();
        var api = new HubApiClient(instance);
        var store = new SecureSessionStore(instance);
        if (storedToken is not null) await store.SaveAsync(storedToken);
        var state = new AppStateService(instance, settings, api, store);
        await state.StartAsync();
        return new App(instance, api, store, state);
    }

    [Fact]
    public async Task Status_ShowsServerFromHub_OfflineAndOtherInstance()
    {
        using var hub = HubStandIn.Start(State());
        var app = await StartAppAsync(hub);
        // Once connected the test calls Stop, and from then on each step rewrites the hub state
        // and calls RefreshAsync itself before asserting.
        await HubStandIn.WaitUntilAsync(() => app.State.ConnectionLabel == "Connected");
        app.State.Stop();
        Assert.Equal(("Rendavio Test", true, 2, "Running"), (app.State.Server!.ServerName, app.State.Server.Online, app.State.Server.OnlinePlayers, app.State.Server.Message));
        Assert.False(app.State.Authentication!.SignedIn);

        // With the server offline the label gains a suffix, and OnlinePlayers is expected as 0
        // even though both accounts still report an online dino.
        hub.SetState(State(online: false));
        await app.State.RefreshAsync();
        Assert.Equal("Connected • server offline", app.State.ConnectionLabel);
        Assert.Equal((false, 0), (app.State.Server!.Online, app.State.Server.OnlinePlayers));

        // The instance name "Rendavio" differs from the "Ragtest" the first steps connected with,
        // and this is expected to show a mismatch and clear Snapshot.
        hub.SetState(State(name: "Rendavio"));
        await app.State.RefreshAsync();
        Assert.Equal("Environment mismatch", app.State.ConnectionLabel);
        Assert.Null(app.State.Snapshot);
    }

    [Fact]
    public async Task Status_UnreachableHubOrUnusableConfig()
    {
        // No using here, because the hub is started only to write a config with its URL and is
        // then disposed, which kills its process. The service therefore starts against a URL with
        // no server behind it.
        var hub = HubStandIn.Start(State());
        var instance = await hub.LoadInstanceAsync();
        hub.Dispose();
        var state = new AppStateService(instance, new SettingsService(instance), new HubApiClient(instance), new SecureSessionStore(instance));
        await state.StartAsync();
        Assert.Equal("Connecting", state.ConnectionLabel);
        await HubStandIn.WaitUntilAsync(() => state.ConnectionLabel != "Connecting");
        state.Stop();
        Assert.Equal("Connection unavailable", state.ConnectionLabel);

        // There are two unusable setups: the environment argument main paired with test.json, and
        // a config path that does not exist. Both are expected to leave IsValid false and the
        // label "Setup unavailable".
        string[][] unusable = [["--environment", "main", "--instance-config", Path.Combine(hub.Folder, "test.json")], ["--environment", "test", "--instance-config", Path.Combine(hub.Folder, "missing.json")]];
        foreach (var args in unusable)
        {
            var config = new InstanceConfigService(args);
            await config.LoadAsync();
            var unconfigured = new AppStateService(config, new SettingsService(config), new HubApiClient(config), new SecureSessionStore(config));
            await unconfigured.StartAsync();
            Assert.Equal((false, "Setup unavailable"), (config.IsValid, unconfigured.ConnectionLabel));
        }
    }

    [Fact]
    public async Task SignInWithDiscord_ShowsAccountAndPlayer_ThenSignsInSilently()
    {
        using var hub = HubStandIn.Start(State());
        var app = await StartAppAsync(hub);
        await HubStandIn.WaitUntilAsync(() => app.State.ConnectionLabel == "Connected");
        // WaitAsync fails the test after 30 seconds instead of letting a stuck sign-in hang it.
        await app.State.SignInWithDiscordAsync().WaitAsync(TimeSpan.FromSeconds(30));
        app.State.Stop();

        var snapshot = app.State.Snapshot!;
        Assert.Equal((true, true, "Anna", "anna", "AnnaRex", "Discord and Steam linked"), (snapshot.Authentication.SignedIn, snapshot.Authentication.SteamLinked, snapshot.Authentication.DiscordDisplayName, snapshot.Authentication.DiscordUsername, snapshot.Authentication.PlayerName, snapshot.Authentication.Message));
        Assert.Equal(new(1200, 3, 5, "Founder"), snapshot.Player);
        Assert.Equal(("Carnotaurus", 0.75f), (snapshot.CurrentDino.Species, snapshot.CurrentDino.Growth));
        // A completed sign-in leaves AuthenticationMessage empty.
        Assert.Equal(string.Empty, app.State.AuthenticationMessage);

        // A second app on the same LocalApplicationData is expected to become signed in without
        // calling SignInWithDiscordAsync.
        var again = await StartAppAsync(hub);
        await HubStandIn.WaitUntilAsync(() => again.State.Authentication?.SignedIn == true);
        again.State.Stop();
    }

    [Fact]
    public async Task SignIn_RefusesForeignUrl_ShowsDenial_AndDropsExpiredSession()
    {
        // The authorizeUrl host is not Discord's, and sign-in is expected to refuse it and show
        // only the generic failure text.
        using var hub = HubStandIn.Start(State(signIn: new { authorizeUrl = "https://discord.example.net/oauth2/authorize", discordUserId = "1" }));
        var app = await StartAppAsync(hub);
        await HubStandIn.WaitUntilAsync(() => app.State.ConnectionLabel == "Connected");
        app.State.Stop();
        await app.State.SignInWithDiscordAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Discord sign-in could not be completed. Please try again.", app.State.AuthenticationMessage);

        // A denied answer from the hub is shown word for word, and the user stays signed out.
        hub.SetState(State(signIn: new { denied = "Join the Rendavio Discord before signing in." }));
        await app.State.SignInWithDiscordAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Join the Rendavio Discord before signing in.", app.State.AuthenticationMessage);
        Assert.False(app.State.Authentication!.SignedIn);

        // No account lists this token. Starting again with it stored is expected to show the
        // expiry message and leave the store empty.
        await app.Store.SaveAsync("token-the-hub-forgot");
        await app.State.StartAsync();
        await HubStandIn.WaitUntilAsync(() => app.State.AuthenticationMessage == "Your session expired. Sign in again.");
        app.State.Stop();
        Assert.Equal(string.Empty, await app.Store.LoadAsync());
    }

    [Fact]
    public async Task SignOut_LogsOutAtHubAndClearsStoredSession()
    {
        using var hub = HubStandIn.Start(State());
        // Anna's token is already stored, so the app signs in without a Discord step.
        var app = await StartAppAsync(hub, storedToken: "anna-token");
        await HubStandIn.WaitUntilAsync(() => app.State.Authentication?.SignedIn == true);
        app.State.Stop();

        await app.State.SignOutAsync();
        Assert.False(app.State.Authentication!.SignedIn);
        Assert.Equal(string.Empty, await app.Store.LoadAsync());
        // After sign-out the hub rejects the old token, which shows that the logout reached the
        // hub and did not only clear the local store.
        await Assert.ThrowsAsync<HubUnauthorizedException>(() => app.Api.GetMeAsync("anna-token"));
    }
}
