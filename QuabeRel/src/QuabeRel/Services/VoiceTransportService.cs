/*
 * Manages a proximity voice connection through an external voice engine process and exposes its
 * state as bindable properties. ConnectAsync checks sign-in and engine availability, gets a voice
 * session from the hub API, starts or attaches the engine, asks it to join the configured server,
 * and polls until it reports ready. It then starts a loop that relays spatial frames from the hub
 * to the engine. A maintenance loop polls engine status every 750 ms, copies it in through
 * ApplyEngineStatus and retries connection with a growing cooldown. UpdateStatus turns the
 * combined state into label and detail texts, and two semaphores keep connect/disconnect and
 * single engine commands from overlapping.
 */
using QuabeRel.Infrastructure;
using QuabeRel.Models;
using System.Runtime.InteropServices;

namespace QuabeRel.Services;

public sealed class VoiceTransportService : ObservableObject, IDisposable
{
    private readonly InstanceConfigService _instance;
    private readonly SettingsService _settings;
    private readonly AppStateService _state;
    private readonly IHubApiClient _api;
    private readonly RendavioVoiceEngineClient _engine = new();
    /// <summary>
    /// Held for the whole of ConnectAsync or DisconnectAsync and taken with a zero timeout, so an
    /// overlapping connect or disconnect returns a busy result instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// Serializes single engine commands such as talk, mute, deafen and input suspension, so their
    /// results are applied one at a time.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    private CancellationTokenSource? _loopCts;
    private Task? _maintenanceTask;
    private CancellationTokenSource? _spatialCts;
    private Task? _spatialTask;
    /// <summary>
    /// Voice identity from the hub, sent to the engine as the username. It is cleared whenever the
    /// spatial stream stops or the voice session expires.
    /// </summary>
    private string _voiceSessionId = string.Empty;
    private bool _started;
    private bool _disposed;
    private bool _clientAvailable;
    private bool _engineRunning;
    private bool _voiceConnected;
    private bool _positionLinkActive;
    private bool _isConnecting;
    private bool _isTalking;
    private bool _isMuted;
    private bool _isDeafened;
    private bool _microphoneReady;
    private bool _isBundledEngine;
    /// <summary>
    /// Counts failed attempts that got past the preconditions. It drives the auto-reconnect
    /// cooldown and is reset on success or manual disconnect.
    /// </summary>
    private int _reconnectFailures;
    /// <summary>
    /// Set by DisconnectAsync. While it is true no automatic connect path runs, until a
    /// user-initiated connect or a sign-out clears it.
    /// </summary>
    private bool _manualDisconnect;
    /// <summary>
    /// Mirrors the engine's InputSuspended flag. MicrophoneTestActive has no setter, so every
    /// change to this field is followed by a manual Raise.
    /// </summary>
    private bool _microphoneTestActive;
    private bool _serverSuppressed;
    private bool _micFrameRecent;
    private bool _micSignalRecent;
    private bool _transmitRecent;
    private bool _receiveRecent;
    private bool _mixedRecent;
    private bool _captureHealthy;
    private long _droppedTransmitFrames;
    private int _queuedTransmitFrames;
    private string _statusLabel = "Voice not started";
    private string _statusDetail = string.Empty;
    private string _enginePath = string.Empty;
    private string _lastConnectionFailure = string.Empty;
    /// <summary>
    /// MinValue makes the cooldown check in TryAutoReconnect pass at once.
    /// </summary>
    private DateTimeOffset _lastConnectAttemptUtc = DateTimeOffset.MinValue;
    private string _transmitError = string.Empty;

    public VoiceTransportService(InstanceConfigService instance, SettingsService settings, AppStateService state, IHubApiClient api)
    {
        _instance = instance;
        _settings = settings;
        _state = state;
        _api = api;
    }

    public string StatusLabel { get => _statusLabel; private set => SetProperty(ref _statusLabel, value); }
    public string StatusDetail { get => _statusDetail; private set => SetProperty(ref _statusDetail, value); }
    /// <summary>
    /// Changes here and in EngineRunning, VoiceConnected and IsConnecting also raise CanConnect,
    /// because CanConnect is computed from them.
    /// </summary>
    public bool ClientAvailable
    {
        get => _clientAvailable;
        private set { if (SetProperty(ref _clientAvailable, value)) Raise(nameof(CanConnect)); }
    }

    public bool EngineRunning
    {
        get => _engineRunning;
        private set { if (SetProperty(ref _engineRunning, value)) Raise(nameof(CanConnect)); }
    }

    public bool VoiceConnected
    {
        get => _voiceConnected;
        private set { if (SetProperty(ref _voiceConnected, value)) Raise(nameof(CanConnect)); }
    }

    public bool PositionLinkActive { get => _positionLinkActive; private set => SetProperty(ref _positionLinkActive, value); }
    public bool IsConnecting { get => _isConnecting; private set { if (SetProperty(ref _isConnecting, value)) Raise(nameof(CanConnect)); } }
    /// <summary>
    /// Changes to talking, mute, deafen and microphone readiness recompute the status texts
    /// straight away.
    /// </summary>
    public bool IsTalking { get => _isTalking; private set { if (SetProperty(ref _isTalking, value)) UpdateStatus(); } }
    public bool IsMuted { get => _isMuted; private set { if (SetProperty(ref _isMuted, value)) UpdateStatus(); } }
    public bool IsDeafened { get => _isDeafened; private set { if (SetProperty(ref _isDeafened, value)) UpdateStatus(); } }
    public bool MicrophoneReady { get => _microphoneReady; private set { if (SetProperty(ref _microphoneReady, value)) UpdateStatus(); } }
    public bool IsBundledEngine { get => _isBundledEngine; private set => SetProperty(ref _isBundledEngine, value); }
    public bool ServerSuppressed { get => _serverSuppressed; private set => SetProperty(ref _serverSuppressed, value); }
    public bool MicFrameRecent { get => _micFrameRecent; private set => SetProperty(ref _micFrameRecent, value); }
    public bool MicSignalRecent { get => _micSignalRecent; private set => SetProperty(ref _micSignalRecent, value); }
    public bool TransmitRecent { get => _transmitRecent; private set => SetProperty(ref _transmitRecent, value); }
    public bool ReceiveRecent { get => _receiveRecent; private set => SetProperty(ref _receiveRecent, value); }
    public bool MixedRecent { get => _mixedRecent; private set => SetProperty(ref _mixedRecent, value); }
    public bool CaptureHealthy { get => _captureHealthy; private set => SetProperty(ref _captureHealthy, value); }
    public long DroppedTransmitFrames { get => _droppedTransmitFrames; private set => SetProperty(ref _droppedTransmitFrames, value); }
    public int QueuedTransmitFrames { get => _queuedTransmitFrames; private set => SetProperty(ref _queuedTransmitFrames, value); }
    public string TransmitError { get => _transmitError; private set => SetProperty(ref _transmitError, value); }
    public bool MicrophoneTestActive => _microphoneTestActive;
    /// <summary>
    /// Authentication changes made elsewhere reach bindings through State_PropertyChanged, which
    /// raises this property because it reads _state.Authentication.
    /// </summary>
    public bool CanConnect => !_disposed && _instance.IsValid && _instance.Current.Hub.VoiceEnabled && ClientAvailable && !VoiceConnected && !IsConnecting && _state.Authentication is { SignedIn: true, SteamLinked: true };

    public void Start()
    {
        // Runs once. If the instance is invalid, _started stays false, so a later call can still
        // start.
        if (_disposed || _started || !_instance.IsValid) return;
        _started = true;
        RefreshClientAvailability();
        _state.PropertyChanged += State_PropertyChanged;
        _loopCts = new CancellationTokenSource();
        _maintenanceTask = MaintenanceLoopAsync(_loopCts.Token);
        if (_settings.Current.VoiceAutoConnect && CanConnect)
        {
            // Auto-connect runs in the background after a short delay and rechecks its conditions
            // then; Start does not wait for it.
            _ = DelayedAutoConnectAsync();
        }
        UpdateStatus();
    }

    public void RefreshClientAvailability()
    {
        _enginePath = ResolveEnginePath();
        ClientAvailable = File.Exists(_enginePath);
        // IsBundledEngine simply mirrors ClientAvailable. When the executable is missing, the
        // running, connected and positional flags are cleared too.
        IsBundledEngine = ClientAvailable;
        if (!ClientAvailable)
        {
            EngineRunning = false;
            VoiceConnected = false;
            PositionLinkActive = false;
        }
        UpdateStatus();
    }

    public async Task<VoiceOperationResult> ConnectAsync(bool userInitiated = true)
    {
        if (_disposed) return new VoiceOperationResult(false, "Voice is shutting down.");
        // The zero timeout makes this fail fast while a connect or disconnect is running; the
        // finally below is reached only after the gate was acquired.
        if (!await _connectGate.WaitAsync(0)) return new VoiceOperationResult(false, "Voice connection is already in progress.");
        try
        {
            // A user-initiated connect lifts the manual-disconnect hold, so auto-reconnect works
            // again afterwards.
            if (userInitiated) _manualDisconnect = false;
            // Precondition failures record a message but do not increment _reconnectFailures, so
            // they do not lengthen the cooldown.
            if (!_instance.Current.Hub.VoiceEnabled) return RecordConnectionFailure("Voice is disabled on this server.");
            var authentication = _state.Authentication;
            if (authentication is not { SignedIn: true }) return RecordConnectionFailure("Sign in with Discord before connecting voice.");
            if (!authentication.SteamLinked) return RecordConnectionFailure("Link your Steam account before connecting voice.");
            RefreshClientAvailability();
            if (!ClientAvailable) return RecordConnectionFailure("The Rendavio voice engine is not available in this build.");
            if (VoiceConnected) return new VoiceOperationResult(true, "Rendavio voice is already connected.");

            // From here every return, early failures included, passes through finally, which
            // clears IsConnecting and refreshes status.
            IsConnecting = true;
            // Stamped before any network call, so the auto-reconnect cooldown is measured from the
            // start of this attempt.
            _lastConnectAttemptUtc = DateTimeOffset.UtcNow;
            _lastConnectionFailure = string.Empty;
            StatusLabel = "Preparing voice";
            StatusDetail = "Authorizing Rendavio voice...";
            if (string.IsNullOrWhiteSpace(_state.SessionToken)) return RecordConnectionFailure("Your QuabeRel session is unavailable. Sign in again.");
            HubVoiceSessionModel session;
            try
            {
                // An unauthorized response is reported as an expired session. Any other exception
                // is logged by type and HResult only and shown as a general outage.
                session = await _api.CreateVoiceSessionAsync(_state.SessionToken);
            }
            catch (HubUnauthorizedException)
            {
                return RecordConnectionFailure("Your QuabeRel session expired. Sign in again.");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"Voice session request failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
                return RecordConnectionFailure("Rendavio voice authorization is temporarily unavailable.");
            }

            _voiceSessionId = session.VoiceId;
            StatusLabel = "Starting voice";
            StatusDetail = "Starting the Rendavio voice engine...";
            // Reuses an attached engine or starts one from the resolved path. Failures from here
            // on count toward the reconnect cooldown.
            var engine = await EnsureEngineAttachedAsync();
            if (!engine.Success)
            {
                _reconnectFailures++;
                return RecordConnectionFailure(engine.Message);
            }

            StatusLabel = "Connecting voice";
            StatusDetail = "Connecting to Rendavio proximity voice...";
            var voice = _instance.Current.Voice;
            // The hub voice session id goes in as the username, with an empty password and the
            // current audio device settings.
            var payload = new EngineConnectPayload
            {
                Host = voice.Host,
                Port = voice.Port,
                Channel = voice.Channel,
                Username = _voiceSessionId,
                Password = string.Empty,
                Audio = BuildAudioPayload()
            };
            var connect = await _engine.ConnectVoiceAsync(payload);
            if (!connect.Success)
            {
                _reconnectFailures++;
                return RecordConnectionFailure(connect.Message);
            }

            // Gives the engine up to 16 seconds to reach the fully ready state.
            var ready = await WaitForReadyAsync(TimeSpan.FromSeconds(16));
            if (!ready.Success)
            {
                _reconnectFailures++;
                return RecordConnectionFailure(ready.Message);
            }

            // Must be set before StartSpatialStream, because that loop exits at once if
            // VoiceConnected is false.
            VoiceConnected = true;
            _reconnectFailures = 0;
            _lastConnectionFailure = string.Empty;
            StartSpatialStream();
            UpdateStatus();
            return new VoiceOperationResult(true, "Rendavio voice connected.");
        }
        catch (Exception ex)
        {
            // Unexpected exceptions count as failures and are logged by type and HResult only.
            _reconnectFailures++;
            StartupDiagnostics.Write($"Voice connect failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            return RecordConnectionFailure("QuabeRel could not complete the voice connection.");
        }
        finally
        {
            IsConnecting = false;
            Raise(nameof(CanConnect));
            UpdateStatus();
            _connectGate.Release();
        }
    }

    public async Task<VoiceOperationResult> SetTalkingAsync(bool talking)
    {
        // These checks run outside the command gate and force IsTalking off, so a refused request
        // does not leave the speaking indicator on.
        if (!VoiceConnected)
        {
            IsTalking = false;
            return new VoiceOperationResult(false, "Voice is not connected.");
        }

        if (talking && !MicrophoneReady)
        {
            IsTalking = false;
            return new VoiceOperationResult(false, "No microphone is available. Voice remains connected for listening.");
        }
        if (talking && (IsMuted || IsDeafened))
        {
            IsTalking = false;
            return new VoiceOperationResult(false, "Voice is muted.");
        }

        await _commandGate.WaitAsync();
        try
        {
            var result = await _engine.SetTalkingAsync(talking);
            if (result.Success)
            {
                // On success the engine's own status replaces local state, and preserveFailure
                // keeps any earlier failure message.
                ApplyEngineStatus(result.Status, preserveFailure: true);
            }
            else if (!talking)
            {
                // If releasing talk fails, IsTalking is still cleared locally so the UI does not
                // stay on Speaking; a failed start leaves state as it was.
                IsTalking = false;
            }
            return new VoiceOperationResult(result.Success, result.Message);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async Task<VoiceOperationResult> DisconnectAsync()
    {
        if (_disposed) return new VoiceOperationResult(false, "Voice is shutting down.");
        if (!await _connectGate.WaitAsync(0)) return new VoiceOperationResult(false, "Voice connection is busy. Try again in a moment.");
        try
        {
            // Blocks every automatic reconnect path until the user connects again or signs out,
            // and resets the cooldown inputs.
            _manualDisconnect = true;
            _lastConnectionFailure = string.Empty;
            _reconnectFailures = 0;
            _lastConnectAttemptUtc = DateTimeOffset.MinValue;
            // Talking is stopped first under the command gate so no talk command interleaves with
            // the teardown; errors are ignored.
            await _commandGate.WaitAsync();
            try
            {
                if (_engine.IsAttached)
                {
                    try { await _engine.SetTalkingAsync(false); } catch { }
                }
            }
            finally
            {
                _commandGate.Release();
            }
            // The spatial loop is stopped and the hub voice session revoked before the engine is
            // asked to leave the server.
            await StopSpatialStreamAsync(revokeSession: true);
            var cleanDisconnect = true;
            if (_engine.IsAttached)
            {
                var result = await _engine.DisconnectVoiceAsync();
                if (result.Success)
                {
                    ApplyEngineStatus(result.Status, preserveFailure: true);
                }
                else
                {
                    // If the engine cannot leave cleanly, its process is stopped instead, and the
                    // result message says the engine was restarted.
                    cleanDisconnect = false;
                    try { await _engine.StopAsync(); } catch { }
                    EngineRunning = false;
                }
            }
            // Local state is reset whatever the engine reported, so the service shows disconnected
            // even after an unclean teardown.
            VoiceConnected = false;
            PositionLinkActive = false;
            IsTalking = false;
            IsMuted = false;
            IsDeafened = false;
            MicrophoneReady = false;
            _microphoneTestActive = false;
            ServerSuppressed = false;
            MicFrameRecent = false;
            MicSignalRecent = false;
            TransmitRecent = false;
            ReceiveRecent = false;
            MixedRecent = false;
            CaptureHealthy = false;
            DroppedTransmitFrames = 0;
            QueuedTransmitFrames = 0;
            TransmitError = string.Empty;
            Raise(nameof(MicrophoneTestActive));
            Raise(nameof(CanConnect));
            UpdateStatus();
            return new VoiceOperationResult(true, cleanDisconnect
                ? "Rendavio voice disconnected."
                : "Rendavio voice disconnected. The voice engine was restarted because the connection did not close cleanly.");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Voice disconnect failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            return new VoiceOperationResult(false, "QuabeRel could not disconnect voice cleanly.");
        }
        finally
        {
            _connectGate.Release();
        }
    }

    public async Task<VoiceOperationResult> SetMicrophoneTestActiveAsync(bool active)
    {
        if (_disposed) return new VoiceOperationResult(false, "Voice is shutting down.");
        // With no live connection there is nothing to suspend, so the flag is cleared and success
        // is returned.
        if (!VoiceConnected || !_engine.IsAttached)
        {
            _microphoneTestActive = false;
            Raise(nameof(MicrophoneTestActive));
            return new VoiceOperationResult(true, "Voice microphone is not active.");
        }
        await _commandGate.WaitAsync();
        try
        {
            // Starting the test releases talk first, so the test does not begin in the middle of a
            // transmission.
            if (active && IsTalking)
            {
                try { await _engine.SetTalkingAsync(false); } catch { }
            }
            // The engine's InputSuspended flag returns through ApplyEngineStatus and becomes
            // MicrophoneTestActive.
            var result = await _engine.SetInputSuspendedAsync(active);
            if (result.Success)
            {
                ApplyEngineStatus(result.Status, preserveFailure: true);
            }
            return new VoiceOperationResult(result.Success, result.Message);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async Task<VoiceOperationResult> ToggleMuteAsync()
    {
        if (!VoiceConnected) return new VoiceOperationResult(false, "Voice is not connected.");
        await _commandGate.WaitAsync();
        try
        {
            // Talk is released before mute or deafen changes. An exception from any engine call
            // leaves the method, and finally still releases the gate.
            if (IsTalking)
            {
                await _engine.SetTalkingAsync(false);
            }
            // When both muted and deafened, the toggle undeafens instead of unmuting; otherwise it
            // flips mute. Example: muted and deafened calls SetDeafenedAsync(false), while muted
            // alone calls SetMutedAsync(false).
            var result = IsMuted && IsDeafened
                ? await _engine.SetDeafenedAsync(false)
                : await _engine.SetMutedAsync(!IsMuted);
            // Applied even when the command failed; ApplyEngineStatus ignores a null status.
            ApplyEngineStatus(result.Status, preserveFailure: true);
            return new VoiceOperationResult(result.Success, result.Message);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async Task<VoiceOperationResult> ToggleDeafenAsync()
    {
        if (!VoiceConnected) return new VoiceOperationResult(false, "Voice is not connected.");
        await _commandGate.WaitAsync();
        try
        {
            if (IsTalking)
            {
                await _engine.SetTalkingAsync(false);
            }
            // Flips deafen based on the last status received from the engine.
            var result = await _engine.SetDeafenedAsync(!IsDeafened);
            ApplyEngineStatus(result.Status, preserveFailure: true);
            return new VoiceOperationResult(result.Success, result.Message);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public void RequestRecoveryReconnect()
    {
        if (_disposed) return;
        // Clearing the last attempt time removes the cooldown, so even if this immediate attempt
        // is skipped, the maintenance loop can retry on its next pass.
        _lastConnectAttemptUtc = DateTimeOffset.MinValue;
        if (!_manualDisconnect && _settings.Current.VoiceAutoConnect && CanConnect && !VoiceConnected && !IsConnecting)
        {
            _ = ConnectAsync(userInitiated: false);
        }
    }

    public async Task ApplyAudioSettingsAsync()
    {
        // Only an attached engine receives the settings; otherwise BuildAudioPayload picks them up
        // on the next connect. Errors are ignored.
        if (!_engine.IsAttached) return;

        try
        {
            var result = await _engine.SetAudioAsync(BuildAudioPayload());
            if (result.Success)
            {
                ApplyEngineStatus(result.Status, preserveFailure: true);
            }
        }
        catch
        {
        }
    }

    private async Task<EngineCommandResult> EnsureEngineAttachedAsync()
    {
        if (_engine.IsAttached)
        {
            EngineRunning = true;
            return EngineCommandResult.Ok("Voice engine attached.");
        }
        var result = await _engine.StartAsync(_enginePath, _instance.Current.Instance.Environment, ResolveEngineLogPath());
        // EngineRunning becomes true only when the start succeeded and the client reports itself
        // attached.
        EngineRunning = result.Success && _engine.IsAttached;
        return result;
    }

    private async Task<VoiceOperationResult> WaitForReadyAsync(TimeSpan timeout)
    {
        // Polls every 150 ms until the deadline, so a 16-second timeout allows roughly 100 polls
        // plus command time.
        var deadline = DateTimeOffset.UtcNow + timeout;
        var lastState = "connecting";
        var lastError = string.Empty;
        while (!_disposed && DateTimeOffset.UtcNow < deadline)
        {
            var result = await _engine.GetStatusAsync();
            // A failed or empty status ends the wait at once rather than retrying.
            if (!result.Success)
            {
                return new VoiceOperationResult(false, result.Message);
            }

            var status = result.Status;
            if (status is null)
            {
                return new VoiceOperationResult(false, "Voice engine status was unavailable.");
            }
            // Each poll updates the bindable properties. While IsConnecting is set,
            // ApplyEngineStatus records no failure text.
            ApplyEngineStatus(status, preserveFailure: true);
            lastState = status.State;
            lastError = status.LastError;
            // Same readiness rule as ApplyEngineStatus: state "ready" plus the server, channel,
            // audio, codec, encoder and output flags.
            if (status.State.Equals("ready", StringComparison.OrdinalIgnoreCase) &&
                status.ServerSynchronized && status.ChannelJoined && status.AudioReady &&
                status.CodecReady && status.EncoderReady && status.OutputReady)
            {
                return new VoiceOperationResult(true, "Voice ready.");
            }
            // These three states are terminal and end the wait. The engine's LastError is
            // preferred over the fixed text.
            if (status.State.Equals("failed", StringComparison.OrdinalIgnoreCase) ||
                status.State.Equals("audio_error", StringComparison.OrdinalIgnoreCase) ||
                status.State.Equals("codec_error", StringComparison.OrdinalIgnoreCase))
            {
                return new VoiceOperationResult(false, string.IsNullOrWhiteSpace(lastError) ? FriendlyStateFailure(status.State) : lastError);
            }

            // Other states only update the progress texts, and any unknown state falls back to the
            // generic connecting text.
            StatusLabel = status.State switch
            {
                "negotiating_codec" => "Negotiating voice",
                "starting_codec" => "Preparing voice",
                "joining_channel" => "Joining voice",
                "connecting_audio" => "Preparing audio",
                _ => "Connecting voice"
            };
            StatusDetail = status.State switch
            {
                "negotiating_codec" => "Negotiating the Opus voice codec...",
                "starting_codec" => "Starting the Opus voice encoder...",
                "joining_channel" => "Joining the correct Rendavio voice channel...",
                "connecting_audio" => "Preparing your microphone and playback device...",
                _ => "Connecting to Rendavio proximity voice..."
            };
            await Task.Delay(150);
        }

        // On timeout the message names the last state seen, unless the engine reported an error.
        return new VoiceOperationResult(false, string.IsNullOrWhiteSpace(lastError)
            ? $"Voice did not become ready ({lastState})."
            : lastError);
    }

    private async Task MaintenanceLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                if (_engine.IsAttached)
                {
                    // Routine polls pass allowRestart, which the connect-time polling in
                    // WaitForReadyAsync does not.
                    var result = await _engine.GetStatusAsync(cancellationToken, allowRestart: true);
                    if (result.Success)
                    {
                        EngineRunning = true;
                        // preserveFailure follows IsConnecting, so outside a connection attempt a
                        // fresh engine failure replaces the stored message.
                        ApplyEngineStatus(result.Status!, preserveFailure: IsConnecting);
                    }
                    else
                    {
                        MarkEngineLost();
                    }
                }
                else if (EngineRunning)
                {
                    MarkEngineLost();
                }

                // Runs on every pass whether or not the engine is attached; TryAutoReconnect
                // applies its own preconditions and cooldown.
                TryAutoReconnect();
                // Cancellation during the delay ends the loop through OperationCanceledException.
                await Task.Delay(750, cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Voice maintenance error: {ex.GetType().Name} 0x{ex.HResult:X8}");
        }
    }

    private void ApplyEngineStatus(EngineStatusPayload? status, bool preserveFailure)
    {
        if (status is null) return;
        // Every field is overwritten from the engine snapshot, so after each command or poll the
        // engine's report decides local state.
        EngineRunning = _engine.IsAttached;
        IsTalking = status.Talking;
        IsMuted = status.Muted;
        IsDeafened = status.Deafened;
        MicrophoneReady = status.InputReady;
        _microphoneTestActive = status.InputSuspended;
        ServerSuppressed = status.ServerSuppressed;
        MicFrameRecent = status.MicFrameRecent;
        MicSignalRecent = status.MicSignalRecent;
        TransmitRecent = status.TransmitRecent;
        ReceiveRecent = status.ReceiveRecent;
        MixedRecent = status.MixedRecent;
        CaptureHealthy = status.CaptureHealthy;
        DroppedTransmitFrames = status.DroppedTransmitFrames;
        QueuedTransmitFrames = status.QueuedTransmitFrames;
        TransmitError = status.TransmitError ?? string.Empty;
        Raise(nameof(MicrophoneTestActive));
        var ready = status.State.Equals("ready", StringComparison.OrdinalIgnoreCase) &&
                    status.ServerSynchronized && status.ChannelJoined && status.AudioReady &&
                    status.CodecReady && status.EncoderReady && status.OutputReady;
        // Recomputed on every status, so a drop reported by any poll clears VoiceConnected and
        // lets the reconnect path run.
        VoiceConnected = ready;
        PositionLinkActive = ready && status.PositionalReady;

        // Failures are recorded only outside a connection attempt; during one, ConnectAsync
        // reports the failure itself. With preserveFailure, an existing message is kept and only
        // an empty one is filled.
        if (!ready && !IsConnecting)
        {
            if (status.State.Equals("failed", StringComparison.OrdinalIgnoreCase) ||
                status.State.Equals("audio_error", StringComparison.OrdinalIgnoreCase) ||
                status.State.Equals("codec_error", StringComparison.OrdinalIgnoreCase))
            {
                var message = string.IsNullOrWhiteSpace(status.LastError) ? FriendlyStateFailure(status.State) : status.LastError;
                if (!preserveFailure || string.IsNullOrWhiteSpace(_lastConnectionFailure))
                {
                    _lastConnectionFailure = message;
                }
            }
        }
        UpdateStatus();
    }

    private void TryAutoReconnect()
    {
        if (_manualDisconnect || !_settings.Current.VoiceAutoConnect || !CanConnect || VoiceConnected || IsConnecting) return;
        // The cooldown grows by 2 s per failure from 3 s up to 15 s: 0 failures wait 3 s, 2
        // failures wait 7 s, and 6 or more wait 15 s.
        var cooldownSeconds = Math.Clamp(3 + (_reconnectFailures * 2), 3, 15);
        if (DateTimeOffset.UtcNow - _lastConnectAttemptUtc < TimeSpan.FromSeconds(cooldownSeconds)) return;
        // Started without awaiting; the zero-timeout connect gate turns it away if another attempt
        // is running.
        _ = ConnectAsync(userInitiated: false);
    }

    private async Task DelayedAutoConnectAsync()
    {
        try
        {
            await Task.Delay(500);
            // Conditions are checked again after the delay, because sign-in, settings or disposal
            // may have changed in the meantime.
            if (!_disposed && !_manualDisconnect && _settings.Current.VoiceAutoConnect && CanConnect)
            {
                await ConnectAsync(userInitiated: false);
            }
        }
        catch { }
    }

    private void State_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only snapshot and authentication changes matter here, since they feed CanConnect.
        if (e.PropertyName is not nameof(AppStateService.Snapshot) and not nameof(AppStateService.Authentication)) return;
        Raise(nameof(CanConnect));
        // On sign-out, local voice state is cleared at once, the manual-disconnect hold is lifted
        // for the next sign-in, and the engine is stopped in the background.
        if (_state.Authentication is not { SignedIn: true })
        {
            VoiceConnected = false;
            PositionLinkActive = false;
            IsTalking = false;
            IsMuted = false;
            IsDeafened = false;
            MicrophoneReady = false;
            _lastConnectionFailure = string.Empty;
            _manualDisconnect = false;
            _microphoneTestActive = false;
            Raise(nameof(MicrophoneTestActive));
            _ = DisconnectAfterSignOutAsync();
        }
        else if (!_manualDisconnect && _settings.Current.VoiceAutoConnect && CanConnect)
        {
            _ = ConnectAsync(userInitiated: false);
        }
        UpdateStatus();
    }

    private async Task DisconnectAfterSignOutAsync()
    {
        // The hub session is not revoked on this path. MarkEngineLost runs only if stopping the
        // engine did not throw.
        await StopSpatialStreamAsync(revokeSession: false);
        try
        {
            await _engine.StopAsync();
            MarkEngineLost();
        }
        catch { }
    }

    private EngineAudioPayload BuildAudioPayload()
    {
        // The same payload shape is used for the initial connect and for live updates in
        // ApplyAudioSettingsAsync.
        var settings = _settings.Current;
        return new EngineAudioPayload
        {
            InputId = settings.InputDeviceId,
            InputName = settings.InputDevice,
            OutputId = settings.OutputDeviceId,
            OutputName = settings.OutputDevice,
            InputGainPercent = settings.InputVolumePercent,
            OutputVolumePercent = settings.OutputVolumePercent,
            VoiceEnhancementEnabled = settings.VoiceEnhancementEnabled,
            AutomaticMicLevelEnabled = settings.AutomaticMicLevelEnabled,
            NoiseGateEnabled = settings.NoiseGateEnabled,
            NoiseGateThresholdDb = settings.NoiseGateThresholdDb
        };
    }

    private void StartSpatialStream()
    {
        // The previous loop's token is cancelled and disposed first, so the old loop is told to
        // stop before a new one starts.
        try { _spatialCts?.Cancel(); } catch { }
        try { _spatialCts?.Dispose(); } catch { }
        _spatialCts = new CancellationTokenSource();
        _spatialTask = SpatialStreamLoopAsync(_spatialCts.Token);
    }

    private async Task SpatialStreamLoopAsync(CancellationToken cancellationToken)
    {
        // Backoff between stream reopenings starts at 500 ms and doubles up to 5 s: 0.5, 1, 2, 4,
        // 5, 5 s. Each frame the engine accepts resets it.
        var retryDelay = TimeSpan.FromMilliseconds(500);
        // The hub stream is reopened as long as voice stays connected; a stream that ends normally
        // also falls through to the retry step.
        while (!cancellationToken.IsCancellationRequested && !_disposed && VoiceConnected)
        {
            // Without a session token there is nothing to stream with, so the loop ends.
            if (string.IsNullOrWhiteSpace(_state.SessionToken)) break;
            try
            {
                await foreach (var frame in _api.StreamSpatialVoiceAsync(_state.SessionToken, cancellationToken))
                {
                    // Speaker values are clamped before sending: a gain of 1.4 becomes 1 and a pan
                    // of -2 becomes -1.
                    var payload = new EngineSpatialPayload
                    {
                        ListenerActive = frame.ListenerActive,
                        FrameSequence = frame.FrameSequence,
                        SourceUnixMs = frame.SourceUnixMs,
                        Speakers = frame.Speakers.Select(speaker => new EngineSpatialSpeakerPayload
                        {
                            VoiceId = speaker.VoiceId,
                            Gain = Math.Clamp(speaker.Gain, 0f, 1f),
                            Pan = Math.Clamp(speaker.Pan, -1f, 1f)
                        }).ToArray()
                    };
                    var result = await _engine.SetSpatialAsync(payload, cancellationToken);
                    if (!result.Success)
                    {
                        // A rejected spatial command becomes an IOException so it takes the
                        // generic retry path below.
                        throw new IOException("Voice engine spatial control was interrupted.");
                    }
                    ApplyEngineStatus(result.Status, preserveFailure: true);
                    retryDelay = TimeSpan.FromMilliseconds(500);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (HubUnauthorizedException)
            {
                // An unauthorized hub response ends streaming without disconnecting voice.
                PositionLinkActive = false;
                break;
            }
            catch (HubVoiceSessionExpiredException)
            {
                // An expired voice session makes the engine leave the server and clears connection
                // state. The extra failure lengthens the cooldown before the maintenance loop
                // reconnects with a new session.
                PositionLinkActive = false;
                StartupDiagnostics.Write("Rendavio voice session expired; requesting a fresh voice identity.");
                try { await _engine.ClearSpatialAsync(cancellationToken); } catch { }
                try { await _engine.DisconnectVoiceAsync(cancellationToken); } catch { }
                _voiceSessionId = string.Empty;
                VoiceConnected = false;
                _reconnectFailures++;
                UpdateStatus();
                break;
            }
            catch (Exception ex)
            {
                PositionLinkActive = false;
                StartupDiagnostics.Write($"Spatial voice stream interrupted: {ex.GetType().Name} 0x{ex.HResult:X8}");
            }
            // The engine's spatial state is cleared before the retry wait, whatever ended the
            // stream.
            try { await _engine.ClearSpatialAsync(cancellationToken); } catch { }
            if (!VoiceConnected || cancellationToken.IsCancellationRequested) break;
            try { await Task.Delay(retryDelay, cancellationToken); } catch (OperationCanceledException) { break; }
            retryDelay = TimeSpan.FromSeconds(Math.Min(5, retryDelay.TotalSeconds * 2));
        }
        // The position link is reported inactive whenever the loop exits, by any path.
        PositionLinkActive = false;
    }

    private async Task StopSpatialStreamAsync(bool revokeSession, CancellationToken cancellationToken = default)
    {
        // The fields are detached before cancelling, so a later StartSpatialStream never sees the
        // old source or task.
        var cancellation = _spatialCts;
        var task = _spatialTask;
        _spatialCts = null;
        _spatialTask = null;
        try { cancellation?.Cancel(); } catch { }
        if (task is not null)
        {
            // Waits up to 500 ms for the loop to finish; a timeout is ignored and the source is
            // disposed anyway.
            try { await task.WaitAsync(TimeSpan.FromMilliseconds(500), cancellationToken); } catch { }
        }
        cancellation?.Dispose();
        try { await _engine.ClearSpatialAsync(cancellationToken); } catch { }
        // The hub voice session is revoked only when asked and a session token exists; errors are
        // ignored.
        if (revokeSession && !string.IsNullOrWhiteSpace(_state.SessionToken))
        {
            try { await _api.RevokeVoiceSessionAsync(_state.SessionToken, cancellationToken); } catch { }
        }
        _voiceSessionId = string.Empty;
        PositionLinkActive = false;
    }

    private string ResolveEnginePath()
    {
        var relative = _instance.Current.Voice.EngineRelativePath;
        // Default relative path used when the instance config leaves it blank.
        if (string.IsNullOrWhiteSpace(relative)) relative = Path.Combine("Voice", "RendavioVoiceEngine", "RendavioVoiceEngine.exe");
        var baseDirectory = AppContext.BaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // Resolved against the parent of the application directory. Example: base C:\App\bin\ is
        // trimmed to C:\App\bin, whose parent C:\App gives
        // C:\App\Voice\RendavioVoiceEngine\RendavioVoiceEngine.exe. With no parent, the base
        // itself is used.
        var bundleDirectory = Directory.GetParent(baseDirectory)?.FullName ?? baseDirectory;
        return Path.GetFullPath(Path.Combine(bundleDirectory, relative));
    }

    private string ResolveEngineLogPath()
    {
        // Only an environment equal to "test", ignoring case, logs under Test; every other value
        // logs under Main.
        var environment = _instance.Current.Instance.Environment.Equals("test", StringComparison.OrdinalIgnoreCase) ? "Test" : "Main";
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuabeRel", "Logs", environment, "voice-engine.log");
    }

    private VoiceOperationResult RecordConnectionFailure(string message)
    {
        // A blank message falls back to a generic text. The stored message then drives the failure
        // branch of UpdateStatus until it is cleared.
        _lastConnectionFailure = string.IsNullOrWhiteSpace(message) ? "Rendavio voice could not connect." : message.Trim();
        VoiceConnected = false;
        PositionLinkActive = false;
        IsTalking = false;
        StatusLabel = "Voice connection failed";
        StatusDetail = _lastConnectionFailure;
        StartupDiagnostics.Write("Voice user-facing failure: " + _lastConnectionFailure);
        return new VoiceOperationResult(false, _lastConnectionFailure);
    }

    private void MarkEngineLost()
    {
        // Resets every engine-derived flag and counter but leaves _lastConnectionFailure and
        // _manualDisconnect as they are, so a recorded failure or manual hold stays visible.
        EngineRunning = false;
        VoiceConnected = false;
        PositionLinkActive = false;
        IsTalking = false;
        IsMuted = false;
        IsDeafened = false;
        MicrophoneReady = false;
        _microphoneTestActive = false;
        ServerSuppressed = false;
        MicFrameRecent = false;
        MicSignalRecent = false;
        TransmitRecent = false;
        ReceiveRecent = false;
        MixedRecent = false;
        CaptureHealthy = false;
        DroppedTransmitFrames = 0;
        QueuedTransmitFrames = 0;
        TransmitError = string.Empty;
        Raise(nameof(MicrophoneTestActive));
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Branches are checked in priority order and the first match sets both texts; nothing is
        // updated after disposal.
        if (_disposed) return;
        if (!_instance.IsValid || !_instance.Current.Hub.VoiceEnabled) { StatusLabel = "Voice unavailable"; StatusDetail = "Rendavio voice is unavailable for this server."; return; }
        if (!ClientAvailable) { StatusLabel = "Voice component required"; StatusDetail = "The Rendavio voice engine is not included in this build."; return; }
        if (!string.IsNullOrWhiteSpace(_lastConnectionFailure) && !VoiceConnected && !IsConnecting)
        {
            StatusLabel = "Voice connection failed";
            StatusDetail = _lastConnectionFailure;
            return;
        }
        // During a connection attempt, the texts set by ConnectAsync and WaitForReadyAsync are
        // left untouched.
        if (IsConnecting) return;
        if (VoiceConnected)
        {
            // Label precedence while connected: speaking, then deafened, then muted, then active.
            StatusLabel = IsTalking ? "Speaking" : IsDeafened ? "Voice deafened" : IsMuted ? "Microphone muted" : "Voice engine active";
            StatusDetail = _microphoneTestActive
                ? "Voice is connected. Live microphone capture is paused while the local microphone test is running."
                : !MicrophoneReady
                    ? PositionLinkActive
                        ? "Rendavio voice and positional audio are ready. No microphone detected; listening only."
                        : "Rendavio voice is connected in listen-only mode; no microphone detected."
                    : PositionLinkActive
                        ? "Rendavio voice and positional audio are ready."
                        : "Rendavio voice is connected.";
            return;
        }
        if (_manualDisconnect)
        {
            StatusLabel = "Voice disconnected";
            StatusDetail = "Press Connect voice when you want to join proximity voice.";
            return;
        }
        if (EngineRunning)
        {
            StatusLabel = "Voice engine ready";
            StatusDetail = "The built-in Rendavio voice engine is running.";
            return;
        }
        if (_state.Authentication?.SignedIn != true)
        {
            StatusLabel = "Sign in for voice";
            StatusDetail = "Sign in with Discord to use Rendavio voice.";
            return;
        }
        if (_state.Authentication?.SteamLinked != true)
        {
            StatusLabel = "Steam link required";
            StatusDetail = "Link your Steam account before connecting voice.";
            return;
        }
        StatusLabel = "Ready to connect";
        StatusDetail = "The built-in Rendavio voice engine is ready.";
    }

    private static string FriendlyStateFailure(string state)
    {
        // Fallback texts for a terminal state that comes without LastError; "failed" and any other
        // state get the generic text.
        if (state.Equals("audio_error", StringComparison.OrdinalIgnoreCase)) return "The selected playback device could not be initialized.";
        if (state.Equals("codec_error", StringComparison.OrdinalIgnoreCase)) return "The Rendavio voice server did not negotiate the required Opus voice codec.";
        return "Rendavio voice could not connect.";
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return;
        // Setting _disposed first stops the loops, UpdateStatus, and new connect, disconnect and
        // microphone-test calls. The maintenance loop then gets up to 500 ms to exit, after which
        // the spatial stream is stopped, the session revoked and the engine process stopped.
        _disposed = true;
        _state.PropertyChanged -= State_PropertyChanged;
        try { _loopCts?.Cancel(); } catch { }
        if (_maintenanceTask is not null)
        {
            try { await _maintenanceTask.WaitAsync(TimeSpan.FromMilliseconds(500), cancellationToken); } catch { }
            _maintenanceTask = null;
        }
        try { await StopSpatialStreamAsync(revokeSession: true, cancellationToken); } catch { }
        try { await _engine.StopAsync(cancellationToken); } catch { }
        try { _loopCts?.Dispose(); } catch { }
        _loopCts = null;
        _engine.Dispose();
    }

    public void Dispose()
    {
        // A repeat call only disposes the engine client again. The first call cancels both loops
        // without waiting for them and makes no hub calls.
        if (_disposed)
        {
            _engine.Dispose();
            return;
        }
        _disposed = true;
        _state.PropertyChanged -= State_PropertyChanged;
        try { _loopCts?.Cancel(); } catch { }
        try { _spatialCts?.Cancel(); } catch { }
        try { _loopCts?.Dispose(); } catch { }
        try { _spatialCts?.Dispose(); } catch { }
        _loopCts = null;
        _spatialCts = null;
        _maintenanceTask = null;
        _spatialTask = null;
        _engine.Dispose();
    }
}
