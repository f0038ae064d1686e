/*
 * Immutable records describe the hub's public status as one version number and generation time
 * over nested instance, server, telemetry and feature records. As records, they compare by value,
 * so two snapshots with equal fields are equal.
 */
namespace QuabeRel.Models;

/// <summary>
/// Groups five state models, which are declared outside this file, into one snapshot.
/// </summary>
public sealed record HubSnapshot(
    ServerStatusModel Server,
    CurrentDinoModel CurrentDino,
    VoiceStateModel Voice,
    PlayerSummaryModel Player,
    AuthenticationStateModel Authentication);

public sealed record HubApiInstanceModel(
    string Name,
    string Environment,
    string DisplayName,
    string ServerName);

public sealed record HubApiServerModel(
    bool Online,
    int OnlinePlayers,
    string Message,
    DateTimeOffset? ProcessStartedUtc);

public sealed record HubApiTelemetryModel(
    bool Connected,
    bool Fresh,
    int ActivePlayers,
    uint LastFrameSequence,
    long LastSourceUnixMs);

public sealed record HubApiFeaturesModel(
    bool VoiceEnabled,
    bool MapEnabled,
    bool AuthenticationReady,
    bool PublicDataOnly);

public sealed record HubApiPublicStatusModel(
    int ApiVersion,
    HubApiInstanceModel Instance,
    HubApiServerModel Server,
    HubApiTelemetryModel Telemetry,
    HubApiFeaturesModel Features,
    DateTimeOffset GeneratedUtc);
