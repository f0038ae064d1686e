/*
 * Declares the asynchronous calls a hub client offers: a public status read, a Discord login made
 * of a start call and a poll call, and calls that take a session token string for the profile,
 * voice sessions, two frame streams, revocation and logout.
 */
using QuabeRel.Models;

namespace QuabeRel.Services;

public interface IHubApiClient
{
    Task<HubApiPublicStatusModel> GetPublicStatusAsync(CancellationToken cancellationToken = default);
    Task<HubAuthStartModel> StartDiscordLoginAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the members below it, this takes a request object instead of a session token string.
    /// </summary>
    Task<HubAuthPollModel> PollDiscordLoginAsync(HubAuthPollRequest request, CancellationToken cancellationToken = default);
    Task<HubApiMeModel> GetMeAsync(string sessionToken, CancellationToken cancellationToken = default);
    Task<HubVoiceSessionModel> CreateVoiceSessionAsync(string sessionToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is an async sequence of frames read one by one; the cancellation token stops the
    /// stream, as it does for the self-map stream below.
    /// </summary>
    IAsyncEnumerable<HubSpatialFrameModel> StreamSpatialVoiceAsync(string sessionToken, CancellationToken cancellationToken = default);
    IAsyncEnumerable<HubSelfMapFrameModel> StreamSelfMapAsync(string sessionToken, CancellationToken cancellationToken = default);
    Task RevokeVoiceSessionAsync(string sessionToken, CancellationToken cancellationToken = default);
    Task LogoutAsync(string sessionToken, CancellationToken cancellationToken = default);
}
