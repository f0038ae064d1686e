// Stands in for MumbleSharp's MumbleConnection: TLS over TCP to a Mumble server (the server's
// self-signed certificate is accepted), framed protobuf control messages (u16 type, u32 length,
// big-endian), Version/Authenticate announcing Opus, a Ping timer, and legacy voice packets tunnelled
// through TCP (UDPTunnel) in both directions. Received packets are queued by a reader thread and
// dispatched to the protocol by Process() on the caller's thread.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using MumbleSharp.Audio.Codecs;
using MumbleSharp.Packets;
using ProtoBuf;

namespace MumbleSharp;

public enum ConnectionStates
{
    Disconnected,
    Connecting,
    Connected
}

public sealed class MumbleConnection
{
    private const uint ClientVersion = (1 << 16) | (3 << 8);
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);

    private readonly string _host;
    private readonly int _port;
    private readonly IMumbleProtocol _protocol;
    private readonly bool _pingEnabled;
    private readonly ConcurrentQueue<(PacketType Type, byte[] Body)> _received = new();
    private TcpSocket? _tcp;
    private Timer? _pingTimer;
    private volatile bool _readerEnded;

    public MumbleConnection(string host, int port, IMumbleProtocol protocol, bool pingEnabled)
    {
        _host = host;
        _port = port;
        _protocol = protocol;
        _pingEnabled = pingEnabled;
    }

    public ConnectionStates State { get; private set; } = ConnectionStates.Disconnected;

    public void Connect(string username, string password, string[] tokens, string serverName)
    {
        State = ConnectionStates.Connecting;
        _protocol.Initialise(this);
        try
        {
            _tcp = new TcpSocket(_host, _port, serverName);
            SendControl(PacketType.Version, new Packets.Version { Number = ClientVersion, Release = "MumbleSharp", Os = Environment.OSVersion.Platform.ToString() });
            SendControl(PacketType.Authenticate, new Authenticate { Username = username, Password = password, Tokens = tokens, Opus = true });
        }
        catch
        {
            Close();
            throw;
        }

        State = ConnectionStates.Connected;
        new Thread(ReadLoop) { IsBackground = true, Name = "MumbleReader" }.Start(_tcp);
        if (_pingEnabled)
        {
            _pingTimer = new Timer(_ => SendPing(), null, PingInterval, PingInterval);
        }
    }

    /// <summary>Dispatches one received packet to the protocol; false when none was waiting.</summary>
    public bool Process()
    {
        if (_received.TryDequeue(out var packet))
        {
            Dispatch(packet.Type, packet.Body);
            return true;
        }

        if (_readerEnded && State != ConnectionStates.Disconnected)
        {
            Close();
        }

        return false;
    }

    /// <summary>Sends one legacy voice packet (header, sequence, payload) through the TCP tunnel.</summary>
    public void SendVoice(ArraySegment<byte> packet)
    {
        Send(PacketType.UDPTunnel, packet.AsSpan());
    }

    public void Close()
    {
        State = ConnectionStates.Disconnected;
        _pingTimer?.Dispose();
        _tcp?.Close();
    }

    internal void SendControl<T>(PacketType type, T message)
    {
        using var body = new MemoryStream();
        Serializer.Serialize(body, message);
        Send(type, body.ToArray());
    }

    private void Send(PacketType type, ReadOnlySpan<byte> body)
    {
        var tcp = _tcp ?? throw new InvalidOperationException("The Mumble connection is not open.");
        tcp.Write((ushort)type, body);
    }

    private void SendPing()
    {
        try
        {
            SendControl(PacketType.Ping, new Ping { Timestamp = (ulong)Environment.TickCount64 });
        }
        catch
        {
            // A broken connection is noticed by the reader.
        }
    }

    private void ReadLoop(object? state)
    {
        var tcp = (TcpSocket)state!;
        try
        {
            while (true)
            {
                _received.Enqueue(tcp.Read());
            }
        }
        catch
        {
            // Closed by either side.
        }
        finally
        {
            _readerEnded = true;
        }
    }

    /// <summary>
    /// Only these types reach the protocol, and any other, such as TextMessage or CryptSetup, is
    /// dropped here unread, whereas MumbleSharp also hands those messages to IMumbleProtocol.
    /// </summary>
    private void Dispatch(PacketType type, byte[] body)
    {
        switch (type)
        {
            case PacketType.UDPTunnel: ReceiveVoice(body); break;
            case PacketType.Reject: _protocol.Reject(Read<Reject>(body)); break;
            case PacketType.ServerSync: _protocol.ServerSync(Read<ServerSync>(body)); break;
            case PacketType.ChannelState: _protocol.ChannelState(Read<ChannelState>(body)); break;
            case PacketType.UserRemove: _protocol.UserRemove(Read<UserRemove>(body)); break;
            case PacketType.UserState: _protocol.UserState(Read<UserState>(body)); break;
            case PacketType.PermissionDenied: _protocol.PermissionDenied(Read<PermissionDenied>(body)); break;
            case PacketType.CodecVersion: _protocol.CodecVersion(Read<CodecVersion>(body)); break;
        }
    }

    private static T Read<T>(byte[] body) => Serializer.Deserialize<T>(new MemoryStream(body));

    // From the server: header (codec << 5 | target), sender session, sequence, then for Opus a
    // length whose bit 0x2000 marks the last frame of a transmission, and the Opus frame.
    private void ReceiveVoice(byte[] packet)
    {
        if (packet.Length == 0 || packet[0] >> 5 != (int)SpeechCodecs.Opus)
        {
            return;
        }

        var offset = 1;
        var session = (uint)ReadVarInt(packet, ref offset);
        ReadVarInt(packet, ref offset);
        var length = (int)(ReadVarInt(packet, ref offset) & 0x1FFF);
        if (length == 0 || offset + length > packet.Length)
        {
            return;
        }

        _protocol.EncodedVoice(session, packet[offset..(offset + length)]);
    }

    // Mumble's variable-length integer: the leading bits of the first byte give the length.
    private static long ReadVarInt(byte[] data, ref int offset)
    {
        long first = data[offset++];
        if ((first & 0x80) == 0)
        {
            return first;
        }

        var (extra, value) = (first & 0xC0) == 0x80 ? (1, first & 0x3F)
            : (first & 0xE0) == 0xC0 ? (2, first & 0x1F)
            : (first & 0xF0) == 0xE0 ? (3, first & 0x0F)
            : (first & 0xFC) == 0xF0 ? (4, 0L)
            : (first & 0xFC) == 0xF4 ? (8, 0L)
            : throw new InvalidDataException("Negative voice packet integers are not expected.");
        for (var index = 0; index < extra; index++)
        {
            value = (value << 8) | data[offset++];
        }

        return value;
    }

    /// <summary>The TLS stream to the server; _client is the TcpClient under it.</summary>
    private sealed class TcpSocket
    {
        private readonly TcpClient _client;
        private readonly SslStream _ssl;
        private readonly object _writeGate = new();

        public TcpSocket(string host, int port, string serverName)
        {
            _client = new TcpClient();
            try
            {
                _client.Connect(host, port);
                _ssl = new SslStream(_client.GetStream(), false, (_, _, _, _) => true);
                _ssl.AuthenticateAsClient(serverName);
            }
            catch
            {
                _client.Dispose();
                throw;
            }
        }

        public void Write(ushort type, ReadOnlySpan<byte> body)
        {
            var frame = new byte[6 + body.Length];
            BinaryPrimitives.WriteUInt16BigEndian(frame, type);
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(2), (uint)body.Length);
            body.CopyTo(frame.AsSpan(6));
            lock (_writeGate)
            {
                _ssl.Write(frame);
                _ssl.Flush();
            }
        }

        public (PacketType Type, byte[] Body) Read()
        {
            var header = new byte[6];
            _ssl.ReadExactly(header);
            var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2))];
            _ssl.ReadExactly(body);
            return ((PacketType)BinaryPrimitives.ReadUInt16BigEndian(header), body);
        }

        public void Close()
        {
            _ssl.Dispose();
            _client.Dispose();
        }
    }
}
