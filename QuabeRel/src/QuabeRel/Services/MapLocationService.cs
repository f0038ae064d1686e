using System.ComponentModel;
using QuabeRel.Infrastructure;
using QuabeRel.Models;

namespace QuabeRel.Services;

/// <summary>
/// The player's live map position, heading, health and PvE target, and the server's map markers, read from the
/// Hub's map/self stream while signed in. Reconnects with back-off; goes inactive when frames stop or telemetry is stale.
/// </summary>
public sealed class MapLocationService : ObservableObject, IDisposable
{
    private const long StaleAfterMs = 3000;
    private const string SignedOutStatus = "Sign in to show your position on the map.";
    private const string ConnectionLostStatus = "Map connection lost. Reconnecting...";
    private readonly InstanceConfigService _instance;
    private readonly AppStateService _state;
    private readonly IHubApiClient _api;
    private readonly SemaphoreSlim _streamGate = new(1, 1);
    private CancellationTokenSource? _streamCts;
    private Task? _streamTask;
    private long _lastFrameTicks;
    private bool _started;
    private bool _streaming;
    private bool _disposed;
    private float _mapX;
    private float _mapY;
    private float _yawDegrees;
    private bool _positionActive;
    private bool _headingAvailable;
    private bool _connected;
    private bool _healthActive;
    private float _healthPercent;
    private HubPveTargetModel? _pveTarget;
    private IReadOnlyList<HubMapMarkerModel> _markers = [];
    private string _status = "Map not started";

    public MapLocationService(InstanceConfigService instance, AppStateService state, IHubApiClient api)
    {
        _instance = instance;
        _state = state;
        _api = api;
    }

    public float MapX { get => _mapX; private set => SetProperty(ref _mapX, value); }
    public float MapY { get => _mapY; private set => SetProperty(ref _mapY, value); }
    public float YawDegrees { get => _yawDegrees; private set => SetProperty(ref _yawDegrees, value); }
    public bool PositionActive { get => _positionActive; private set => SetProperty(ref _positionActive, value); }
    public bool HeadingAvailable { get => _headingAvailable; private set => SetProperty(ref _headingAvailable, value); }
    public bool Connected { get => _connected; private set => SetProperty(ref _connected, value); }
    public bool HealthActive { get => _healthActive; private set => SetProperty(ref _healthActive, value); }
    public float HealthPercent { get => _healthPercent; private set => SetProperty(ref _healthPercent, value); }
    public HubPveTargetModel? PveTarget { get => _pveTarget; private set => SetProperty(ref _pveTarget, value); }
    public IReadOnlyList<HubMapMarkerModel> Markers { get => _markers; private set => SetProperty(ref _markers, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    private bool SignedIn => _state.Authentication is { SignedIn: true };

    public void Start()
    {
        if (_disposed || _started) return;
        if (!_instance.IsValid || !_instance.Current.Hub.MapEnabled)
        {
            Status = "The map is unavailable for this server.";
            return;
        }
        _started = true;
        _state.PropertyChanged += State_PropertyChanged;
        _ = RestartStreamAsync(force: true);
    }

    public void RequestRecoveryReconnect()
    {
        if (_disposed || !_started) return;
        _ = RestartStreamAsync(force: true);
    }

    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppStateService.Authentication) && SignedIn != _streaming)
        {
            _ = RestartStreamAsync(force: false);
        }
    }

    private async Task RestartStreamAsync(bool force)
    {
        await _streamGate.WaitAsync();
        try
        {
            bool run = !_disposed && SignedIn;
            if (!force && run == _streaming) return;
            await StopStreamAsync();
            _streaming = run;
            if (!run)
            {
                Status = SignedOutStatus;
                return;
            }
            Status = "Connecting to the Rendavio map...";
            _streamCts = new CancellationTokenSource();
            _streamTask = Task.WhenAll(StreamLoopAsync(_streamCts.Token), WatchFramesAsync(_streamCts.Token));
        }
        finally
        {
            _streamGate.Release();
        }
    }

    private async Task StopStreamAsync(CancellationToken cancellationToken = default)
    {
        var cancellation = _streamCts;
        var task = _streamTask;
        _streamCts = null;
        _streamTask = null;
        try { cancellation?.Cancel(); } catch { }
        if (task is not null)
        {
            try { await task.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken); } catch { }
        }
        cancellation?.Dispose();
        ClearPosition();
    }

    private async Task StreamLoopAsync(CancellationToken cancellationToken)
    {
        var retryDelay = TimeSpan.FromSeconds(1);
        while (!cancellationToken.IsCancellationRequested)
        {
            string? sessionToken = _state.SessionToken;
            if (string.IsNullOrWhiteSpace(sessionToken)) break;
            try
            {
                await foreach (var frame in _api.StreamSelfMapAsync(sessionToken, cancellationToken))
                {
                    ApplyFrame(frame);
                    retryDelay = TimeSpan.FromSeconds(1);
                }
                Status = ConnectionLostStatus;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (HubUnauthorizedException)
            {
                ClearPosition();
                Status = SignedOutStatus;
                break;
            }
            catch (HubMapUnavailableException ex)
            {
                Status = ex.Message;
            }
            catch (Exception ex)
            {
                Status = ConnectionLostStatus;
                StartupDiagnostics.Write($"Map stream interrupted: {ex.GetType().Name} 0x{ex.HResult:X8}");
            }
            ClearPosition();
            try { await Task.Delay(retryDelay, cancellationToken); } catch (OperationCanceledException) { break; }
            retryDelay = TimeSpan.FromSeconds(Math.Min(15, retryDelay.TotalSeconds * 2));
        }
    }

    private async Task WatchFramesAsync(CancellationToken cancellationToken)
    {
        try
        {
            using PeriodicTimer timer = new(TimeSpan.FromMilliseconds(500));
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                if (PositionActive && Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks) > StaleAfterMs)
                {
                    ClearPosition();
                    Status = "Position updates stopped.";
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ApplyFrame(HubSelfMapFrameModel frame)
    {
        Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
        bool active = frame.Active && frame.TelemetryFresh;
        Connected = true;
        MapX = frame.MapX;
        MapY = frame.MapY;
        YawDegrees = frame.YawDegrees;
        HeadingAvailable = active && frame.HeadingAvailable;
        HealthActive = active && frame.HealthActive;
        HealthPercent = frame.HealthPercent;
        PveTarget = active ? frame.PveTarget : null;
        Markers = frame.TelemetryFresh ? frame.Markers ?? [] : [];
        PositionActive = active;
        Status = !frame.TelemetryFresh ? "Game telemetry is stale."
            : frame.Active ? "Live position" : "Your dinosaur is not in game.";
    }

    private void ClearPosition()
    {
        PositionActive = false;
        HeadingAvailable = false;
        HealthActive = false;
        PveTarget = null;
        Markers = [];
        Connected = false;
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return;
        _disposed = true;
        _state.PropertyChanged -= State_PropertyChanged;
        await _streamGate.WaitAsync(cancellationToken);
        try { await StopStreamAsync(cancellationToken); }
        finally { _streamGate.Release(); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _state.PropertyChanged -= State_PropertyChanged;
        try { _streamCts?.Cancel(); } catch { }
        try { _streamCts?.Dispose(); } catch { }
        _streamCts = null;
        _streamTask = null;
    }
}
