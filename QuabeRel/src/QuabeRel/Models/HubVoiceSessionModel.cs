namespace QuabeRel.Models;

/// <summary>
/// Represents an active voice session for the GUI hub.
/// </summary>
public sealed record HubVoiceSessionModel(
    string VoiceId,
    DateTimeOffset ExpiresUtc);
