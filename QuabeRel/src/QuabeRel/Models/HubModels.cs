/*
 * Immutable snapshot of one map frame: own position and heading, health, PVE target and markers,
 * plus freshness, a sequence number and timestamps.
 */
using System.Collections.Generic;

namespace QuabeRel.Models;

public sealed record HubSelfMapFrameModel(
    bool Active,
    bool HeadingAvailable,
    float MapX,
    float MapY,
    float YawDegrees,
    bool HealthActive,
    float HealthPercent,
    HubPveTargetModel PveTarget,
    IReadOnlyList<HubMapMarkerModel> Markers,
    bool TelemetryFresh,
    uint FrameSequence,
    long SourceUnixMs,
    System.DateTimeOffset GeneratedUtc)
{
}
