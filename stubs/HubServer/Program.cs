// Stand-in for the Rendavio Hub API (the game server's web API, not to be had here). It serves every
// endpoint HubApiClient calls, computed from a JSON state file that is read again on each request, and
// static files (update manifests and packages) from a folder:
//   dotnet run --project stubs/HubServer -- --urls http://127.0.0.1:5080 --state <state.json> [--files <folder>]
// Sign-in: auth/start hands out a discord.com authorize URL whose redirect_uri is this server's auth/callback;
// requesting the callback with the flow's state (the browser stand-in does) authorizes the flow for
// signIn.discordUserId, or denies it with signIn.denied. Session tokens are issued in memory; accounts may
// also list sessionTokens of their own. The state file's shape is in the records at the bottom.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

// Each endpoint rereads the state file through Load, which retries 20 times, 25 ms apart, before
// letting a read or parse error through. It then finds the caller through Authorize: a Bearer
// token is matched first against the in-memory sessions and otherwise against an account's own
// sessionTokens, and a revoked token never matches. Sign-in runs start, then callback, then poll,
// and poll drops the flow once it is no longer pending or has passed its five-minute expiry. POST
// voice/session registers the token that keeps the spatial stream open, and that stream ends once
// DELETE or logout removes the token. The map stream runs until the client disconnects. Both
// streams share one frame counter, write one JSON line per frame, and reread the state before each
// frame.
var app = WebApplication.CreateBuilder(args).Build();
var statePath = Path.GetFullPath(app.Configuration["state"] ?? throw new ArgumentException("--state <file> is required."));
if (app.Configuration["files"] is { } files)
{
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(files)), ServeUnknownFileTypes = true });
}

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var started = DateTimeOffset.UtcNow;
var flows = new ConcurrentDictionary<string, Flow>();
var sessions = new ConcurrentDictionary<string, string>();      // session token -> Discord user id
var revoked = new ConcurrentDictionary<string, bool>();
var voiceSessions = new ConcurrentDictionary<string, string>(); // session token -> voice id
uint sequence = 0;

HubState Load()
{
    for (var attempt = 0; ; attempt++)
    {
        try { return JsonSerializer.Deserialize<HubState>(File.ReadAllText(statePath), json)!; }
        catch (Exception) when (attempt < 20) { Thread.Sleep(25); }
    }
}

(HubState, Player?, string) Authorize(HttpRequest request)
{
    var state = Load();
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : string.Empty;
    if (token.Length == 0 || revoked.ContainsKey(token)) return (state, null, token);
    var account = sessions.TryGetValue(token, out var userId)
        ? state.Accounts.FirstOrDefault(a => a.Discord.UserId == userId)
        : state.Accounts.FirstOrDefault(a => a.SessionTokens.Contains(token));
    return (state, account, token);
}

IResult Problem(int status, string detail) => Results.Json(new { detail }, json, statusCode: status);
static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
static bool InGame(Player a) => a.CurrentDino is { Online: true, PositionAvailable: true };

app.MapGet("/api/v1/hub/status", () =>
{
    var state = Load();
    var active = state.Server.Online ? state.Accounts.Count(a => a.CurrentDino?.Online == true) : 0;
    return Results.Json(new
    {
        apiVersion = 1,
        instance = state.Instance,
        server = new { state.Server.Online, onlinePlayers = active, state.Server.Message, processStartedUtc = started },
        telemetry = new { connected = state.Server.Online, fresh = state.Server.Online, activePlayers = active, lastFrameSequence = sequence, lastSourceUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
        features = state.Features,
        generatedUtc = DateTimeOffset.UtcNow,
    }, json);
});

app.MapPost("/api/v1/hub/auth/start", (HttpRequest request) =>
{
    var state = Load();
    if (!state.Features.AuthenticationReady) return Problem(503, "Discord sign-in is unavailable.");
    var flow = new Flow(NewToken(), NewToken(), DateTimeOffset.UtcNow.AddMinutes(5));
    flows[flow.FlowId] = flow;
    var redirect = $"{request.Scheme}://{request.Host}/api/v1/hub/auth/callback";
    var url = $"{state.SignIn.AuthorizeUrl}?client_id=quaberel&response_type=code&scope=identify&state={flow.FlowId}&redirect_uri={Uri.EscapeDataString(redirect)}";
    return Results.Json(new { flow.FlowId, flow.PollToken, authorizationUrl = url, expiresUtc = flow.ExpiresUtc }, json);
});

app.MapGet("/api/v1/hub/auth/callback", (string state, string? error) =>
{
    if (!flows.TryGetValue(state, out var flow)) return Results.NotFound("Unknown sign-in request.");
    var hub = Load();
    var account = hub.Accounts.FirstOrDefault(a => a.Discord.UserId == hub.SignIn.DiscordUserId);
    if (error is not null || hub.SignIn.Denied is not null || account is null)
    {
        flow.Status = "denied";
        flow.Message = hub.SignIn.Denied ?? "Discord authorization was not granted.";
        return Results.Text("Sign-in was not completed. You can close this window.");
    }

    flow.SessionToken = NewToken();
    sessions[flow.SessionToken] = account.Discord.UserId;
    flow.Status = "authorized";
    return Results.Text("Signed in to QuabeRel. You can close this window.");
});

app.MapPost("/api/v1/hub/auth/poll", (PollRequest poll) =>
{
    if (!flows.TryGetValue(poll.FlowId, out var flow) || flow.PollToken != poll.PollToken) return Problem(404, "Unknown sign-in request.");
    if (DateTimeOffset.UtcNow >= flow.ExpiresUtc) flow.Status = "expired";
    if (flow.Status != "pending") flows.TryRemove(flow.FlowId, out _);
    return Results.Json(new { flow.Status, flow.Message, flow.SessionToken, sessionExpiresUtc = flow.SessionToken is null ? (DateTimeOffset?)null : DateTimeOffset.UtcNow.AddDays(30) }, json);
});

app.MapPost("/api/v1/hub/auth/logout", (HttpRequest request) =>
{
    var (_, account, token) = Authorize(request);
    if (account is null) return Results.Unauthorized();
    revoked[token] = true;
    sessions.TryRemove(token, out _);
    voiceSessions.TryRemove(token, out _);
    return Results.NoContent();
});

app.MapGet("/api/v1/hub/me", (HttpRequest request) =>
{
    var (_, account, _) = Authorize(request);
    if (account is null) return Results.Unauthorized();
    return Results.Json(new
    {
        account.Discord,
        account.Account,
        currentDino = account.CurrentDino ?? new Dino(),
        sessionExpiresUtc = DateTimeOffset.UtcNow.AddDays(30),
        generatedUtc = DateTimeOffset.UtcNow,
    }, json);
});

app.MapPost("/api/v1/hub/voice/session", (HttpRequest request) =>
{
    var (state, account, token) = Authorize(request);
    if (account is null) return Results.Unauthorized();
    if (!state.Features.VoiceEnabled) return Problem(403, "Voice is disabled on this server.");
    if (!account.Account.Linked) return Problem(403, "Link your Steam account before connecting voice.");
    voiceSessions[token] = account.VoiceId;
    return Results.Json(new
    {
        account.VoiceId,
        expiresUtc = DateTimeOffset.UtcNow.AddHours(1),
        state.Voice.Host,
        state.Voice.Port,
        state.Voice.Channel,
        username = account.VoiceId,
    }, json);
});

app.MapDelete("/api/v1/hub/voice/session", (HttpRequest request) =>
{
    var (_, account, token) = Authorize(request);
    if (account is null) return Results.Unauthorized();
    voiceSessions.TryRemove(token, out _);
    return Results.NoContent();
});

// Spatial voice: gain falls linearly to 0 at voice.range (map units, 0..1) and pan is the sine of the
// speaker's bearing relative to the listener's heading (yaw: degrees clockwise from +x, y pointing down).
app.MapGet("/api/v1/hub/voice/spatial", async (HttpContext context) =>
{
    var (_, account, token) = Authorize(context.Request);
    if (account is null) { context.Response.StatusCode = 401; return; }
    if (!voiceSessions.ContainsKey(token)) { await Problem(409, "The voice session expired.").ExecuteAsync(context); return; }
    await StreamAsync(context, state =>
    {
        var me = state.Accounts.FirstOrDefault(a => a.Discord.UserId == account.Discord.UserId);
        var active = me is not null && InGame(me);
        var speakers = !active ? [] : state.Accounts.Where(a => a != me && InGame(a)).Select(a =>
        {
            double dx = a.X - me!.X, dy = a.Y - me.Y;
            var gain = Math.Clamp(1 - Math.Sqrt(dx * dx + dy * dy) / state.Voice.Range, 0, 1);
            var pan = Math.Sin(Math.Atan2(dy, dx) - me.Yaw * Math.PI / 180);
            return new { a.VoiceId, gain = (float)gain, pan = (float)Math.Round(pan, 4) };
        }).Where(s => s.gain > 0).ToArray();
        return new { listenerActive = active, frameSequence = Interlocked.Increment(ref sequence), sourceUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), speakers, generatedUtc = DateTimeOffset.UtcNow };
    }, () => voiceSessions.ContainsKey(token));
});

app.MapGet("/api/v1/hub/map/self", async (HttpContext context) =>
{
    var (state, account, _) = Authorize(context.Request);
    if (account is null) { context.Response.StatusCode = 401; return; }
    if (!state.Features.MapEnabled) { await Problem(404, "The map is disabled on this server.").ExecuteAsync(context); return; }
    if (account.MapUnavailable is { } unavailable) { await Problem(unavailable.Status, unavailable.Message).ExecuteAsync(context); return; }
    await StreamAsync(context, state =>
    {
        var me = state.Accounts.FirstOrDefault(a => a.Discord.UserId == account.Discord.UserId) ?? account;
        var active = InGame(me);
        var target = me.PveTarget ?? new PveTarget();
        return new
        {
            active,
            headingAvailable = active,
            mapX = me.X,
            mapY = me.Y,
            yawDegrees = me.Yaw,
            healthActive = active && me.CurrentDino!.Alive,
            healthPercent = me.Health,
            pveTarget = new { target.TargetId, target.Species, target.EncounterType, target.CurrentHealth, target.MaxHealth, healthPercent = target.MaxHealth > 0 ? target.CurrentHealth / target.MaxHealth * 100 : 0 },
            markers = state.Accounts.Where(a => a != me && InGame(a)).Select(a => new { markerId = a.VoiceId, kind = "group", mapX = a.X, mapY = a.Y, headingAvailable = true, yawDegrees = a.Yaw, label = a.CurrentDino!.PlayerName }),
            telemetryFresh = state.Server.Online,
            frameSequence = Interlocked.Increment(ref sequence),
            sourceUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            generatedUtc = DateTimeOffset.UtcNow,
        };
    }, () => true);
});

async Task StreamAsync(HttpContext context, Func<HubState, object> frame, Func<bool> open)
{
    context.Response.ContentType = "application/x-ndjson";
    var aborted = context.RequestAborted;
    try
    {
        while (!aborted.IsCancellationRequested && open())
        {
            var state = Load();
            await context.Response.WriteAsync(JsonSerializer.Serialize(frame(state), json) + "\n", aborted);
            await context.Response.Body.FlushAsync(aborted);
            await Task.Delay(state.FrameIntervalMs, aborted);
        }
    }
    catch (OperationCanceledException)
    {
    }
}

app.Run();

internal sealed record PollRequest(string FlowId, string PollToken);

internal sealed class Flow(string flowId, string pollToken, DateTimeOffset expiresUtc)
{
    public string FlowId { get; } = flowId;
    public string PollToken { get; } = pollToken;
    public DateTimeOffset ExpiresUtc { get; } = expiresUtc;
    public string Status { get; set; } = "pending";
    public string Message { get; set; } = string.Empty;
    public string? SessionToken { get; set; }
}

// The state file (JSON, camelCase names).
internal sealed class HubState
{
    public Instance Instance { get; set; } = new();
    public Server Server { get; set; } = new();
    public Features Features { get; set; } = new();
    public Voice Voice { get; set; } = new();
    public SignIn SignIn { get; set; } = new();
    public int FrameIntervalMs { get; set; } = 100;
    public List<Player> Accounts { get; set; } = [];
}

internal sealed class Instance
{
    public string Name { get; set; } = "Ragtest";
    public string Environment { get; set; } = "test";
    public string DisplayName { get; set; } = "ragtest";
    public string ServerName { get; set; } = "Rendavio";
}

internal sealed class Server
{
    public bool Online { get; set; } = true;
    public string Message { get; set; } = string.Empty;
}

internal sealed class Features
{
    public bool VoiceEnabled { get; set; } = true;
    public bool MapEnabled { get; set; } = true;
    public bool AuthenticationReady { get; set; } = true;
    public bool PublicDataOnly { get; set; }
}

internal sealed class Voice
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 64738;
    public string Channel { get; set; } = string.Empty;
    public double Range { get; set; } = 0.05;
}

internal sealed class SignIn
{
    public string AuthorizeUrl { get; set; } = "https://discord.com/oauth2/authorize";
    public string DiscordUserId { get; set; } = string.Empty;
    public string? Denied { get; set; }
}

internal sealed class Player
{
    public Discord Discord { get; set; } = new();
    public LinkedAccount Account { get; set; } = new();
    public Dino? CurrentDino { get; set; }
    public List<string> SessionTokens { get; set; } = [];
    public string VoiceId { get; set; } = string.Empty;
    public float X { get; set; }
    public float Y { get; set; }
    public float Yaw { get; set; }
    public float Health { get; set; } = 100;
    public PveTarget? PveTarget { get; set; }
    public MapUnavailable? MapUnavailable { get; set; }
}

internal sealed class Discord
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
}

internal sealed class LinkedAccount
{
    public bool Linked { get; set; }
    public string SteamId { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    public long Runes { get; set; }
    public int StoredDinos { get; set; }
    public int OwnedSkins { get; set; }
    public bool Founder { get; set; }
}

internal sealed class Dino
{
    public bool Online { get; set; }
    public string Species { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    public double GrowthPercent { get; set; }
    public bool Alive { get; set; }
    public bool PositionAvailable { get; set; }
}

internal sealed class PveTarget
{
    public string TargetId { get; set; } = string.Empty;
    public string Species { get; set; } = string.Empty;
    public string EncounterType { get; set; } = string.Empty;
    public float CurrentHealth { get; set; }
    public float MaxHealth { get; set; }
}

internal sealed class MapUnavailable
{
    public int Status { get; set; } = 404;
    public string Message { get; set; } = string.Empty;
}
