// Stands in for MumbleSharp's protocol types: IMumbleProtocol receives what MumbleConnection reads;
// BasicMumbleProtocol keeps the server's channels and users, the local user and one codec per session.
using System.Collections.Concurrent;
using MumbleSharp.Audio.Codecs;
using MumbleSharp.Model;
using MumbleSharp.Packets;

namespace MumbleSharp;

/// <summary>
/// BasicMumbleProtocol creates a channel or user the first time one is mentioned, and keeps the old
/// value of any field that a ChannelState or UserState leaves out. ServerSync takes LocalUser only
/// from users already known, so LocalUser is null if the local user's UserState has not arrived
/// first. UserRemove drops the user together with its codec.
/// </summary>
public interface IMumbleProtocol
{
    void Initialise(MumbleConnection connection);
    void Reject(Reject reject);
    void ServerSync(ServerSync sync);
    void ChannelState(ChannelState state);
    void UserState(UserState state);
    void UserRemove(UserRemove remove);
    void CodecVersion(CodecVersion codec);
    void PermissionDenied(PermissionDenied denied);

    /// <summary>One Opus frame from the user with this session.</summary>
    void EncodedVoice(uint userId, byte[] data);
}

public class BasicMumbleProtocol : IMumbleProtocol
{
    private readonly ConcurrentDictionary<uint, Channel> _channels = new();
    private readonly ConcurrentDictionary<uint, User> _users = new();
    private readonly ConcurrentDictionary<uint, IVoiceCodec> _codecs = new();

    public MumbleConnection Connection { get; private set; } = null!;
    public User? LocalUser { get; private set; }
    public bool ReceivedServerSync { get; private set; }
    public IEnumerable<Channel> Channels => _channels.Values;
    public IReadOnlyDictionary<uint, User> Users => _users;

    public virtual void Initialise(MumbleConnection connection)
    {
        Connection = connection;
    }

    public virtual void Reject(Reject reject)
    {
    }

    public virtual void ServerSync(ServerSync sync)
    {
        LocalUser = _users.GetValueOrDefault(sync.Session ?? 0);
        ReceivedServerSync = true;
    }

    public virtual void ChannelState(ChannelState state)
    {
        var channel = _channels.GetOrAdd(state.ChannelId ?? 0, id => new Channel(this, id));
        channel.Name = state.Name ?? channel.Name;
    }

    public virtual void UserState(UserState state)
    {
        if (state.Session is not uint session)
        {
            return;
        }

        var user = _users.GetOrAdd(session, id => new User(this, id));
        user.Name = state.Name ?? user.Name;
        // The server leaves channel_id out for the root channel (id 0).
        if (state.ChannelId is not null || user.Channel is null)
        {
            user.Channel = _channels.GetOrAdd(state.ChannelId ?? 0, id => new Channel(this, id));
        }
        user.Muted = state.Mute ?? user.Muted;
        user.Suppress = state.Suppress ?? user.Suppress;
        user.SelfMuted = state.SelfMute ?? user.SelfMuted;
        user.SelfDeaf = state.SelfDeaf ?? user.SelfDeaf;
    }

    public virtual void UserRemove(UserRemove remove)
    {
        _users.TryRemove(remove.Session ?? 0, out _);
        _codecs.TryRemove(remove.Session ?? 0, out _);
    }

    public virtual void CodecVersion(CodecVersion codec)
    {
    }

    public virtual void PermissionDenied(PermissionDenied denied)
    {
    }

    public virtual void EncodedVoice(uint userId, byte[] data)
    {
    }

    /// <summary>The codec for one session: the local user's encodes, the others' decode. Only Opus is offered.</summary>
    public IVoiceCodec? GetCodec(uint user, SpeechCodecs codec)
    {
        return codec == SpeechCodecs.Opus ? _codecs.GetOrAdd(user, _ => new OpusCodec()) : null;
    }

    public virtual void Close()
    {
        Connection?.Close();
    }
}
