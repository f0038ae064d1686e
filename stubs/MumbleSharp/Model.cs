// Stands in for MumbleSharp's model: the users and channels a protocol learns from the server.
using MumbleSharp.Packets;

namespace MumbleSharp.Model;

public sealed class User
{
    private readonly BasicMumbleProtocol _owner;

    internal User(BasicMumbleProtocol owner, uint id)
    {
        _owner = owner;
        Id = id;
    }

    /// <summary>The user's session on the server.</summary>
    public uint Id { get; }
    public string Name { get; internal set; } = string.Empty;
    public Channel? Channel { get; internal set; }
    public bool Muted { get; internal set; }
    public bool Suppress { get; internal set; }
    public bool SelfMuted { get; set; }
    public bool SelfDeaf { get; set; }

    /// <summary>Sends SelfMuted and SelfDeaf to the server.</summary>
    public void SendMuteDeaf()
    {
        _owner.Connection.SendControl(PacketType.UserState, new UserState { Session = Id, SelfMute = SelfMuted, SelfDeaf = SelfDeaf });
    }
}

public sealed class Channel
{
    private readonly BasicMumbleProtocol _owner;

    internal Channel(BasicMumbleProtocol owner, uint id)
    {
        _owner = owner;
        Id = id;
    }

    public uint Id { get; }
    public string Name { get; internal set; } = string.Empty;

    /// <summary>Moves the local user into this channel.</summary>
    public void Join()
    {
        var local = _owner.LocalUser ?? throw new InvalidOperationException("The server has not synchronized the local user yet.");
        _owner.Connection.SendControl(PacketType.UserState, new UserState { Session = local.Id, ChannelId = Id });
    }
}
