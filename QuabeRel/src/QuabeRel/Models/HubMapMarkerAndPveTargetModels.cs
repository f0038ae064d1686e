namespace QuabeRel.Models;

/// <summary>
/// Map marker model.
/// </summary>
public sealed record HubMapMarkerModel(
    string MarkerId,
    string Kind,
    float MapX,
    float MapY,
    bool HeadingAvailable,
    float YawDegrees,
    string Label);

/// <summary>
/// PvE target info including health values.
/// </summary>
public sealed record HubPveTargetModel(
    string TargetId,
    string Species,
    string EncounterType,
    float CurrentHealth,
    float MaxHealth,
    float HealthPercent);
