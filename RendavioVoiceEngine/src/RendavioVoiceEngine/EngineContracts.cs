/*
 * Holds the fixed PCM format constants, the engine's version string, and two records that
 * serialize to JSON under explicitly attributed camelCase names. EngineStatus takes its default
 * Version from EngineConstants, so any status built without an explicit version reports the
 * assembly version.
 */
using System.Text.Json.Serialization;


namespace RendavioVoiceEngine;
internal static class EngineConstants
{
    /// <summary>
    /// MicrophoneSignalProcessor computes its filter and smoothing coefficients from this rate, so
    /// changing it retunes all of them.
    /// </summary>
    public const int SampleRate = 48000;
    public const int BitsPerSample = 16;
    public const int Channels = 1;
    private static string ResolveVersion()
    {
        var version = typeof(EngineConstants).Assembly.GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
    /// <summary>
    /// Computed once when the type is first initialized, not on each read.
    /// </summary>
    public static string Version { get; } = ResolveVersion();
}

internal sealed record EngineSpatialSpeaker
{
    [JsonPropertyName("voiceId")]
    public string VoiceId { get; init; } = string.Empty;

    [JsonPropertyName("gain")]
    public float Gain { get; init; }

    [JsonPropertyName("pan")]
    public float Pan { get; init; }
}

/// <summary>
/// Unset members fall back to "idle", empty strings, false and zero. A freshly constructed record
/// therefore describes an inactive engine carrying the current version.
/// </summary>
internal sealed record EngineStatus
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = EngineConstants.Version;

    [JsonPropertyName("state")]
    public string State { get; init; } = "idle";

    [JsonPropertyName("serverSynchronized")]
    public bool ServerSynchronized { get; init; }

    [JsonPropertyName("channelJoined")]
    public bool ChannelJoined { get; init; }

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("talking")]
    public bool Talking { get; init; }

    [JsonPropertyName("muted")]
    public bool Muted { get; init; }

    [JsonPropertyName("deafened")]
    public bool Deafened { get; init; }

    [JsonPropertyName("audioReady")]
    public bool AudioReady { get; init; }

    [JsonPropertyName("inputReady")]
    public bool InputReady { get; init; }

    [JsonPropertyName("inputSuspended")]
    public bool InputSuspended { get; init; }

    [JsonPropertyName("captureHealthy")]
    public bool CaptureHealthy { get; init; }

    [JsonPropertyName("droppedTransmitFrames")]
    public long DroppedTransmitFrames { get; init; }

    [JsonPropertyName("queuedTransmitFrames")]
    public int QueuedTransmitFrames { get; init; }

    [JsonPropertyName("codecReady")]
    public bool CodecReady { get; init; }

    [JsonPropertyName("encoderReady")]
    public bool EncoderReady { get; init; }

    [JsonPropertyName("outputReady")]
    public bool OutputReady { get; init; }

    [JsonPropertyName("serverSuppressed")]
    public bool ServerSuppressed { get; init; }

    [JsonPropertyName("micFrameRecent")]
    public bool MicFrameRecent { get; init; }

    [JsonPropertyName("micSignalRecent")]
    public bool MicSignalRecent { get; init; }

    [JsonPropertyName("transmitRecent")]
    public bool TransmitRecent { get; init; }

    [JsonPropertyName("receiveRecent")]
    public bool ReceiveRecent { get; init; }

    [JsonPropertyName("mixedRecent")]
    public bool MixedRecent { get; init; }

    [JsonPropertyName("positionalReady")]
    public bool PositionalReady { get; init; }

    [JsonPropertyName("transmitError")]
    public string TransmitError { get; init; } = string.Empty;

    [JsonPropertyName("lastError")]
    public string LastError { get; init; } = string.Empty;
}
