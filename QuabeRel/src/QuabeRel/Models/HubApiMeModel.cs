namespace QuabeRel.Models;

/// <summary>
/// Data Transfer Object representing the authenticated identity for the UI layer.
/// </summary>
public sealed record HubApiMeModel(
    HubDiscordIdentityModel Discord,
    HubLinkedAccountModel Account,
    HubCurrentDinoModel CurrentDino,
    DateTimeOffset SessionExpiresUtc,
    DateTimeOffset GeneratedUtc);
