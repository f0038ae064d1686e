using System.Collections.Concurrent;
using MumbleSharp;
using MumbleSharp.Audio.Codecs;
using MumbleSharp.Model;
using MumbleSharp.Packets;
using NAudio.Wave;

namespace RendavioVoiceEngine;

// The engine's Mumble protocol: follows codec negotiation and server sync, joins the Rendavio channel
// named at construction, and feeds each remote user's decoded Opus audio into the SpatialVoiceMixer it
// owns (one source per session, the user's name as voice id).
internal sealed class RendavioMumbleProtocol : BasicMumbleProtocol, IDisposable
{
    private const long RecentMilliseconds = 2000;
    private static readonly WaveFormat VoiceFormat = new(EngineConstants.SampleRate, EngineConstants.BitsPerSample, EngineConstants.Channels);

    private readonly string _channelName;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<uint, BufferedWaveProvider> _voices = new();
    private SpatialVoiceMixer? _mixer;
    private uint? _joinRequestedChannel;
    private long _lastRemotePacketTick;
    private bool _disposed;

    public RendavioMumbleProtocol(string channelName, EngineAudioOptions audio)
    {
        _channelName = channelName;
        try
        {
            _mixer = new SpatialVoiceMixer(audio);
        }
        catch (Exception ex)
        {
            EngineLog.Write("Voice output could not be initialized: " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + " " + ex.Message);
        }
    }

    public event Action? StateChanged;

    public bool CodecVersionReceived { get; private set; }
    public bool CodecReady { get; private set; }
    public bool EncoderReady { get; private set; }
    public string CodecError { get; private set; } = string.Empty;
    public bool CodecNegotiationFailed => !string.IsNullOrEmpty(CodecError);
    public bool TargetChannelAvailable => FindTargetChannel() is not null;
    public bool TargetChannelJoined => LocalUser?.Channel is { } channel && IsTargetChannel(channel);
    public string CurrentChannel => LocalUser?.Channel?.Name ?? string.Empty;
    public bool ServerSuppressesTransmit => LocalUser is { } user && (user.Suppress || user.Muted);
    public bool OutputReady => _mixer?.OutputReady ?? false;
    public bool MixedAudioRecent => _mixer?.MixedAudioRecent ?? false;
    public bool PositionalReady => _mixer?.PositionalReady ?? false;

    public bool RemotePacketRecent
    {
        get
        {
            var tick = Volatile.Read(ref _lastRemotePacketTick);
            return tick > 0 && Environment.TickCount64 - tick <= RecentMilliseconds;
        }
    }

    public override void CodecVersion(CodecVersion codec)
    {
        CodecVersionReceived = true;
        CodecReady = codec.Opus == true;
        if (!CodecReady)
        {
            CodecError = "The voice server did not enable the Opus codec.";
        }
        EngineLog.Write($"Mumble codec version received: Opus={CodecReady}.");
        StateChanged?.Invoke();
    }

    public override void ServerSync(ServerSync sync)
    {
        base.ServerSync(sync);
        try
        {
            EncoderReady = LocalUser is not null && GetCodec(LocalUser.Id, SpeechCodecs.Opus) is not null;
        }
        catch (Exception ex)
        {
            CodecError = "The Opus voice encoder could not start: " + ex.Message;
        }
        EngineLog.Write($"Mumble server sync received; session {LocalUser?.Id}, channel '{CurrentChannel}'.");
        JoinTargetChannel();
        StateChanged?.Invoke();
    }

    public override void ChannelState(ChannelState state)
    {
        base.ChannelState(state);
        JoinTargetChannel();
        StateChanged?.Invoke();
    }

    public override void UserState(UserState state)
    {
        base.UserState(state);
        if (state.Session is uint session && state.Name is not null && _voices.TryGetValue(session, out var voice))
        {
            lock (_gate)
            {
                _mixer?.AddOrUpdateSource(session, state.Name, voice, voice);
            }
        }
        StateChanged?.Invoke();
    }

    public override void UserRemove(UserRemove remove)
    {
        base.UserRemove(remove);
        if (_voices.TryRemove(remove.Session ?? 0, out _))
        {
            lock (_gate)
            {
                _mixer?.RemoveSource(remove.Session ?? 0);
            }
        }
        StateChanged?.Invoke();
    }

    public override void Reject(Reject reject)
    {
        EngineLog.Write($"Mumble server rejected the connection: type {reject.Type}, {reject.Reason}");
    }

    public override void PermissionDenied(PermissionDenied denied)
    {
        EngineLog.Write($"Mumble server denied a request: type {denied.Type}, channel {denied.ChannelId}, {denied.Reason}");
    }

    public override void EncodedVoice(uint userId, byte[] data)
    {
        if (_disposed || userId == LocalUser?.Id || !Users.TryGetValue(userId, out var user) || string.IsNullOrWhiteSpace(user.Name))
        {
            return;
        }

        Volatile.Write(ref _lastRemotePacketTick, Environment.TickCount64);
        var pcm = GetCodec(userId, SpeechCodecs.Opus)!.Decode(data);
        if (!_voices.TryGetValue(userId, out var voice))
        {
            voice = new BufferedWaveProvider(VoiceFormat) { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true };
            _voices[userId] = voice;
            lock (_gate)
            {
                _mixer?.AddOrUpdateSource(userId, user.Name, voice, voice);
            }
        }

        lock (voice)
        {
            voice.AddSamples(pcm, 0, pcm.Length);
        }
    }

    public void ApplyAudio(EngineAudioOptions audio, bool deafened)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            if (_mixer is null)
            {
                _mixer = new SpatialVoiceMixer(audio);
                foreach (var (userId, voice) in _voices)
                {
                    if (Users.TryGetValue(userId, out var user))
                    {
                        _mixer.AddOrUpdateSource(userId, user.Name, voice, voice);
                    }
                }
            }

            _mixer.ApplyAudio(audio, deafened);
        }
    }

    public void ApplySpatial(EngineSpatialFrame frame) => _mixer?.ApplySpatial(frame);

    public void ClearSpatial() => _mixer?.ClearSpatial();

    private void JoinTargetChannel()
    {
        if (!ReceivedServerSync || TargetChannelJoined || FindTargetChannel() is not { } target || _joinRequestedChannel == target.Id)
        {
            return;
        }

        _joinRequestedChannel = target.Id;
        EngineLog.Write($"Joining Mumble channel '{target.Name}'.");
        target.Join();
    }

    private Channel? FindTargetChannel() => Channels.FirstOrDefault(IsTargetChannel);

    private bool IsTargetChannel(Channel channel) => string.Equals(channel.Name, _channelName, StringComparison.Ordinal);

    public void Dispose()
    {
        SpatialVoiceMixer? mixer;
        lock (_gate)
        {
            _disposed = true;
            mixer = _mixer;
            _mixer = null;
        }
        mixer?.Dispose();
        _voices.Clear();
    }
}
