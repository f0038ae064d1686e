/*
 * Immutable records for a hub sign-in flow, where the flow id and poll token from the start model
 * are sent back in poll requests, plus views of a linked account and its current dino.
 */
namespace QuabeRel.Models;

public sealed record HubAuthStartModel(
    string FlowId,
    string PollToken,
    string AuthorizationUrl,
    DateTimeOffset ExpiresUtc);

public sealed record HubAuthPollRequest(
    string FlowId,
    string PollToken);

/// <summary>
/// SessionToken and SessionExpiresUtc are nullable, so a poll result may carry no session.
/// </summary>
public sealed record HubAuthPollModel(
    string Status,
    string Message,
    string? SessionToken,
    DateTimeOffset? SessionExpiresUtc);

public sealed record HubDiscordIdentityModel(
    string UserId,
    string Username,
    string DisplayName,
    string AvatarUrl);

public sealed record HubLinkedAccountModel(
    bool Linked,
    string SteamId,
    string PlayerName,
    long Runes,
    int StoredDinos,
    int OwnedSkins,
    bool Founder);

public sealed record HubCurrentDinoModel(
    bool Online,
    string Species,
    string PlayerName,
    double GrowthPercent,
    bool Alive,
    bool PositionAvailable);
