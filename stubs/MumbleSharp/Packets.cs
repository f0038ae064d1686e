// Stands in for MumbleSharp's protocol messages: the Mumble control messages the engine exchanges,
// written from the published Mumble protocol field numbers and encoded with protobuf-net.
using ProtoBuf;

namespace MumbleSharp.Packets;

/// <summary>
/// Types not named here, such as ChannelRemove (6) or TextMessage (11), still arrive as unnamed
/// values and are dropped by Dispatch.
/// </summary>
internal enum PacketType : ushort
{
    Version = 0,
    UDPTunnel = 1,
    Authenticate = 2,
    Ping = 3,
    Reject = 4,
    ServerSync = 5,
    ChannelState = 7,
    UserRemove = 8,
    UserState = 9,
    PermissionDenied = 12,
    CodecVersion = 21
}

[ProtoContract]
internal sealed class Version
{
    [ProtoMember(1)] public uint? Number { get; set; }
    [ProtoMember(2)] public string? Release { get; set; }
    [ProtoMember(3)] public string? Os { get; set; }
}

[ProtoContract]
internal sealed class Authenticate
{
    [ProtoMember(1)] public string? Username { get; set; }
    [ProtoMember(2)] public string? Password { get; set; }
    [ProtoMember(3)] public string[] Tokens { get; set; } = [];
    [ProtoMember(5)] public bool? Opus { get; set; }
}

[ProtoContract]
internal sealed class Ping
{
    [ProtoMember(1)] public ulong? Timestamp { get; set; }
}

[ProtoContract]
public sealed class Reject
{
    [ProtoMember(1)] public int? Type { get; set; }
    [ProtoMember(2)] public string? Reason { get; set; }
}

[ProtoContract]
public sealed class ServerSync
{
    [ProtoMember(1)] public uint? Session { get; set; }
}

[ProtoContract]
public sealed class ChannelState
{
    [ProtoMember(1)] public uint? ChannelId { get; set; }
    [ProtoMember(3)] public string? Name { get; set; }
}

[ProtoContract]
public sealed class UserRemove
{
    [ProtoMember(1)] public uint? Session { get; set; }
}

/// <summary>
/// Carries only some UserState fields, and protobuf-net skips the others, such as deaf (7), when
/// reading.
/// </summary>
[ProtoContract]
public sealed class UserState
{
    [ProtoMember(1)] public uint? Session { get; set; }
    [ProtoMember(3)] public string? Name { get; set; }
    [ProtoMember(5)] public uint? ChannelId { get; set; }
    [ProtoMember(6)] public bool? Mute { get; set; }
    [ProtoMember(8)] public bool? Suppress { get; set; }
    [ProtoMember(9)] public bool? SelfMute { get; set; }
    [ProtoMember(10)] public bool? SelfDeaf { get; set; }
}

[ProtoContract]
public sealed class PermissionDenied
{
    [ProtoMember(2)] public uint? ChannelId { get; set; }
    [ProtoMember(4)] public string? Reason { get; set; }
    [ProtoMember(5)] public int? Type { get; set; }
}

[ProtoContract]
public sealed class CodecVersion
{
    [ProtoMember(4)] public bool? Opus { get; set; }
}
