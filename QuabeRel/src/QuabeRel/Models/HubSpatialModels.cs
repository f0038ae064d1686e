namespace QuabeRel.Models;

/// <summary>
/// Individual speaker parameters for spatialization.
/// </summary>
public sealed record HubSpatialSpeakerModel(
    string VoiceId,
    float Gain,
    float Pan);

/// <summary>
/// Frame containing multiple spatial speakers.
/// </summary>
public sealed record HubSpatialFrameModel(
    bool ListenerActive,
    uint FrameSequence,
    long SourceUnixMs,
    IReadOnlyList<HubSpatialSpeakerModel> Speakers,
    DateTimeOffset GeneratedUtc);
