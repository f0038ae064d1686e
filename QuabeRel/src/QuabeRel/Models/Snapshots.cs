/*
 * Declares sealed positional records that hold point-in-time values for server, dinosaur, voice,
 * player and sign-in state. As records, each compares by value and has init-only properties, so
 * updating state means creating a new instance.
 */
namespace QuabeRel.Models;

public sealed record ServerStatusModel(
    string Environment,
    string ServerName,
    bool Online,
    int OnlinePlayers,
    string Message,
    DateTimeOffset UpdatedAt);

public sealed record CurrentDinoModel(
    string Species,
    string PlayerName,
    float Growth,
    bool Alive,
    bool PositionAvailable);

public sealed record VoiceStateModel(
    bool Enabled,
    bool Connected,
    string ConnectionLabel,
    string InputDevice,
    string OutputDevice,
    string PushToTalkKey);

public sealed record PlayerSummaryModel(
    long Runes,
    int StoredDinos,
    int OwnedSkins,
    string FounderStatus);

/// <summary>
/// SessionExpiresUtc is the only nullable member across these records, so it may be left null.
/// </summary>
public sealed record AuthenticationStateModel(
    bool Available,
    bool SignedIn,
    bool SteamLinked,
    string DiscordDisplayName,
    string DiscordUsername,
    string SteamId,
    string PlayerName,
    string Message,
    DateTimeOffset? SessionExpiresUtc);
