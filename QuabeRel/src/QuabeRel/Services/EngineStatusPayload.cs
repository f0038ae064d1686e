/*
 * Carries one snapshot of the voice engine's state, which VoiceTransportService copies into its
 * bindable properties and tests for readiness. String members default to empty, so readers can
 * compare them without null checks when no value was set.
 */
using System;

namespace QuabeRel.Services;

internal sealed record EngineStatusPayload
{
    public string Version { get; init; } = string.Empty;
    /// <summary>
    /// Compared case-insensitively against "ready", "failed", "audio_error" and "codec_error".
    /// Voice counts as connected only when this is "ready" and the server, channel, audio, codec,
    /// encoder and output flags are all true.
    /// </summary>
    public string State { get; init; } = string.Empty;
    public bool ServerSynchronized { get; init; }
    public bool ChannelJoined { get; init; }
    public string Channel { get; init; } = string.Empty;
    public bool Talking { get; init; }
    public bool Muted { get; init; }
    public bool Deafened { get; init; }
    public bool AudioReady { get; init; }
    public bool InputReady { get; init; }
    public bool InputSuspended { get; init; }
    public bool CaptureHealthy { get; init; }
    public long DroppedTransmitFrames { get; init; }
    public int QueuedTransmitFrames { get; init; }
    public bool CodecReady { get; init; }
    public bool EncoderReady { get; init; }
    public bool OutputReady { get; init; }
    public bool ServerSuppressed { get; init; }
    public bool MicFrameRecent { get; init; }
    public bool MicSignalRecent { get; init; }
    public bool TransmitRecent { get; init; }
    public bool ReceiveRecent { get; init; }
    public bool MixedRecent { get; init; }
    public bool PositionalReady { get; init; }
    public string TransmitError { get; init; } = string.Empty;
    public string LastError { get; init; } = string.Empty;
}
