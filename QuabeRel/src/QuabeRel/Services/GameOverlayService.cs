/*
 * Polls the foreground window every 250 ms on a DispatcherQueue timer and passes each change to
 * the map windows and the native HUD. It also tracks the switch between edit mode and locked play
 * mode, and starts in locked mode because _editMode begins false. Both switches do nothing when
 * the mode is already set, and raise ModeChanged only after a real change. Lock requests from the
 * map windows go to LockForPlay. Start needs a thread with a DispatcherQueue, such as the UI
 * thread.
 */
using System;
using Microsoft.UI.Dispatching;

namespace QuabeRel.Services;

// Watches whether The Isle is the foreground window and switches the map windows and HUD between edit and locked play mode.
public sealed class GameOverlayService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly MapWindowService _mapWindows;
    private readonly NativePlayOverlayHost _playOverlay;
    private DispatcherQueueTimer? _foregroundTimer;
    private bool _gameForeground;
    private bool _editMode;

    public GameOverlayService(
        SettingsService settings,
        MapLocationService map,
        MapWindowService mapWindows,
        NativePlayOverlayHost playOverlay)
    {
        _settings = settings;
        _mapWindows = mapWindows;
        _playOverlay = playOverlay;
    }

    public bool IsEditMode => _editMode;
    public bool IsPlayLocked => !_editMode;

    public event Action? ModeChanged;

    public void Start()
    {
        // A second Start does nothing.
        if (_foregroundTimer is not null) return;
        _mapWindows.OverlayLockRequested += LockForPlay;
        _foregroundTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _foregroundTimer.Interval = TimeSpan.FromMilliseconds(250);
        _foregroundTimer.Tick += (_, _) => CheckForeground();
        _foregroundTimer.Start();
        // Checks at once so the state does not wait for the first tick.
        CheckForeground();
    }

    private void CheckForeground()
    {
        var foreground = MapWindowService.IsTheIsleForegroundNow();
        // A value is passed on only when it changes. _gameForeground starts false, so if the game
        // is not in the foreground at the first check, nothing is sent.
        if (foreground == _gameForeground) return;
        _gameForeground = foreground;
        _mapWindows.SetGameForeground(foreground);
        _playOverlay.SetGameForeground(foreground);
    }

    public void EnterEditMode()
    {
        if (_editMode) return;
        _editMode = true;
        _mapWindows.SetOverlayEditMode(true);
        _playOverlay.SetEditMode(true);
        ModeChanged?.Invoke();
    }

    public void LockForPlay()
    {
        if (!_editMode) return;
        _editMode = false;
        // The map window saves its compact placement first; the HUD then reads it for the play minimap.
        _mapWindows.SetOverlayEditMode(false);
        _playOverlay.SetEditMode(false);
        // The save is not awaited.
        _ = _settings.SaveAsync();
        ModeChanged?.Invoke();
    }

    public void ApplyCurrentSettings() => _playOverlay.ApplyCurrentSettings();

    public void Dispose()
    {
        // Unsubscribes and stops polling, leaving the current mode as it is.
        _mapWindows.OverlayLockRequested -= LockForPlay;
        _foregroundTimer?.Stop();
        _foregroundTimer = null;
    }
}
