/*
 * Runs MapLocationService beside AppStateService against a HubStandIn whose state file drives the
 * map/self stream. It checks position, health, markers and the status text as the hub goes
 * offline, slows its frames, refuses the map, dies, or the user signs out. StartAsync plants
 * Anna's token, starts both services, waits for sign-in and then calls Stop on AppStateService,
 * leaving the map service running. Each test ends with ShutdownAsync limited to 5 seconds.
 */
using QuabeRel.Services;
using Xunit;

namespace QuabeRel.Tests.Map;

/// <summary>Live position from the Hub stand-in's map/self stream through MapLocationService as AppServices joins it.</summary>
[Collection(ProcessEnvironment.Name)]
public sealed class MapLocationTests
{
    public MapLocationTests() => ProcessEnvironment.UseFreshLocalAppData();

    /// <summary>
    /// frameIntervalMs 60000 is used later to make updates stop arriving. mapUnavailable makes the
    /// hub refuse the map with a status and message.
    /// </summary>
    private static object State(bool online = true, bool mapEnabled = true, object? mapUnavailable = null, int frameIntervalMs = 100) => new
    {
        server = new { online },
        features = new { mapEnabled, voiceEnabled = true, authenticationReady = true },
        frameIntervalMs,
        accounts = new object[]
        {
            new
            {
                // Anna is the signed-in account, with position 0.25/0.75, yaw 90, health 80 and a
                // PvE target at 50 of 200. Bob is online with a position. Carl's dino is offline.
                discord = new { userId = "1", username = "anna" }, account = new { linked = true }, sessionTokens = new[] { "anna-token" },
                currentDino = new { online = true, alive = true, positionAvailable = true, playerName = "AnnaRex" },
                voiceId = "v-anna", x = 0.25, y = 0.75, yaw = 90, health = 80, mapUnavailable,
                pveTarget = new { targetId = "boss-1", species = "Rex", currentHealth = 50, maxHealth = 200 },
            },
            new { discord = new { userId = "2" }, currentDino = new { online = true, positionAvailable = true, playerName = "BobRaptor" }, voiceId = "v-bob", x = 0.3, y = 0.7, yaw = 180 },
            new { discord = new { userId = "3" }, currentDino = new { online = false }, voiceId = "v-carl" },
        },
    };

    /// <summary>
    /// MapLocationService shares the AppStateService and HubApiClient, so it works from the sign-in
    /// that StartAsync waits for.
    /// </summary>
    private static async Task<(AppStateService State, MapLocationService Map)> StartAsync(HubStandIn hub)
    {
        var instance = await hub.LoadInstanceAsync();
        var settings = new SettingsService(instance);
        var api = new HubApiClient(instance);
        var store = new SecureSessionStore(instance);
        await store.SaveAsync("anna-token");
        var state = new AppStateService(instance, settings, api, store);
        var map = new MapLocationService(instance, state, api);
        await state.StartAsync();
        map.Start();
        await HubStandIn.WaitUntilAsync(() => state.Authentication?.SignedIn == true);
        state.Stop();
        return (state, map);
    }

    [Fact]
    public async Task LivePosition_WithMarkers_GoesInactiveWhenStaleStoppedOrEnded()
    {
        // No using here: the test disposes the hub midway to cut the connection, and the finally
        // disposes it again in case an assertion fails first.
        var hub = HubStandIn.Start(State());
        var (state, map) = await StartAsync(hub);
        try
        {
            await HubStandIn.WaitUntilAsync(() => map.PositionActive);
            Assert.Equal((0.25f, 0.75f, 90f, true, "Live position"), (map.MapX, map.MapY, map.YawDegrees, map.HeadingAvailable, map.Status));
            // The PvE target at 50 of 200 gives HealthPercent 25.
            Assert.Equal((true, 80f, "Rex", 25f), (map.HealthActive, map.HealthPercent, map.PveTarget!.Species, map.PveTarget.HealthPercent));
            var marker = Assert.Single(map.Markers);
            // Only Bob becomes a marker, of kind "group" with his playerName as label. Anna's own
            // position is not a marker, and Carl's offline dino gives none.
            Assert.Equal(("v-bob", "group", 0.3f, 0.7f, "BobRaptor"), (marker.MarkerId, marker.Kind, marker.MapX, marker.MapY, marker.Label));

            // An offline server is expected to read as stale telemetry and to clear position,
            // health and markers.
            hub.SetState(State(online: false));
            await HubStandIn.WaitUntilAsync(() => map.Status == "Game telemetry is stale.");
            Assert.Equal((false, false, 0), (map.PositionActive, map.HealthActive, map.Markers.Count));

            hub.SetState(State());
            await HubStandIn.WaitUntilAsync(() => map.PositionActive);
            // With frames 60 seconds apart no update arrives in time, and the status turns to
            // stopped updates.
            hub.SetState(State(frameIntervalMs: 60000));
            await HubStandIn.WaitUntilAsync(() => map.Status == "Position updates stopped.");
            Assert.False(map.PositionActive);

            hub.SetState(State());
            // After the state is restored, the test asks for a reconnect and expects the position
            // back.
            map.RequestRecoveryReconnect();
            await HubStandIn.WaitUntilAsync(() => map.PositionActive);

            // Killing the hub process should drop the connection and show the reconnecting status.
            hub.Dispose();
            await HubStandIn.WaitUntilAsync(() => !map.Connected && map.Status == "Map connection lost. Reconnecting...");
            Assert.False(map.PositionActive);
        }
        finally
        {
            hub.Dispose();
            await map.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }
    }

    [Fact]
    public async Task MapUnavailableShowsHubMessage_RetriesUntilServed_SignOutStops()
    {
        using var hub = HubStandIn.Start(State(mapEnabled: false));
        var (state, map) = await StartAsync(hub);
        try
        {
            await HubStandIn.WaitUntilAsync(() => map.Status == "The map is disabled on this server.");
            // A 409 refusal is shown with the hub's own message.
            hub.SetState(State(mapUnavailable: new { status = 409, message = "Your dinosaur must be alive to use the map." }));
            map.RequestRecoveryReconnect();
            await HubStandIn.WaitUntilAsync(() => map.Status == "Your dinosaur must be alive to use the map.");
            Assert.False(map.PositionActive);

            // The position returns without a further RequestRecoveryReconnect call, so the service
            // retries by itself.
            hub.SetState(State());
            await HubStandIn.WaitUntilAsync(() => map.PositionActive);

            // Sign-out must stop the map. After 500 ms more there is still no position, no
            // connection and no markers.
            await state.SignOutAsync();
            await HubStandIn.WaitUntilAsync(() => map.Status == "Sign in to show your position on the map.");
            await Task.Delay(500);
            Assert.Equal((false, false, 0), (map.PositionActive, map.Connected, map.Markers.Count));
        }
        finally
        {
            await map.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }
    }
}
