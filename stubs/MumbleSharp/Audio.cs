// Stands in for MumbleSharp's audio codecs: Opus (48 kHz mono, 16-bit PCM) through the served Concentus package.
using System.Runtime.InteropServices;
using Concentus;
using Concentus.Enums;

namespace MumbleSharp.Audio.Codecs;

/// <summary>The codec field of a legacy Mumble voice packet (header bits 7..5).</summary>
public enum SpeechCodecs : byte
{
    Opus = 4
}

public interface IVoiceCodec
{
    /// <summary>Encodes one frame of 48 kHz mono 16-bit little-endian PCM.</summary>
    byte[] Encode(ArraySegment<byte> pcm);

    /// <summary>Decodes one encoded frame to 48 kHz mono 16-bit little-endian PCM.</summary>
    byte[] Decode(byte[] encodedData);
}

internal sealed class OpusCodec : IVoiceCodec
{
    private const int SampleRate = 48000;
    private const int MaxPacketBytes = 1275;
    private const int MaxFrameSamples = SampleRate * 120 / 1000;

    private readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(SampleRate, 1);

    public byte[] Encode(ArraySegment<byte> pcm)
    {
        var samples = MemoryMarshal.Cast<byte, short>(pcm.AsSpan());
        var packet = new byte[MaxPacketBytes];
        var length = _encoder.Encode(samples, samples.Length, packet, packet.Length);
        return packet[..length];
    }

    public byte[] Decode(byte[] encodedData)
    {
        var samples = new short[MaxFrameSamples];
        var count = _decoder.Decode(encodedData, samples, MaxFrameSamples, false);
        return MemoryMarshal.AsBytes(samples.AsSpan(0, count)).ToArray();
    }
}
