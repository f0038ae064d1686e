/*
 * Wraps the hub's HTTP API: each public method builds an absolute URI from the configured base
 * URL, sends one request and maps the response status to a result or a specific exception.
 * One-shot calls use a client with an 8-second timeout. The two streaming methods use a separate
 * client with no timeout and read newline-delimited JSON frames until the server closes the stream
 * or the caller cancels. Session-bound calls attach the token as a Bearer header, and error bodies
 * are turned into exception messages by a shared problem-detail reader.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace QuabeRel.Services;

public sealed class HubApiClient : IHubApiClient
{
    /// <summary>
    /// Only the two stream readers pass these options; the ReadFromJsonAsync and GetFromJsonAsync
    /// calls use that library's own defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly InstanceConfigService _instance;
    /// <summary>
    /// Used for request/response calls, so a stalled server fails these after 8 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Streams stay open indefinitely, so their lifetime is bounded only by the caller's
    /// cancellation token or the server closing the connection.
    /// </summary>
    private readonly HttpClient _streamHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    public HubApiClient(InstanceConfigService instance)
    {
        _instance = instance;
    }

    public async Task<Models.HubApiPublicStatusModel?> GetPublicStatusAsync(
        CancellationToken cancellationToken = default)
    {
        // An unconfigured instance makes this method return null instead of throwing, unlike the
        // session calls below.
        var uri = BuildUri("api/v1/hub/status");
        if (uri is null)
        {
            return null;
        }

        // GetFromJsonAsync throws HttpRequestException on a non-success status, so null here means
        // only "not configured" or a JSON null body.
        return await _http.GetFromJsonAsync<Models.HubApiPublicStatusModel>(
            uri,
            cancellationToken);
    }

    public async Task<Models.HubAuthStartModel> StartDiscordLoginAsync(
        CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/v1/hub/auth/start")
                  ?? throw new InvalidOperationException("QuabeRel API is not configured.");
        // The POST has no body.
        using var response = await _http.PostAsync(uri, null, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The server's detail, error or title text becomes the message, falling back to a
            // generic one.
            throw new InvalidOperationException(
                await ReadProblemDetailAsync(response, cancellationToken));
        }

        return await response.Content.ReadFromJsonAsync<Models.HubAuthStartModel>(cancellationToken)
               ?? throw new InvalidOperationException("Rendavio did not return a sign-in request.");
    }

    public async Task<Models.HubAuthPollModel> PollDiscordLoginAsync(
        Models.HubAuthPollRequest request,
        CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/v1/hub/auth/poll")
                  ?? throw new InvalidOperationException("QuabeRel API is not configured.");
        using var response = await _http.PostAsJsonAsync(uri, request, cancellationToken);
        // Unlike the start call, a failure status surfaces as HttpRequestException without reading
        // the body.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Models.HubAuthPollModel>(cancellationToken)
               ?? throw new InvalidOperationException("Rendavio returned an invalid sign-in response.");
    }

    public async Task<Models.HubApiMeModel> GetMeAsync(
        string sessionToken,
        CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/v1/hub/me")
                  ?? throw new InvalidOperationException("QuabeRel API is not configured.");
        using var request = CreateAuthorizedRequest(HttpMethod.Get, uri, sessionToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        // A 401 is checked before EnsureSuccessStatusCode so callers can catch the dedicated
        // exception and treat the session as signed out.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new HubUnauthorizedException();
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Models.HubApiMeModel>(cancellationToken)
               ?? throw new InvalidOperationException("Rendavio returned an invalid account response.");
    }

    public async Task<Models.HubVoiceSessionModel> CreateVoiceSessionAsync(
        string sessionToken,
        CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/v1/hub/voice/session")
                  ?? throw new InvalidOperationException("QuabeRel API is not configured.");
        using var request = CreateAuthorizedRequest(HttpMethod.Post, uri, sessionToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new HubUnauthorizedException();
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                await ReadProblemDetailAsync(response, cancellationToken));
        }

        return await response.Content.ReadFromJsonAsync<Models.HubVoiceSessionModel>(cancellationToken)
               ?? throw new InvalidOperationException("Rendavio did not return a voice session.");
    }

    /// <summary>
    /// As an async iterator, none of this body runs until the first MoveNextAsync, so configuration
    /// and status exceptions surface during enumeration rather than at the call.
    /// </summary>
    public async IAsyncEnumerable<Models.HubSpatialFrameModel> StreamSpatialVoiceAsync(
        string sessionToken,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/v1/hub/voice/spatial")
                  ?? throw new InvalidOperationException("QuabeRel API is not configured.");
        using var request = CreateAuthorizedRequest(HttpMethod.Get, uri, sessionToken);
        // ResponseHeadersRead returns once headers arrive, letting the body be read line by line
        // while the server keeps sending.
        using var response = await _streamHttp.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new HubUnauthorizedException();
        }

        // 409 is mapped to an expired voice session, distinct from an invalid token.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            throw new HubVoiceSessionExpiredException();
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                await ReadProblemDetailAsync(response, cancellationToken));
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        // Cancellation between frames ends the sequence quietly, while cancellation during
        // ReadLineAsync throws OperationCanceledException from that call.
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            // A null line means the server closed the stream, which completes the sequence
            // normally.
            if (line is null)
            {
                yield break;
            }

            // Blank lines, such as keep-alive separators, are skipped without attempting to parse
            // them.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            Models.HubSpatialFrameModel? frame;
            try
            {
                frame = JsonSerializer.Deserialize<Models.HubSpatialFrameModel>(line, Json);
            }
            catch (JsonException)
            {
                // A malformed line is dropped and the stream continues, so one bad frame does not
                // end the sequence.
                continue;
            }

            // A line holding the JSON literal null deserializes to null and is skipped.
            if (frame is not null)
            {
                yield return frame;
            }
        }
    }

    /// <summary>
    /// Mirrors the spatial voice stream, differing only in the frame type and in how 404 and 409
    /// are reported.
    /// </summary>
    public async IAsyncEnumerable<Models.HubSelfMapFrameModel> StreamSelfMapAsync(
        string sessionToken,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/v1/hub/map/self")
                  ?? throw new InvalidOperationException("QuabeRel API is not configured.");
        using var request = CreateAuthorizedRequest(HttpMethod.Get, uri, sessionToken);
        using var response = await _streamHttp.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new HubUnauthorizedException();
        }

        // Both 404 and 409 mean the map cannot be served, and the server's message is carried into
        // the exception.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound ||
            response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            throw new HubMapUnavailableException(
                await ReadProblemDetailAsync(response, cancellationToken));
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                await ReadProblemDetailAsync(response, cancellationToken));
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                yield break;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            Models.HubSelfMapFrameModel? frame;
            try
            {
                frame = JsonSerializer.Deserialize<Models.HubSelfMapFrameModel>(line, Json);
            }
            catch (JsonException)
            {
                continue;
            }

            if (frame is not null)
            {
                yield return frame;
            }
        }
    }

    public async Task RevokeVoiceSessionAsync(
        string sessionToken,
        CancellationToken cancellationToken = default)
    {
        // A blank token or unconfigured instance makes revocation a silent no-op, so this is safe
        // to call during teardown.
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }

        var uri = BuildUri("api/v1/hub/voice/session");
        if (uri is null)
        {
            return;
        }
        using var request = CreateAuthorizedRequest(HttpMethod.Delete, uri, sessionToken);
        // The response status is ignored; only transport failures or cancellation from SendAsync
        // propagate.
        using var response = await _http.SendAsync(request, cancellationToken);
    }

    public async Task LogoutAsync(
        string sessionToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }

        // Logout follows the same best-effort pattern as revocation.
        var uri = BuildUri("api/v1/hub/auth/logout");
        if (uri is null)
        {
            return;
        }
        using var request = CreateAuthorizedRequest(HttpMethod.Post, uri, sessionToken);
        using var response = await _http.SendAsync(request, cancellationToken);
    }

    private HttpRequestMessage CreateAuthorizedRequest(
        HttpMethod method,
        Uri uri,
        string sessionToken)
    {
        // The token is sent as given, with no check here for blank or null values.
        return new HttpRequestMessage(method, uri)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", sessionToken),
            },
        };
    }

    /// <summary>
    /// Returns null when the instance configuration is invalid or has no API base URL, and each
    /// caller decides whether that means throw or skip.
    /// </summary>
    private Uri? BuildUri(string relative)
    {
        if (!_instance.IsValid)
        {
            return null;
        }

        var baseUrl = _instance.Current.Hub.ApiBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), relative);
    }

    private static async Task<string> ReadProblemDetailAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        const string fallback = "QuabeRel request failed.";
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // Fields are tried in order detail, error, then title, so
            // {"title":"Conflict","detail":"Session ended"} yields "Session ended".
            if (root.TryGetProperty("detail", out var detail) &&
                detail.ValueKind == JsonValueKind.String)
            {
                return detail.GetString() ?? fallback;
            }

            if (root.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String)
            {
                return error.GetString() ?? fallback;
            }

            if (root.TryGetProperty("title", out var title) &&
                title.ValueKind == JsonValueKind.String)
            {
                return title.GetString() ?? fallback;
            }
        }
        catch
        {
        }

        return fallback;
    }
}
