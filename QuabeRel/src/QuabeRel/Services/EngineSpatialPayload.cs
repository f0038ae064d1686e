/*
 * An immutable record maps one spatial audio frame to camelCase JSON: listener state, a sequence
 * number, a Unix-millisecond timestamp and a list of per-voice gain and pan entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuabeRel.Services;

internal sealed record EngineSpatialPayload
{
    [JsonPropertyName("listenerActive")]
    public bool ListenerActive { get; init; }

    [JsonPropertyName("frameSequence")]
    public uint FrameSequence { get; init; }

    [JsonPropertyName("sourceUnixMs")]
    public long SourceUnixMs { get; init; }

    /// <summary>
    /// Defaults to a shared empty array, so an absent key yields no speakers instead of null.
    /// </summary>
    [JsonPropertyName("speakers")]
    public IReadOnlyList<EngineSpatialSpeakerPayload> Speakers { get; init; } = System.Array.Empty<EngineSpatialSpeakerPayload>();
}

internal sealed record EngineSpatialSpeakerPayload
{
    [JsonPropertyName("voiceId")]
    public string VoiceId { get; init; } = string.Empty;

    [JsonPropertyName("gain")]
    public float Gain { get; init; }

    [JsonPropertyName("pan")]
    public float Pan { get; init; }
}
