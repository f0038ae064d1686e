/*
 * Runs one voice-server session at a time, from connection through teardown. ConnectAsync checks
 * the settings, tears down any earlier session and starts a background worker. The worker builds
 * the protocol and connection, pumps packets, enforces the sync, encoder and channel-join
 * deadlines, and publishes state. Every mutable field is guarded by _gate, and the public controls
 * act only once IsReady_NoLock reports a ready session. Microphone capture is optional: it is
 * opened outside the lock and installed only if the session, suspension flag and input selection
 * are unchanged, so voice can continue listen-only. Teardown in DisconnectCore and the worker's
 * finally clears fields only while they still point at that worker's own objects.
 */
using System;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using MumbleSharp;

namespace RendavioVoiceEngine;

/// <summary>
/// Holds at most one live connection; state strings and flags are read back by callers through
/// GetStatus.
/// </summary>
internal sealed class VoiceEngineCore : IDisposable
{
    /// <summary>
    /// Guards every field below; methods ending in _NoLock expect the caller to already hold it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Token and task of the current worker; DisconnectCore takes both and sets them to null, so a
    /// null task after teardown means no newer connect started.
    /// </summary>
    private CancellationTokenSource? _connectionCts;
    private Task? _connectionTask;
    /// <summary>
    /// Published by the worker only if it was not cancelled first, and cleared by its finally only
    /// while still pointing at its own instances.
    /// </summary>
    private MumbleConnection? _connection;
    private RendavioMumbleProtocol? _protocol;
    /// <summary>
    /// Null means listen-only: input is suspended, no microphone exists, capture failed, or it has
    /// not been opened yet.
    /// </summary>
    private VoiceCapture? _capture;
    /// <summary>
    /// Trimmed copy of the connect settings; ApplyAudio replaces its Audio part, and
    /// AudioInputMatches_NoLock compares candidates against it.
    /// </summary>
    private EngineConnectOptions? _options;
    /// <summary>
    /// Either a value from CalculateState_NoLock or one set directly ("idle", "disconnected",
    /// "failed", "codec_error", "audio_error"); the controls require "ready".
    /// </summary>
    private string _state = "idle";
    private string _lastError = string.Empty;
    /// <summary>
    /// Shown as TransmitError when there is no capture or the capture reports no transmit error of
    /// its own.
    /// </summary>
    private string _lastInputError = string.Empty;
    private bool _talking;
    private bool _muted;
    private bool _deafened;
    /// <summary>
    /// Set while a local microphone test runs; it blocks talking and any capture installation.
    /// </summary>
    private bool _inputSuspended;
    /// <summary>
    /// Once set, ConnectAsync refuses and capture candidates are rejected.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Returns a completed task right away; success only means the worker started, and the outcome
    /// must be read from GetStatus.
    /// </summary>
    public Task<(bool Success, string Message)> ConnectAsync(EngineConnectOptions options)
    {
        if (_disposed)
        {
            return Task.FromResult((false, "Voice engine is shutting down."));
        }

        // Port must be 1 to 65535, so 0 or 70000 is rejected; a host, user or channel that is only
        // whitespace also fails.
        if (string.IsNullOrWhiteSpace(options.Host) ||
            options.Port <= 0 || options.Port > 65535 ||
            string.IsNullOrWhiteSpace(options.Username) ||
            string.IsNullOrWhiteSpace(options.Channel))
        {
            return Task.FromResult((false, "Voice connection settings are incomplete."));
        }

        // Runs before taking _gate because DisconnectCore waits up to 2 s for the old worker,
        // whose finally needs the same lock.
        DisconnectCore();

        lock (_gate)
        {
            // Host, channel and user are stored trimmed; the password and audio settings are kept
            // as given.
            _options = options with
            {
                Host = options.Host.Trim(),
                Channel = options.Channel.Trim(),
                Username = options.Username.Trim()
            };
            _state = "connecting";
            _lastError = string.Empty;
            _lastInputError = string.Empty;
            // Each new session starts not talking, unmuted, undeafened and with input live.
            _talking = false;
            _muted = false;
            _deafened = false;
            _inputSuspended = false;
            _connectionCts = new CancellationTokenSource();
            // Locals capture this session's options and token, so the lambda is unaffected by a
            // later connect that replaces the fields.
            var connectOptions = _options;
            var cancellationToken = _connectionCts.Token;
            _connectionTask = Task.Run(() => ConnectionWorker(connectOptions, cancellationToken));
        }

        return Task.FromResult((true, "Voice connection started."));
    }

    /// <summary>
    /// Checks run in order, and the first failing one picks the message and forces _talking false;
    /// a stop request passes every talking-only check and needs only readiness.
    /// </summary>
    public (bool Success, string Message) SetTalking(bool talking)
    {
        lock (_gate)
        {
            if (!IsReady_NoLock())
            {
                _talking = false;
                return (false, "Voice audio is not ready yet.");
            }

            // The suspended case is reported separately so the user learns the pause comes from
            // the microphone test, not from a missing device.
            if (talking && (_inputSuspended || _capture is null || !_capture.CaptureHealthy))
            {
                _talking = false;
                return (
                    false,
                    _inputSuspended
                        ? "Live microphone capture is paused while the local microphone test is running."
                        : "No healthy microphone capture is available. Voice remains connected for listening."
                );
            }

            if (talking && (_muted || _deafened))
            {
                _talking = false;
                return (false, "Voice is muted.");
            }

            // The comparison with true treats a missing protocol as not suppressing.
            if (talking && _protocol?.ServerSuppressesTransmit == true)
            {
                _talking = false;
                WriteLog("PTT blocked because the Mumble server is suppressing local transmit.");
                return (false, "The voice server is currently blocking microphone transmit.");
            }

            // The comparison with true treats a missing protocol as an encoder that is not ready.
            if (talking && _protocol?.EncoderReady != true)
            {
                _talking = false;
                return (false, "The Opus voice encoder is not ready.");
            }

            _talking = talking;
            // The capture is told the new state while still under the lock, so it cannot drift
            // from _talking.
            _capture?.SetTalking(talking);
            WriteLog(talking ? "Microphone transmit started." : "Microphone transmit stopped.");
            return (true, talking ? "Talking." : "Microphone transmit stopped.");
        }
    }

    /// <summary>
    /// Suspending detaches the capture under the lock and disposes it outside. Resuming opens a new
    /// capture outside the lock and installs it only if nothing changed in between.
    /// </summary>
    public (bool Success, string Message) SetInputSuspended(bool suspended)
    {
        VoiceCapture? oldCapture = null;
        RendavioMumbleProtocol? protocol;
        EngineAudioOptions? audio;
        bool muted;

        lock (_gate)
        {
            if (!IsReady_NoLock())
            {
                return (false, "Voice is not ready yet.");
            }

            // Asking for the current state is a no-op that reports success and leaves the capture
            // untouched.
            if (_inputSuspended == suspended)
            {
                return (
                    true,
                    suspended
                        ? "Live microphone capture is already paused."
                        : _capture is null
                            ? "No microphone is available; voice remains listen-only."
                            : "Live microphone capture is already active."
                );
            }

            _inputSuspended = suspended;
            // These snapshots are used after the lock is released.
            protocol = _protocol;
            audio = _options?.Audio;
            muted = _muted;

            if (suspended)
            {
                _talking = false;
                oldCapture = _capture;
                _capture = null;
                _lastInputError = string.Empty;
                if (protocol is not null)
                {
                    _state = CalculateState_NoLock(protocol, null);
                }
            }
        }

        if (suspended)
        {
            // Failures while releasing the device are swallowed, so a suspend always reports
            // success.
            try { oldCapture?.SetTalking(false); } catch { }
            try { oldCapture?.Dispose(); } catch { }
            return (true, "Live microphone capture paused for the local microphone test.");
        }

        // With no session, no audio settings or input marked unavailable, resuming still succeeds
        // but leaves voice listen-only.
        if (protocol is null || audio is null || InputExplicitlyUnavailable(audio))
        {
            lock (_gate)
            {
                _lastInputError = "No microphone is currently available.";
                if (protocol is not null) _state = CalculateState_NoLock(protocol, _capture);
            }
            return (true, "No microphone is available; voice remains listen-only.");
        }

        VoiceCapture? resumedCapture = null;
        try
        {
            // Opening the device happens outside _gate, so status reads and other controls are not
            // blocked meanwhile.
            resumedCapture = new VoiceCapture(protocol, audio);
            resumedCapture.SetMuted(muted);
            bool accepted = false;
            lock (_gate)
            {
                // Another call may have disconnected, suspended again, installed a capture or
                // changed the input while this one opened; any of these, or an unhealthy capture,
                // rejects the candidate.
                if (!_disposed &&
                    !_inputSuspended &&
                    ReferenceEquals(_protocol, protocol) &&
                    _capture is null &&
                    AudioInputMatches_NoLock(audio) &&
                    resumedCapture.CaptureHealthy)
                {
                    _capture = resumedCapture;
                    _lastInputError = string.Empty;
                    _state = CalculateState_NoLock(protocol, _capture);
                    accepted = true;
                }
            }

            if (accepted)
            {
                // Clearing the local hands ownership to _capture, so the finally block does not
                // dispose it.
                resumedCapture = null;
                return (true, "Live microphone capture resumed.");
            }

            return (false, "The microphone changed while it was resuming. Try again.");
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                // The error is recorded only if the session that started the resume is still
                // current.
                if (ReferenceEquals(_protocol, protocol))
                {
                    _lastInputError = "The microphone could not resume after the local test.";
                    _state = CalculateState_NoLock(protocol, _capture);
                }
            }
            WriteLog("Microphone resume failed: " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + " " + ex.Message);
            return (false, _lastInputError);
        }
        finally
        {
            // Any candidate that was rejected or failed mid-setup is stopped and disposed here.
            if (resumedCapture is not null)
            {
                try { resumedCapture.SetTalking(false); } catch { }
                try { resumedCapture.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Pushes the mute flag to the capture and to the server through LocalUser; unmuting is refused
    /// while deafened.
    /// </summary>
    public (bool Success, string Message) SetMuted(bool muted)
    {
        lock (_gate)
        {
            if (!IsReady_NoLock() || _protocol?.LocalUser is null)
            {
                return (false, "Voice is not ready yet.");
            }

            if (!muted && _deafened)
            {
                return (false, "Undeafen before unmuting.");
            }

            // Deafened always implies muted; for example, a mute request while deafened keeps
            // _muted true.
            _muted = muted || _deafened;
            if (_muted)
            {
                _talking = false;
                // Transmit stops before the capture is muted.
                _capture?.SetTalking(false);
            }
            _capture?.SetMuted(_muted);
            // Both flags are sent together, so the server receives a consistent mute and deafen
            // pair.
            _protocol.LocalUser.SelfMuted = _muted;
            _protocol.LocalUser.SelfDeaf = _deafened;
            _protocol.LocalUser.SendMuteDeaf();
            return (true, _muted ? "Microphone muted." : "Microphone unmuted.");
        }
    }

    /// <summary>
    /// Deafening forces mute and stops transmit. Undeafening also clears mute, so mute, then
    /// deafen, then undeafen ends unmuted.
    /// </summary>
    public (bool Success, string Message) SetDeafened(bool deafened)
    {
        lock (_gate)
        {
            if (!IsReady_NoLock() || _protocol?.LocalUser is null)
            {
                return (false, "Voice is not ready yet.");
            }

            _deafened = deafened;
            _muted = deafened || _muted;
            if (deafened)
            {
                _talking = false;
                _capture?.SetTalking(false);
            }
            else
            {
                _muted = false;
            }
            _capture?.SetMuted(_muted);
            _protocol.LocalUser.SelfMuted = _muted;
            _protocol.LocalUser.SelfDeaf = _deafened;
            _protocol.LocalUser.SendMuteDeaf();
            // Playback is reapplied with the deafen flag, using default audio options when no
            // settings exist.
            _protocol.ApplyAudio(_options?.Audio ?? new EngineAudioOptions(), _deafened);
            return (true, deafened ? "Voice deafened." : "Voice undeafened.");
        }
    }

    /// <summary>
    /// Under the lock it stores the new audio, detaches the capture if the input changed or was
    /// marked unavailable, and decides whether to build one. Outside the lock it disposes the old
    /// capture, switches playback, then creates or updates the capture.
    /// </summary>
    public (bool Success, string Message) ApplyAudio(EngineAudioOptions audio)
    {
        RendavioMumbleProtocol? protocol;
        VoiceCapture? oldCapture = null;
        VoiceCapture? existingCapture = null;
        bool muted;
        bool deafened;
        bool talking;
        bool retryCapture;
        bool inputUnavailable;

        lock (_gate)
        {
            var oldAudio = _options?.Audio;
            // The id is compared case-sensitively and the name case-insensitively, so "Mic A" and
            // "mic a" with the same id count as no change; with no earlier settings it is false.
            var inputChanged = oldAudio is not null &&
                (!string.Equals(oldAudio.InputId, audio.InputId, StringComparison.Ordinal) ||
                !string.Equals(oldAudio.InputName, audio.InputName, StringComparison.OrdinalIgnoreCase));

            // With no session settings the new audio is not stored.
            if (_options is not null)
            {
                _options = _options with { Audio = audio };
            }

            protocol = _protocol;
            muted = _muted;
            deafened = _deafened;
            talking = _talking;
            inputUnavailable = InputExplicitlyUnavailable(audio);
            if (_capture is not null && (inputChanged || inputUnavailable))
            {
                oldCapture = _capture;
                _capture = null;
                _talking = false;
                talking = false;
            }

            // A rebuild is tried whenever a session exists with no capture (just detached or never
            // opened), input is not suspended and no microphone is marked unavailable.
            retryCapture = protocol is not null && _capture is null && !_inputSuspended && !inputUnavailable;
            // When no rebuild is needed, the current capture is kept so it can be updated in
            // place.
            existingCapture = retryCapture ? null : _capture;
        }

        try
        {
            oldCapture?.SetTalking(false);
        }
        catch { }
        try
        {
            oldCapture?.Dispose();
        }
        catch { }

        // Playback is switched first; if that fails the state becomes audio_error and input is
        // left as it is.
        try
        {
            protocol?.ApplyAudio(audio, deafened);
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                if (ReferenceEquals(_protocol, protocol))
                {
                    _state = "audio_error";
                    _lastError = "The selected playback device could not be initialized.";
                }
            }
            WriteLog("Audio output switch failed: " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + " " + ex.Message);
            return (false, "The selected playback device could not be initialized.");
        }

        // Any capture was already detached above, so only listen-only status remains to record.
        if (inputUnavailable)
        {
            lock (_gate)
            {
                _lastInputError = "No microphone is currently available.";
                if (ReferenceEquals(_protocol, protocol) && protocol is not null)
                {
                    _state = CalculateState_NoLock(protocol, _capture);
                }
            }
            WriteLog("No microphone endpoint is available; voice remains connected in listen-only mode.");
            return (true, "Playback settings applied. No microphone is available, so voice is in listen-only mode.");
        }

        if (retryCapture && protocol is not null)
        {
            VoiceCapture? newCapture = null;
            try
            {
                newCapture = new VoiceCapture(protocol, audio);
                newCapture.SetMuted(muted);
                // The talking snapshot was set false if a capture was detached, and transmit also
                // stays off if the snapshot says muted or deafened.
                newCapture.SetTalking(talking && !muted && !deafened);
                bool accepted = false;
                lock (_gate)
                {
                    // The session, suspension and existing capture are checked again because the
                    // device opened outside the lock.
                    if (!_disposed &&
                        !_inputSuspended &&
                        ReferenceEquals(_protocol, protocol) &&
                        _capture is null &&
                        newCapture.CaptureHealthy)
                    {
                        _capture = newCapture;
                        _lastInputError = string.Empty;
                        _state = CalculateState_NoLock(protocol, _capture);
                        accepted = true;
                    }
                }

                // A rejected candidate is released, and the method still reports that the settings
                // were applied.
                if (!accepted)
                {
                    newCapture.SetTalking(false);
                    newCapture.Dispose();
                }
            }
            catch (Exception captureEx)
            {
                // A capture that fails to open leaves the session listen-only, and the playback
                // change still counts as success.
                try { newCapture?.Dispose(); } catch { }
                lock (_gate)
                {
                    if (ReferenceEquals(_protocol, protocol))
                    {
                        _capture = null;
                        _talking = false;
                        _lastInputError = "No microphone is currently available.";
                        _state = CalculateState_NoLock(protocol, _capture);
                    }
                }
                WriteLog("Audio input unavailable; continuing in listen-only mode: " +
                    captureEx.GetType().Name + " 0x" + captureEx.HResult.ToString("X8") + " " + captureEx.Message);
                return (true, "Playback settings applied. No microphone is available, so voice is in listen-only mode.");
            }
        }
        else
        {
            // The existing capture gets the new settings in place, and the state is then
            // recomputed for this session.
            existingCapture?.ApplyAudio(audio);
            lock (_gate)
            {
                if (ReferenceEquals(_protocol, protocol) && protocol is not null)
                {
                    _state = CalculateState_NoLock(protocol, _capture);
                }
            }
        }

        return (true, "Audio settings applied.");
    }

    /// <summary>
    /// Requires a ready session; the message only reflects whether the frame carries an active
    /// listener.
    /// </summary>
    public (bool Success, string Message) ApplySpatial(EngineSpatialFrame frame)
    {
        lock (_gate)
        {
            if (_protocol is null || !IsReady_NoLock())
            {
                return (false, "Voice is not ready yet.");
            }

            _protocol.ApplySpatial(frame);
            return (true, frame.ListenerActive
                ? "Spatial voice updated."
                : "Waiting for in-game position.");
        }
    }

    /// <summary>
    /// No readiness check is made; without a protocol this does nothing.
    /// </summary>
    public void ClearSpatial()
    {
        lock (_gate)
        {
            _protocol?.ClearSpatial();
        }
    }

    /// <summary>
    /// All values are read under one lock, so the snapshot is internally consistent.
    /// </summary>
    public EngineStatus GetStatus()
    {
        lock (_gate)
        {
            var protocol = _protocol;
            var capture = _capture;
            var serverReady = protocol?.ReceivedServerSync ?? false;
            var joined = protocol?.TargetChannelJoined ?? false;
            var decoderReady = protocol?.CodecReady ?? false;
            var encoderReady = protocol?.EncoderReady ?? false;
            var outputReady = protocol?.OutputReady ?? false;
            // Input counts as ready only when not suspended and the capture reports itself
            // healthy.
            var inputHealthy = !_inputSuspended && (capture?.CaptureHealthy ?? false);
            // AudioReady needs playback, decoder and encoder all ready.
            return new EngineStatus
            {
                State = _state,
                ServerSynchronized = serverReady,
                ChannelJoined = joined,
                Channel = protocol?.CurrentChannel ?? string.Empty,
                Talking = _talking,
                Muted = _muted,
                Deafened = _deafened,
                AudioReady = outputReady && decoderReady && encoderReady,
                InputReady = inputHealthy,
                InputSuspended = _inputSuspended,
                CaptureHealthy = capture?.CaptureHealthy ?? false,
                DroppedTransmitFrames = capture?.DroppedTransmitFrames ?? 0,
                QueuedTransmitFrames = capture?.QueuedTransmitFrames ?? 0,
                CodecReady = decoderReady,
                EncoderReady = encoderReady,
                OutputReady = outputReady,
                ServerSuppressed = protocol?.ServerSuppressesTransmit ?? false,
                MicFrameRecent = capture?.MicFrameRecent ?? false,
                MicSignalRecent = capture?.MicSignalRecent ?? false,
                TransmitRecent = capture?.TransmitQueuedRecent ?? false,
                ReceiveRecent = protocol?.RemotePacketRecent ?? false,
                MixedRecent = protocol?.MixedAudioRecent ?? false,
                PositionalReady = protocol?.PositionalReady ?? false,
                TransmitError = capture?.LastTransmitError ?? _lastInputError,
                LastError = _lastError
            };
        }
    }

    public void Disconnect()
    {
        DisconnectCore();
    }

    /// <summary>
    /// Runs on a pool thread for one session: connect, pump packets until cancelled or
    /// disconnected, turn failures into state, then release everything in finally.
    /// </summary>
    private void ConnectionWorker(
        EngineConnectOptions options,
        CancellationToken cancellationToken)
    {
        MumbleConnection? connection = null;
        RendavioMumbleProtocol? protocol = null;
        var loggedListenOnly = false;
        try
        {
            // The handler keeps _state current as the protocol raises state events.
            protocol = new RendavioMumbleProtocol(options.Channel, options.Audio);
            protocol.StateChanged += Protocol_StateChanged;
            connection = new MumbleConnection(
                options.Host,
                options.Port,
                protocol,
                pingEnabled: true);

            // If DisconnectCore already cancelled, the return still runs finally, which closes and
            // disposes these objects without publishing them.
            lock (_gate)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                _protocol = protocol;
                _connection = connection;
            }

            WriteLog($"Connecting to Mumble voice server {options.Host}:{options.Port}; target channel '{options.Channel}'.");
            connection.Connect(
                options.Username,
                options.Password,
                Array.Empty<string>(),
                options.Host);
            // Runs after Connect so the underlying TCP client already exists.
            ConfigureLowLatencyVoiceTunnel(connection);

            // The limits are 10 s from start for server sync, 3 s after sync for the encoder, and
            // 5 s after sync for the channel join.
            var serverSyncDeadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(10);
            DateTimeOffset? encoderStartupDeadline = null;
            DateTimeOffset? joinDeadline = null;
            var encoderWasReady = false;
            while (!cancellationToken.IsCancellationRequested &&
                   connection.State != ConnectionStates.Disconnected)
            {
                // The return value only chooses between yielding and sleeping at the end of the
                // pass.
                var receivedPacket = connection.Process();

                if (protocol.CodecNegotiationFailed)
                {
                    throw new VoiceCodecException(protocol.CodecError);
                }

                if (protocol.ReceivedServerSync)
                {
                    // The encoder timer starts once, on the first pass that sees sync.
                    encoderStartupDeadline ??= DateTimeOffset.UtcNow + TimeSpan.FromSeconds(3);
                    if (protocol.EncoderReady)
                    {
                        // Separates an encoder that never started from one that stopped: sync at 0
                        // s with no encoder by 3 s is a startup error, while ready at 1 s and gone
                        // at 20 s is an unexpected stop.
                        encoderWasReady = true;
                    }
                    else if (encoderWasReady)
                    {
                        throw new VoiceCodecException(
                            "The Opus encoder stopped unexpectedly while the voice connection was active.");
                    }
                    else if (DateTimeOffset.UtcNow >= encoderStartupDeadline.Value)
                    {
                        throw new VoiceCodecException(
                            "The Opus encoder did not start after voice server synchronization.");
                    }
                }

                // Opening a capture is tried at most once per session, via loggedListenOnly, once
                // sync and encoder are ready with input live and no capture present.
                var initializeCapture = false;
                lock (_gate)
                {
                    _state = CalculateState_NoLock(protocol, _capture);
                    if (protocol.ReceivedServerSync &&
                        protocol.EncoderReady &&
                        !_inputSuspended &&
                        _capture is null &&
                        !loggedListenOnly)
                    {
                        loggedListenOnly = true;
                        // Input marked unavailable skips the attempt and records listen-only.
                        if (InputExplicitlyUnavailable(options.Audio))
                        {
                            _talking = false;
                            _lastInputError = "No microphone is currently available.";
                            WriteLog("No microphone endpoint is available; connected in listen-only mode.");
                        }
                        else
                        {
                            initializeCapture = true;
                        }
                    }
                }

                if (initializeCapture)
                {
                    // Runs on its own task so opening the device does not stall packet pumping;
                    // that method handles its own errors.
                    _ = Task.Run(() => InitializeOptionalCapture(protocol, options.Audio, cancellationToken));
                }

                // After 10 s without sync, a missing codec version is reported as a codec failure
                // and anything else as a timeout.
                if (!protocol.ReceivedServerSync &&
                    DateTimeOffset.UtcNow >= serverSyncDeadline)
                {
                    if (!protocol.CodecVersionReceived)
                    {
                        throw new VoiceCodecException(
                            "The voice server did not complete Opus codec negotiation.");
                    }

                    throw new TimeoutException("Voice server synchronization timed out.");
                }

                if (protocol.ReceivedServerSync && !protocol.TargetChannelJoined)
                {
                    joinDeadline ??= DateTimeOffset.UtcNow + TimeSpan.FromSeconds(5);
                    if (DateTimeOffset.UtcNow >= joinDeadline.Value)
                    {
                        // Distinguishes a channel the server never listed from one that exists but
                        // could not be joined.
                        if (!protocol.TargetChannelAvailable)
                        {
                            throw new VoiceChannelException(
                                "The required Rendavio voice channel '" +
                                options.Channel +
                                "' was not found on the server.");
                        }

                        throw new VoiceChannelException(
                            "Rendavio voice could not join the required '" +
                            options.Channel +
                            "' channel.");
                    }
                }

                // Yields while packets keep arriving and sleeps 1 ms when idle, keeping latency
                // low without a busy spin.
                if (receivedPacket)
                {
                    Thread.Yield();
                }
                else
                {
                    Thread.Sleep(1);
                }
            }

            // Leaving the loop without cancellation means the server side ended the session; an
            // error already recorded is kept.
            if (!cancellationToken.IsCancellationRequested)
            {
                lock (_gate)
                {
                    _state = "disconnected";
                    if (string.IsNullOrWhiteSpace(_lastError))
                    {
                        _lastError = "Voice server disconnected unexpectedly.";
                    }

                    WriteLog($"Mumble connection entered disconnected state. Talking={_talking} EncoderReady={protocol?.EncoderReady ?? false}.");
                }
            }
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                // A cancelled worker only logs, so errors from a deliberate disconnect do not
                // reach the status.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Codec exceptions map to "codec_error" and all others to "failed".
                    _state = ex is VoiceCodecException ? "codec_error" : "failed";
                    _lastError = FriendlyConnectionError(ex);
                }
            }
            WriteLog($"Voice connection error: {ex}");
        }
        finally
        {
            try
            {
                // The connection is always closed here, even if it was never published.
                connection?.Close();
            }
            catch
            {
            }

            VoiceCapture? oldCapture = null;
            lock (_gate)
            {
                // Identity checks stop a worker finishing late from clearing the fields of a newer
                // session.
                if (ReferenceEquals(_connection, connection))
                {
                    _connection = null;
                }

                if (ReferenceEquals(_protocol, protocol))
                {
                    _protocol = null;
                    oldCapture = _capture;
                    _capture = null;
                    _talking = false;
                }
            }

            // The capture is disposed outside the lock.
            try { oldCapture?.Dispose(); } catch { }
            if (protocol is not null)
            {
                // Unsubscribing first means later protocol events cannot recompute state for a
                // session that is gone.
                protocol.StateChanged -= Protocol_StateChanged;
                protocol.Dispose();
                protocol.Close();
            }
        }
    }

    /// <summary>
    /// Opens a capture off the worker thread; mute and talking come from the live fields at install
    /// time, not from when the task started.
    /// </summary>
    private void InitializeOptionalCapture(
        RendavioMumbleProtocol protocol,
        EngineAudioOptions audio,
        CancellationToken cancellationToken)
    {
        VoiceCapture? candidate = null;
        try
        {
            // Exits before opening the device if the session is already cancelled or the engine is
            // disposed.
            if (cancellationToken.IsCancellationRequested || _disposed)
            {
                return;
            }

            candidate = new VoiceCapture(protocol, audio);
            var accepted = false;
            lock (_gate)
            {
                // Every condition is checked again under the lock because the device opened
                // without it; any change rejects the candidate.
                if (!cancellationToken.IsCancellationRequested &&
                    !_disposed &&
                    !_inputSuspended &&
                    ReferenceEquals(_protocol, protocol) &&
                    _capture is null &&
                    AudioInputMatches_NoLock(audio) &&
                    candidate.CaptureHealthy)
                {
                    candidate.SetMuted(_muted);
                    candidate.SetTalking(_talking && !_muted && !_deafened);
                    _capture = candidate;
                    _lastInputError = string.Empty;
                    _state = CalculateState_NoLock(protocol, _capture);
                    accepted = true;
                }
            }

            if (accepted)
            {
                // Cleared so the finally block does not dispose the installed capture.
                candidate = null;
                WriteLog("Optional microphone capture initialized; transmit is available.");
            }
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                // Errors are recorded only for the session that started this attempt.
                if (ReferenceEquals(_protocol, protocol))
                {
                    _talking = false;
                    _lastInputError = "No microphone is currently available.";
                    _state = CalculateState_NoLock(protocol, _capture);
                }
            }
            WriteLog("Audio input unavailable; connected in listen-only mode: " +
                ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + " " + ex.Message);
        }
        finally
        {
            // Releases any candidate that was rejected or failed to open.
            if (candidate is not null)
            {
                try { candidate.SetTalking(false); } catch { }
                try { candidate.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Recomputes state whenever the protocol raises StateChanged, replacing any state set directly
    /// elsewhere.
    /// </summary>
    private void Protocol_StateChanged()
    {
        lock (_gate)
        {
            if (_protocol is not null)
            {
                _state = CalculateState_NoLock(_protocol, _capture);
            }
        }
    }

    /// <summary>
    /// The input id is trimmed before comparison; a null id never matches, so it does not count as
    /// unavailable.
    /// </summary>
    private static bool InputExplicitlyUnavailable(EngineAudioOptions audio)
    {
        return string.Equals(
            audio.InputId?.Trim(),
            "__unavailable__",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses the same comparison rules as ApplyAudio's input-change test; with no stored settings it
    /// is false.
    /// </summary>
    private bool AudioInputMatches_NoLock(EngineAudioOptions audio)
    {
        var current = _options?.Audio;
        return current is not null &&
            string.Equals(current.InputId, audio.InputId, StringComparison.Ordinal) &&
            string.Equals(current.InputName, audio.InputName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first stage not yet reached; a codec failure outranks everything. For example,
    /// sync received and encoder ready but channel not joined gives "joining_channel".
    /// </summary>
    private string CalculateState_NoLock(
        RendavioMumbleProtocol protocol,
        VoiceCapture? capture)
    {
        if (protocol.CodecNegotiationFailed)
        {
            return "codec_error";
        }

        if (!protocol.CodecVersionReceived)
        {
            return "negotiating_codec";
        }

        if (!protocol.ReceivedServerSync)
        {
            return "connecting";
        }

        if (!protocol.EncoderReady)
        {
            return "starting_codec";
        }

        if (!protocol.TargetChannelJoined)
        {
            return "joining_channel";
        }

        if (!protocol.OutputReady)
        {
            return "audio_error";
        }

        return "ready";
    }

    /// <summary>
    /// Also requires _state to be "ready", so a directly set audio_error blocks the controls even
    /// when the protocol flags look fine.
    /// </summary>
    private bool IsReady_NoLock()
    {
        var protocol = _protocol;
        return protocol is not null &&
               protocol.ReceivedServerSync &&
               protocol.CodecReady &&
               protocol.EncoderReady &&
               protocol.TargetChannelJoined &&
               protocol.OutputReady &&
               _state == "ready";
    }

    /// <summary>
    /// Resets the user-facing flags and closes the connection under the lock so the worker's loop
    /// ends. It then cancels, waits outside the lock because the worker's finally needs _gate, and
    /// disposes the token source.
    /// </summary>
    private void DisconnectCore()
    {
        CancellationTokenSource? cts;
        Task? task;
        lock (_gate)
        {
            cts = _connectionCts;
            task = _connectionTask;
            _connectionCts = null;
            _connectionTask = null;
            _talking = false;
            _muted = false;
            _deafened = false;
            _inputSuspended = false;
            _state = "idle";
            _lastError = string.Empty;
            _lastInputError = string.Empty;
            // Each step is wrapped separately, so one failure does not skip the rest.
            try { _capture?.SetTalking(false); } catch { }
            try { _protocol?.ClearSpatial(); } catch { }
            try { _connection?.Close(); } catch { }
        }

        try { cts?.Cancel(); } catch { }
        // After the 2 s limit the worker may still be running, and its identity checks in finally
        // still protect newer fields.
        try { task?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        cts?.Dispose();
        // A non-null task here means a ConnectAsync started during the wait, and its fresh state
        // is left alone.
        lock (_gate)
        {
            // The worker may have written its state or error again before it saw the cancellation.
            if (_connectionTask is null)
            {
                _state = "idle";
                _lastError = string.Empty;
            }
        }
    }

    /// <summary>
    /// Reads the connection's nonpublic "_tcp" field, then that object's "_client", by reflection.
    /// It turns off Nagle batching on the socket, and if either field is missing or not a TcpClient
    /// it logs and keeps the defaults.
    /// </summary>
    private static void ConfigureLowLatencyVoiceTunnel(
        MumbleConnection connection)
    {
        try
        {
            var tcp = typeof(MumbleConnection)
                .GetField("_tcp", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(connection);
            var client = tcp?.GetType()
                .GetField("_client", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(tcp) as TcpClient;
            if (client is null)
            {
                WriteLog("Mumble low-latency TCP configuration was unavailable; continuing with the transport defaults.");
                return;
            }

            client.NoDelay = true;
            client.Client.SetSocketOption(
                SocketOptionLevel.Tcp,
                SocketOptionName.NoDelay,
                true);
            WriteLog("Mumble TCP voice tunnel configured for low-latency delivery (TCP_NODELAY).");
        }
        catch (Exception ex)
        {
            WriteLog("Mumble low-latency TCP configuration failed: " +
                ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + " " + ex.Message);
        }
    }

    /// <summary>
    /// Codec and channel exceptions carry their own text; timeouts, socket errors and TLS failures
    /// get fixed messages, and anything else a generic one.
    /// </summary>
    private static string FriendlyConnectionError(Exception ex)
    {
        return ex switch
        {
            VoiceCodecException codec => codec.Message,
            TimeoutException => "Rendavio voice server did not finish connecting in time.",
            SocketException => "Rendavio voice server could not be reached.",
            AuthenticationException => "Rendavio voice TLS connection failed.",
            VoiceChannelException channel => channel.Message,
            _ => "Rendavio voice could not connect."
        };
    }

    /// <summary>
    /// Logging failures are swallowed so they never interrupt callers, including those holding
    /// _gate.
    /// </summary>
    private static void WriteLog(string message)
    {
        try
        {
            EngineLog.Write(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A repeated call returns at once; the first marks the engine disposed before tearing down.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DisconnectCore();
    }

    /// <summary>
    /// Thrown by the worker for a missing or unjoinable channel; its message becomes _lastError
    /// directly.
    /// </summary>
    private sealed class VoiceChannelException : Exception
    {
        public VoiceChannelException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Lets the worker's catch set "codec_error" instead of "failed".
    /// </summary>
    private sealed class VoiceCodecException : Exception
    {
        public VoiceCodecException(string message) : base(message)
        {
        }
    }
}
