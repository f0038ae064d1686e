/*
 * Watches for two signs that the machine has come back from an interruption: network availability
 * returning, and a long gap between timer ticks. Either one refreshes app state and then asks the
 * voice and map services to reconnect. Start subscribes to the network event and launches a
 * five-second monitor loop. Both triggers go through QueueRecovery, which uses an interlocked flag
 * so that only one recovery runs at a time. ShutdownAsync or Dispose unsubscribes and cancels the
 * loop, and no recovery is queued after either has run.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRel.Services;

public sealed class RuntimeRecoveryService : IDisposable
{
    private readonly AppStateService _state;
    private readonly VoiceTransportService _voice;
    private readonly MapLocationService _map;
    private CancellationTokenSource? _cts;
    private Task? _monitorTask;
    /// <summary>
    /// Time of the previous monitor tick; a gap far larger than the timer period is read as the
    /// system having been suspended.
    /// </summary>
    private DateTimeOffset _lastTickUtc;
    /// <summary>
    /// 0 when idle and 1 while a recovery is queued or running; it is changed only through
    /// Interlocked and Volatile because the network event thread and the monitor loop can both
    /// trigger recovery.
    /// </summary>
    private int _recoveryQueued;
    private bool _disposed;

    public RuntimeRecoveryService(AppStateService state, VoiceTransportService voice, MapLocationService map)
    {
        _state = state;
        _voice = voice;
        _map = map;
    }

    public void Start()
    {
        // A second call does nothing because _cts is already set, and a call after disposal does
        // nothing either.
        if (_disposed || _cts is not null)
        {
            return;
        }

        // Seeded here so the first tick measures about five seconds rather than the distance from
        // the default value.
        _lastTickUtc = DateTimeOffset.UtcNow;
        _cts = new CancellationTokenSource();
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        _monitorTask = MonitorAsync(_cts.Token);
    }

    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
        {
            QueueRecovery("network connectivity restored");
        }
    }

    private async Task MonitorAsync(CancellationToken cancellationToken)
    {
        try
        {
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                TimeSpan gap = now - _lastTickUtc;
                _lastTickUtc = now;
                // Ticks normally arrive about 5 s apart, so 20 s absorbs ordinary delays; after a
                // 10-minute sleep the next tick sees a gap of about 600 s and triggers recovery.
                if (gap > TimeSpan.FromSeconds(20))
                {
                    QueueRecovery("system resumed");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write($"Runtime recovery monitor stopped: {exception.GetType().Name} 0x{exception.HResult:X8}");
        }
    }

    private void QueueRecovery(string reason)
    {
        // Exchange sets the flag and returns its old value, so a trigger that arrives while a
        // recovery is running sees 1 and is dropped, not queued.
        if (_disposed || Interlocked.Exchange(ref _recoveryQueued, 1) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                StartupDiagnostics.Write($"Runtime recovery triggered: {reason}.");
                // A short settle delay comes first, and the state refresh is awaited so both
                // reconnect requests run after it completes.
                await Task.Delay(500);
                await _state.RefreshAsync();
                _voice.RequestRecoveryReconnect();
                _map.RequestRecoveryReconnect();
            }
            catch (Exception exception)
            {
                StartupDiagnostics.Write($"Runtime recovery failed: {exception.GetType().Name} 0x{exception.HResult:X8}");
            }
            finally
            {
                // Cleared in finally so a failed recovery does not block later triggers.
                Volatile.Write(ref _recoveryQueued, 0);
            }
        });
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        // The fields are swapped to null first, so the locals hold the references this method
        // cancels, waits on and disposes.
        CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
        Task? monitor = Interlocked.Exchange(ref _monitorTask, null);
        try
        {
            cts?.Cancel();
        }
        catch
        {
        }

        if (monitor is not null)
        {
            try
            {
                // Waits at most 500 ms for the loop to see cancellation; a timeout or outer
                // cancellation is swallowed so shutdown continues.
                await monitor.WaitAsync(TimeSpan.FromMilliseconds(500), cancellationToken);
            }
            catch
            {
            }
        }

        cts?.Dispose();
    }

    /// <summary>
    /// Synchronous counterpart of ShutdownAsync that cancels without waiting for the monitor loop;
    /// whichever runs first makes the other a no-op.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }

        _cts?.Dispose();
        _cts = null;
        _monitorTask = null;
    }
}
