/*
 * Mixes per-speaker voice streams into one stereo 16-bit stream that NAudio's WasapiOut pulls
 * through Read. Each stream is decoded as one 16-bit sample per frame and weighted by gain and pan
 * from the latest spatial frame. ApplySpatial replaces the voice-id map of gain and pan and pushes
 * the values onto sources registered by user id through AddOrUpdateSource. Read takes a snapshot
 * under _gate, then reads each provider under that source's own buffer gate, smooths, pans, sums
 * and soft-limits. Output is silent unless spatial data is fresh, the listener is active and the
 * user is not deafened. ApplyAudio sets the volume and rebuilds the WASAPI device when the
 * selected output changes.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RendavioVoiceEngine;

internal sealed class SpatialVoiceMixer : IWaveProvider, IDisposable
{
    /// <summary>
    /// Once the last spatial frame is older than this, IsSpatialFresh_NoLock fails and Read writes
    /// silence.
    /// </summary>
    private static readonly TimeSpan SpatialStaleAfter = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Keeps a source's last gain and pan when a frame omits its voice id, but only if it was
    /// authorized within this window and the caller allows the grace.
    /// </summary>
    private static readonly TimeSpan MissingSpeakerGrace = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// A frame with ListenerActive false, arriving within this window of the last active frame,
    /// still counts as active.
    /// </summary>
    private static readonly TimeSpan ListenerInactiveGrace = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Time constant of the exponential gain and pan smoothing in Read; a read covering 10 ms moves
    /// each value about 1 - e^(-10/60) ≈ 15% of the way to its target.
    /// </summary>
    private const float SpatialSmoothingMilliseconds = 60f;
    private const float AudibleEpsilon = 0.0001f;

    /// <summary>
    /// Guards the source and spatial maps, the output fields and the flags. It is never held while
    /// providers are read or devices are disposed.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<uint, SpeakerSource> _sources = new();
    /// <summary>
    /// Keyed by trimmed voice id, compared case-insensitively, and rebuilt from scratch by each
    /// ApplySpatial.
    /// </summary>
    private readonly Dictionary<string, SpatialParameters> _spatial = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read writes 4 bytes per frame, which matches two 16-bit channels.
    /// </summary>
    private readonly WaveFormat _format = new(EngineConstants.SampleRate, EngineConstants.BitsPerSample, 2);

    private WasapiOut? _output;
    private MMDevice? _outputDevice;
    private MMDeviceEnumerator? _enumerator;
    private DateTimeOffset _lastSpatialFrameUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastListenerActiveUtc = DateTimeOffset.MinValue;
    private bool _listenerActive;
    private float _masterVolume = 1f;
    private bool _deafened;
    private bool _disposed;
    private string _currentOutputId = string.Empty;
    private string _currentOutputName = string.Empty;
    /// <summary>
    /// Written by Read and read by MixedAudioRecent through Volatile without _gate; zero means
    /// nothing audible has been mixed yet.
    /// </summary>
    private long _lastMixedAudioTick;
    /// <summary>
    /// Switched to 1 with Interlocked, so the first-audio log line is written once.
    /// </summary>
    private int _loggedFirstMixedAudio;
    /// <summary>
    /// Int accumulators let many sources be summed past the short range before LimitMixedSample
    /// squeezes the result back; only Read touches them.
    /// </summary>
    private int[] _mixLeft = [];
    private int[] _mixRight = [];
    private MixSource[] _mixSources = [];

    /// <summary>
    /// Forces a restart so the device opens during construction; a failure in RestartOutput
    /// propagates out of the constructor.
    /// </summary>
    public SpatialVoiceMixer(EngineAudioOptions audio) => ApplyAudio(audio, deafened: false, forceRestart: true);

    public WaveFormat WaveFormat => _format;
    public bool OutputReady { get { lock (_gate) return !_disposed && _output is not null; } }
    public bool MixedAudioRecent { get { var value = Volatile.Read(ref _lastMixedAudioTick); return value > 0 && Environment.TickCount64 - value <= 2000; } }
    public bool PositionalReady { get { lock (_gate) return IsSpatialFresh_NoLock(); } }
    public int AudibleSpeakerCount
    {
        get
        {
            lock (_gate)
            {
                if (!IsSpatialFresh_NoLock()) return 0;
                // Counts target gains rather than smoothed ones, and reports zero whenever the
                // spatial data is stale.
                return _sources.Values.Count(source => source.Gain > AudibleEpsilon);
            }
        }
    }

    /// <summary>
    /// Read locks bufferGate around every Provider.Read call. An existing entry keeps its smoothing
    /// state and may use the missing-speaker grace, while a new one stays silent until its voice id
    /// is in the current spatial map.
    /// </summary>
    public void AddOrUpdateSource(uint userId, string voiceId, IWaveProvider provider, object bufferGate)
    {
        if (_disposed || string.IsNullOrWhiteSpace(voiceId)) return;
        lock (_gate)
        {
            var normalized = voiceId.Trim();
            if (_sources.TryGetValue(userId, out var existing))
            {
                existing.VoiceId = normalized;
                existing.Provider = provider;
                existing.BufferGate = bufferGate;
                ApplyCurrentSpatial_NoLock(existing, DateTimeOffset.UtcNow, allowMissingGrace: true);
                return;
            }
            var source = new SpeakerSource(normalized, provider, bufferGate);
            ApplyCurrentSpatial_NoLock(source, DateTimeOffset.UtcNow, allowMissingGrace: false);
            _sources[userId] = source;
        }
    }

    public void RemoveSource(uint userId) { lock (_gate) _sources.Remove(userId); }

    public void ApplySpatial(EngineSpatialFrame frame)
    {
        if (_disposed) return;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Clearing first means a voice absent from this frame has no parameters, so its source
            // is silenced or falls into the grace path.
            _spatial.Clear();
            foreach (var speaker in frame.Speakers)
            {
                if (string.IsNullOrWhiteSpace(speaker.VoiceId)) continue;
                // Duplicate voice ids in one frame overwrite each other, so the last one wins.
                _spatial[speaker.VoiceId.Trim()] = new SpatialParameters(
                    Math.Clamp(speaker.Gain, 0f, 1f),
                    Math.Clamp(speaker.Pan, -1f, 1f));
            }

            if (frame.ListenerActive)
                _lastListenerActiveUtc = now;
            // With the last active frame at time T, an inactive frame at T+200 ms stays active and
            // one at T+300 ms turns inactive.
            _listenerActive = frame.ListenerActive
                || (_lastListenerActiveUtc != DateTimeOffset.MinValue && now - _lastListenerActiveUtc <= ListenerInactiveGrace);

            // The grace is allowed only while the listener is active, so an inactive listener
            // silences missing speakers at once.
            foreach (var source in _sources.Values)
                ApplyCurrentSpatial_NoLock(source, now, _listenerActive);

            // Stamped even for a frame with no speakers, which keeps output fresh while every
            // source is muted.
            _lastSpatialFrameUtc = now;
        }
    }

    /// <summary>
    /// Mutes every source and resets both timestamps, so PositionalReady stays false until the next
    /// ApplySpatial.
    /// </summary>
    public void ClearSpatial()
    {
        lock (_gate)
        {
            _spatial.Clear();
            foreach (var source in _sources.Values)
                FailClosed_NoLock(source);
            _listenerActive = false;
            _lastSpatialFrameUtc = DateTimeOffset.MinValue;
            _lastListenerActiveUtc = DateTimeOffset.MinValue;
        }
    }

    public void ApplyAudio(EngineAudioOptions audio, bool deafened, bool forceRestart = false)
    {
        if (_disposed) return;
        var restart = forceRestart;
        lock (_gate)
        {
            // A value of 150 gives 1.5, 200 is capped at 1.5 and negative values give 0.
            _masterVolume = Math.Clamp(audio.OutputVolumePercent / 100f, 0f, 1.5f);
            _deafened = deafened;
            // A null id or name compares as empty. The id comparison is ordinal and the name
            // comparison ignores case.
            restart |= _output is null ||
                       !string.Equals(_currentOutputId, audio.OutputId ?? string.Empty, StringComparison.Ordinal) ||
                       !string.Equals(_currentOutputName, audio.OutputName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        // Runs outside the lock because RestartOutput takes _gate itself and does slow device work
        // between its two critical sections.
        if (restart) RestartOutput(audio);
    }

    private void ApplyCurrentSpatial_NoLock(SpeakerSource source, DateTimeOffset now, bool allowMissingGrace)
    {
        if (_spatial.TryGetValue(source.VoiceId, out var spatial))
        {
            // A gain at or below the epsilon is treated like revocation and resets smoothing, not
            // as a quiet target.
            if (spatial.Gain <= AudibleEpsilon)
            {
                FailClosed_NoLock(source);
                return;
            }

            source.LastAuthorizedUtc = now;
            // A source coming back from silence or a reset jumps straight to its target instead of
            // fading in. After FailClosed, a new gain of 0.8 starts at 0.8.
            if (!source.SmoothingInitialized || source.Gain <= AudibleEpsilon)
            {
                source.CurrentGain = spatial.Gain;
                source.CurrentPan = spatial.Pan;
                source.SmoothingInitialized = true;
            }
            source.Gain = spatial.Gain;
            source.Pan = spatial.Pan;
            return;
        }

        if (allowMissingGrace &&
            source.LastAuthorizedUtc != DateTimeOffset.MinValue &&
            now - source.LastAuthorizedUtc <= MissingSpeakerGrace)
        {
            return;
        }

        // No parameters and no grace leave the source fully silenced.
        FailClosed_NoLock(source);
    }

    /// <summary>
    /// Zeroing both the targets and the smoothed values makes Read skip the source at once, with no
    /// fade-out.
    /// </summary>
    private static void FailClosed_NoLock(SpeakerSource source)
    {
        source.Gain = 0f;
        source.Pan = 0f;
        source.CurrentGain = 0f;
        source.CurrentPan = 0f;
        source.SmoothingInitialized = false;
    }

    /// <summary>
    /// Detaches the old device objects under the lock and disposes them outside it. It then builds
    /// the new chain and publishes it only if Dispose has not run meanwhile.
    /// </summary>
    private void RestartOutput(EngineAudioOptions audio)
    {
        WasapiOut? oldOutput;
        MMDevice? oldDevice;
        MMDeviceEnumerator? oldEnumerator;
        lock (_gate)
        {
            oldOutput = _output;
            oldDevice = _outputDevice;
            oldEnumerator = _enumerator;
            _output = null;
            _outputDevice = null;
            _enumerator = null;
        }

        // A failing Stop is ignored so the disposals still run.
        try { oldOutput?.Stop(); } catch { }
        oldOutput?.Dispose();
        oldDevice?.Dispose();
        oldEnumerator?.Dispose();

        MMDeviceEnumerator? newEnumerator = null;
        MMDevice? newDevice = null;
        WasapiOut? newOutput = null;
        try
        {
            newEnumerator = new MMDeviceEnumerator();
            newDevice = AudioDeviceResolver.ResolveOutput(newEnumerator, audio.OutputId, audio.OutputName);
            // Shared mode with event-driven sync and 60 ms latency; Init(this) makes this mixer
            // the source WasapiOut pulls from.
            newOutput = new WasapiOut(newDevice, AudioClientShareMode.Shared, true, 60);
            newOutput.Init(this);
            newOutput.Play();
            EngineLog.Write($"Voice output ready: '{newDevice.FriendlyName}' | {_format.SampleRate} Hz / {_format.BitsPerSample}-bit / {_format.Channels}ch.");

            bool disposeNew;
            lock (_gate)
            {
                // Dispose may have run while the device was being built. The new objects are then
                // released, not stored.
                disposeNew = _disposed;
                if (!disposeNew)
                {
                    _enumerator = newEnumerator;
                    _outputDevice = newDevice;
                    _output = newOutput;
                    _currentOutputId = audio.OutputId ?? string.Empty;
                    _currentOutputName = audio.OutputName ?? string.Empty;
                }
            }
            if (disposeNew)
            {
                try { newOutput.Stop(); } catch { }
                newOutput.Dispose();
                newDevice.Dispose();
                newEnumerator.Dispose();
            }
        }
        catch
        {
            // The old output is already gone, so after a failure _output stays null, OutputReady
            // is false and the next ApplyAudio retries the restart.
            try { newOutput?.Stop(); } catch { }
            newOutput?.Dispose();
            newDevice?.Dispose();
            newEnumerator?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Always returns count, padding with zeros, so the WASAPI stream never sees end of data.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        Array.Clear(buffer, offset, count);
        if (_disposed || count < 4) return count;
        // For example, count 1920 gives 480 frames; any bytes left over past a whole frame stay
        // zero.
        var frameCount = count / 4;
        var elapsedMs = frameCount * 1000f / _format.SampleRate;
        var smoothing = 1f - MathF.Exp(-elapsedMs / SpatialSmoothingMilliseconds);
        int sourceCount;
        float masterVolume;
        bool hasAudibleSource;
        lock (_gate)
        {
            var normalVolume = IsSpatialFresh_NoLock() && _masterVolume > AudibleEpsilon;
            masterVolume = normalVolume ? _masterVolume : 0f;
            hasAudibleSource = false;
            sourceCount = 0;
            EnsureSourceCapacity_NoLock(_sources.Count);
            foreach (var state in _sources.Values)
            {
                float gain;
                float pan;
                // Muted sources still enter the snapshot with zero gain so their providers are
                // still read and drained.
                if (!normalVolume || state.Gain <= AudibleEpsilon)
                {
                    gain = 0f;
                    pan = 0f;
                }
                else
                {
                    if (!state.SmoothingInitialized)
                    {
                        state.CurrentGain = state.Gain;
                        state.CurrentPan = state.Pan;
                        state.SmoothingInitialized = true;
                    }
                    else
                    {
                        state.CurrentGain += (state.Gain - state.CurrentGain) * smoothing;
                        state.CurrentPan += (state.Pan - state.CurrentPan) * smoothing;
                    }
                    gain = state.CurrentGain;
                    pan = state.CurrentPan;
                    if (gain > AudibleEpsilon) hasAudibleSource = true;
                }
                // Gain and pan are copied here, so mixing outside the lock uses values that do not
                // change part-way through.
                _mixSources[sourceCount++] = new MixSource(state, state.Provider, state.BufferGate, gain, pan);
            }
        }
        if (sourceCount == 0) return count;
        EnsureMixCapacity(frameCount);
        // The accumulators are cleared only when something will be added; otherwise they are never
        // read.
        if (hasAudibleSource)
        {
            Array.Clear(_mixLeft, 0, frameCount);
            Array.Clear(_mixRight, 0, frameCount);
        }

        // Two bytes per source frame, because each source is decoded as a single 16-bit channel.
        var sourceBytes = frameCount * 2;
        for (var sourceIndex = 0; sourceIndex < sourceCount; sourceIndex++)
        {
            var source = _mixSources[sourceIndex];
            source.State.EnsureScratch(sourceBytes);
            int bytesRead;
            try
            {
                lock (source.BufferGate)
                    bytesRead = source.Provider.Read(source.State.Scratch, 0, sourceBytes);
            }
            catch
            {
                // A provider that throws is skipped for this buffer only.
                continue;
            }

            // Silent sources were read above purely to drain them and are not mixed.
            if (!hasAudibleSource || source.Gain <= AudibleEpsilon) continue;
            // A short read contributes only the frames it returned; the rest of the buffer gets
            // nothing from that source.
            var sourceFrames = Math.Min(frameCount, bytesRead / 2);
            var preOutputGain = Math.Clamp(source.Gain, 0f, 1f) * masterVolume;
            var pan = Math.Clamp(source.Pan, -1f, 1f);
            // Linear pan that only attenuates the far side. Pan 0.5 gives left 0.5 and right 1,
            // pan -0.25 gives left 1 and right 0.75, and the centre keeps both at 1.
            var leftPan = pan > 0f ? 1f - pan : 1f;
            var rightPan = pan < 0f ? 1f + pan : 1f;
            for (var frame = 0; frame < sourceFrames; frame++)
            {
                var sourceOffset = frame * 2;
                var sourceSample = (short)(source.State.Scratch[sourceOffset] |
                                           (source.State.Scratch[sourceOffset + 1] << 8));
                // Sample 10000 at gain 0.8, master 1.0 and pan 0.5 adds 4000 to the left and 8000
                // to the right.
                _mixLeft[frame] += (int)(sourceSample * preOutputGain * leftPan);
                _mixRight[frame] += (int)(sourceSample * preOutputGain * rightPan);
            }
        }
        if (!hasAudibleSource) return count;

        var mixed = false;
        for (var frame = 0; frame < frameCount; frame++)
        {
            var left = LimitMixedSample(_mixLeft[frame]);
            var right = LimitMixedSample(_mixRight[frame]);
            if (left != 0 || right != 0) mixed = true;
            var outputOffset = offset + frame * 4;
            // Interleaved little-endian output: left low and high byte, then right low and high
            // byte.
            buffer[outputOffset] = (byte)(left & 0xff);
            buffer[outputOffset + 1] = (byte)((left >> 8) & 0xff);
            buffer[outputOffset + 2] = (byte)(right & 0xff);
            buffer[outputOffset + 3] = (byte)((right >> 8) & 0xff);
        }
        // Only non-zero output counts as recent audio, so muted or silent mixing never sets the
        // tick.
        if (mixed)
        {
            Volatile.Write(ref _lastMixedAudioTick, Environment.TickCount64);
            if (Interlocked.Exchange(ref _loggedFirstMixedAudio, 1) == 0)
                EngineLog.Write("First authorized remote voice audio mixed to the selected output device.");
        }
        return count;
    }

    private void EnsureMixCapacity(int frameCount)
    {
        // Grows only; both arrays are always reallocated together, so checking one length covers
        // both.
        if (_mixLeft.Length >= frameCount) return;
        _mixLeft = new int[frameCount];
        _mixRight = new int[frameCount];
    }

    private void EnsureSourceCapacity_NoLock(int sourceCount)
    {
        if (_mixSources.Length >= sourceCount) return;
        // Doubles with a floor of 4, so needing 5 slots with 4 allocated gives 8.
        _mixSources = new MixSource[Math.Max(sourceCount, Math.Max(4, _mixSources.Length * 2))];
    }

    private bool IsSpatialFresh_NoLock()
        => !_deafened && _listenerActive && DateTimeOffset.UtcNow - _lastSpatialFrameUtc <= SpatialStaleAfter;

    /// <summary>
    /// Soft knee: magnitudes up to 0.85 of full scale pass unchanged, and those above approach the
    /// 0.98 ceiling along an exponential curve. An input of 0.95 comes out near 0.92, about 30139.
    /// </summary>
    private static short LimitMixedSample(int sample)
    {
        const float threshold = 0.85f;
        const float range = 0.13f;
        const float ceiling = 0.98f;
        var value = sample / 32768f;
        var magnitude = Math.Abs(value);
        if (magnitude > threshold)
        {
            var over = magnitude - threshold;
            value = MathF.CopySign(Math.Min(threshold + range * (1f - MathF.Exp(-over / range)), ceiling), value);
        }
        value = Math.Clamp(value, -ceiling, ceiling);
        return (short)Math.Round(value * 32767f);
    }

    /// <summary>
    /// _disposed is set before taking the lock, so a RestartOutput in flight sees it and releases
    /// its own new device.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        WasapiOut? output;
        MMDevice? device;
        MMDeviceEnumerator? enumerator;
        lock (_gate)
        {
            _sources.Clear();
            _spatial.Clear();
            output = _output;
            device = _outputDevice;
            enumerator = _enumerator;
            _output = null;
            _outputDevice = null;
            _enumerator = null;
        }
        try { output?.Stop(); } catch { }
        output?.Dispose();
        device?.Dispose();
        enumerator?.Dispose();
    }

    /// <summary>
    /// Mutable per-user state whose target and smoothed values are changed under _gate. Scratch is
    /// used by Read outside the lock.
    /// </summary>
    private sealed class SpeakerSource
    {
        public DateTimeOffset LastAuthorizedUtc { get; set; } = DateTimeOffset.MinValue;
        public byte[] Scratch { get; private set; } = [];

        public SpeakerSource(string voiceId, IWaveProvider provider, object bufferGate)
        {
            VoiceId = voiceId;
            Provider = provider;
            BufferGate = bufferGate;
        }

        public string VoiceId { get; set; }
        public IWaveProvider Provider { get; set; }
        public object BufferGate { get; set; }
        public float Gain { get; set; }
        public float Pan { get; set; }
        public float CurrentGain { get; set; }
        public float CurrentPan { get; set; }
        public bool SmoothingInitialized { get; set; }

        public void EnsureScratch(int bytes)
        {
            // Grows only, so the buffer is reused across reads of the same or smaller size.
            if (Scratch.Length < bytes) Scratch = new byte[bytes];
        }
    }

    private readonly record struct MixSource(
        SpeakerSource State,
        IWaveProvider Provider,
        object BufferGate,
        float Gain,
        float Pan);

    /// <summary>
    /// Values are stored already clamped, gain to 0 to 1 and pan to -1 to 1.
    /// </summary>
    private readonly record struct SpatialParameters(float Gain, float Pan);
}
