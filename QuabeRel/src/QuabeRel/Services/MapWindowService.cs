/*
 * Runs one map window that switches between a compact minimap and an expanded map, driven by
 * global hotkeys from GlobalPushToTalkService and by calls from the UI. Start must run on the
 * WinUI dispatcher thread. It fixes clashing hotkeys, subscribes to key presses and creates the
 * window lazily through EnsureWindowCreated. Key events are marshalled to the dispatcher and
 * either finish a hotkey capture or toggle a map. The flags _expanded, _editMode,
 * _editPreviewVisible, _gameForeground and MiniMapOpen are shared state that
 * ApplyOverlayPresentation reads to set the window's chrome and visibility and to decide whether
 * the native play overlay shows the minimap. Compact position, size and zoom are written into
 * settings and persisted through a debounced save.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using QuabeRel.Infrastructure;
using WinRT.Interop;

namespace QuabeRel.Services;

/// <summary>
/// Bindable state goes through ObservableObject's SetProperty and Raise. The capture properties are
/// computed and have no setter, so every change to _captureTarget is followed by explicit Raise
/// calls.
/// </summary>
public sealed class MapWindowService : ObservableObject, IDisposable
{
    /// <summary>
    /// Escape is reserved: pressing it during capture cancels the capture, so it can never become a
    /// map hotkey.
    /// </summary>
    private const int VkEscape = 0x1B;

    /// <summary>
    /// Bounds for compact width and height, used when restoring, when saving and as the presenter's
    /// minimum size. For example, a saved width of 1200 restores as 900, and a width of 100
    /// restores as 240.
    /// </summary>
    private const int CompactMinimum = 240;
    private const int CompactMaximum = 900;

    private readonly SettingsService _settings;
    private readonly GlobalPushToTalkService _pushToTalk;
    private readonly NativePlayOverlayHost _playOverlay;

    private DispatcherQueue? _dispatcher;
    private MapMiniWindow? _mapWindow;
    private AppWindow? _mapAppWindow;
    /// <summary>
    /// Token source of the pending debounced save. Each ScheduleSettingsSave swaps in a new one and
    /// cancels the previous one, so only the last of a burst of changes reaches SaveAsync.
    /// </summary>
    private CancellationTokenSource? _saveCts;

    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Set in Dispose so that window Changed and zoom events fired while closing do not write
    /// settings.
    /// </summary>
    private bool _shuttingDown;

    /// <summary>
    /// Which binding, if any, the next key press will assign.
    /// </summary>
    private HotkeyCaptureTarget _captureTarget = HotkeyCaptureTarget.None;

    private bool _expanded;
    private bool _miniMapOpen;
    private bool _gameForeground;
    private bool _editMode;
    /// <summary>
    /// Temporary visibility of the compact window while in edit mode, kept separate from the
    /// MiniMapOpen toggle.
    /// </summary>
    private bool _editPreviewVisible;

    /// <summary>
    /// These defaults are replaced in Start by names built from the saved virtual keys.
    /// </summary>
    private string _mapKeyLabel = "F9";
    private string _miniMapKeyLabel = "F10";
    private string _bindingStatus = "Expanded map: F9 • Minimap: F10";

    private enum HotkeyCaptureTarget
    {
        None,
        ExpandedMap,
        MiniMap
    }

    /// <summary>
    /// Only stores dependencies; nothing runs until Start is called on the UI thread.
    /// </summary>
    public MapWindowService(
        SettingsService settings,
        GlobalPushToTalkService pushToTalk,
        NativePlayOverlayHost playOverlay)
    {
        _settings = settings;
        _pushToTalk = pushToTalk;
        _playOverlay = playOverlay;
    }

    public string MapKeyLabel
    {
        get => _mapKeyLabel;
        private set => SetProperty(ref _mapKeyLabel, value);
    }

    public string BindingStatus
    {
        get => _bindingStatus;
        private set => SetProperty(ref _bindingStatus, value);
    }

    public string MiniMapKeyLabel
    {
        get => _miniMapKeyLabel;
        private set => SetProperty(ref _miniMapKeyLabel, value);
    }

    public bool MiniMapOpen
    {
        get => _miniMapOpen;
        private set => SetProperty(ref _miniMapOpen, value);
    }

    /// <summary>
    /// Derived from _captureTarget, so BeginCapture, CancelKeyCapture and a completed capture raise
    /// all three names themselves.
    /// </summary>
    public bool IsCapturingKey => _captureTarget != HotkeyCaptureTarget.None;
    public bool IsCapturingMapKey => _captureTarget == HotkeyCaptureTarget.ExpandedMap;
    public bool IsCapturingMiniMapKey => _captureTarget == HotkeyCaptureTarget.MiniMap;
    public bool IsExpanded => _expanded;

    /// <summary>
    /// Raised when the map window asks to lock; this service only forwards the request to
    /// subscribers.
    /// </summary>
    public event Action? OverlayLockRequested;

    /// <summary>
    /// Returns at once on a second call or after Dispose. Hotkey conflicts are repaired before the
    /// labels are built, so the labels show the repaired keys.
    /// </summary>
    public void Start()
    {
        if (_disposed || _started)
            return;

        // Throws when called on a thread without a DispatcherQueue. The captured queue is used
        // later to marshal key events onto this thread.
        _dispatcher = DispatcherQueue.GetForCurrentThread()
                      ?? throw new InvalidOperationException("QuabeRel map windows require the WinUI dispatcher thread.");
        _started = true;

        RepairHotkeyConflicts();

        MapKeyLabel = GlobalPushToTalkService.GetBindingName(_settings.Current.MapToggleVirtualKey);
        MiniMapKeyLabel = GlobalPushToTalkService.GetBindingName(_settings.Current.MiniMapToggleVirtualKey);
        BindingStatus = BuildIdleBindingStatus();

        _pushToTalk.KeyboardKeyPressed += PushToTalk_KeyboardKeyPressed;

        // The launch setting decides the initial toggle. The play overlay is told before the
        // window is built, and ApplyOverlayPresentation then sets the window state.
        MiniMapOpen = _settings.Current.MiniMapOpenOnLaunch;
        _playOverlay.SetMiniMapVisible(MiniMapOpen);
        EnsureWindowCreated();
        ApplyOverlayPresentation();
    }

    public void BeginKeyCapture()
    {
        BeginCapture(HotkeyCaptureTarget.ExpandedMap);
    }

    public void BeginMiniMapKeyCapture()
    {
        BeginCapture(HotkeyCaptureTarget.MiniMap);
    }

    /// <summary>
    /// Ignored before Start or after Dispose. Asks the push-to-talk service to hand keys over for
    /// capture, then records the target. The key itself arrives through
    /// HandleKeyboardKeyPressedOnUi.
    /// </summary>
    private void BeginCapture(HotkeyCaptureTarget target)
    {
        if (!_started || _disposed)
            return;

        _pushToTalk.BeginExternalKeyboardCapture();

        _captureTarget = target;
        Raise(nameof(IsCapturingKey));
        Raise(nameof(IsCapturingMapKey));
        Raise(nameof(IsCapturingMiniMapKey));

        BindingStatus = target == HotkeyCaptureTarget.ExpandedMap
            ? "Press a keyboard key for the expanded map. Esc cancels."
            : "Press a keyboard key for the minimap. Esc cancels.";
    }

    /// <summary>
    /// Unlike BeginCapture, this has no started check, so it can be called in any state to end
    /// capture and restore the idle status text.
    /// </summary>
    public void CancelKeyCapture()
    {
        _pushToTalk.EndExternalKeyboardCapture();

        _captureTarget = HotkeyCaptureTarget.None;
        Raise(nameof(IsCapturingKey));
        Raise(nameof(IsCapturingMapKey));
        Raise(nameof(IsCapturingMiniMapKey));
        BindingStatus = BuildIdleBindingStatus();
    }

    /// <summary>
    /// Only enqueues the key. The handling runs on the dispatcher captured in Start, where the
    /// flags are checked again because Dispose may have run in between.
    /// </summary>
    private void PushToTalk_KeyboardKeyPressed(int virtualKey)
    {
        if (_disposed || !_started)
            return;

        var dispatcher = _dispatcher;
        if (dispatcher is null)
            return;

        dispatcher.TryEnqueue(() => HandleKeyboardKeyPressedOnUi(virtualKey));
    }

    /// <summary>
    /// Has two modes. While capturing, the key is validated and assigned to the target binding.
    /// Otherwise it toggles a map, provided the foreground process allows it.
    /// </summary>
    private void HandleKeyboardKeyPressedOnUi(int virtualKey)
    {
        if (_disposed || !_started)
            return;

        if (IsCapturingKey)
        {
            if (virtualKey == VkEscape)
            {
                CancelKeyCapture();
                return;
            }

            // Each rejection keeps capture active and only changes the status text, so the user
            // can press another key. This keeps the push-to-talk, map and minimap keys distinct.
            if (virtualKey == _pushToTalk.VirtualKey)
            {
                BindingStatus = GlobalPushToTalkService.GetBindingName(virtualKey)
                                + " is used by push-to-talk. Choose another key.";
                return;
            }

            if (_captureTarget == HotkeyCaptureTarget.ExpandedMap &&
                virtualKey == _settings.Current.MiniMapToggleVirtualKey)
            {
                BindingStatus = GlobalPushToTalkService.GetBindingName(virtualKey)
                                + " is used by the minimap. Choose another key.";
                return;
            }

            if (_captureTarget == HotkeyCaptureTarget.MiniMap &&
                virtualKey == _settings.Current.MapToggleVirtualKey)
            {
                BindingStatus = GlobalPushToTalkService.GetBindingName(virtualKey)
                                + " is used by the expanded map. Choose another key.";
                return;
            }

            // Both the virtual key and its display name are stored, and the label property follows
            // the stored name.
            if (_captureTarget == HotkeyCaptureTarget.ExpandedMap)
            {
                _settings.Current.MapToggleVirtualKey = virtualKey;
                _settings.Current.MapToggleKey = GlobalPushToTalkService.GetBindingName(virtualKey);
                MapKeyLabel = _settings.Current.MapToggleKey;
            }
            else
            {
                _settings.Current.MiniMapToggleVirtualKey = virtualKey;
                _settings.Current.MiniMapToggleKey = GlobalPushToTalkService.GetBindingName(virtualKey);
                MiniMapKeyLabel = _settings.Current.MiniMapToggleKey;
            }

            // Capture ends only after a valid key is stored. The settings write goes through the
            // debounced save.
            _pushToTalk.EndExternalKeyboardCapture();

            _captureTarget = HotkeyCaptureTarget.None;
            Raise(nameof(IsCapturingKey));
            Raise(nameof(IsCapturingMapKey));
            Raise(nameof(IsCapturingMiniMapKey));
            BindingStatus = BuildIdleBindingStatus();

            ScheduleSettingsSave();
            return;
        }

        // The Map and mini-map hotkeys work while the app is active or The Isle is foreground.
        if (!ShouldHandleGlobalMapKey())
            return;

        // If the game process is foreground outside edit mode, _gameForeground is set at once
        // rather than waiting for SetGameForeground.
        if (virtualKey == _settings.Current.MapToggleVirtualKey)
        {
            if (!_editMode && IsTheIsleForegroundNow())
                _gameForeground = true;
            ToggleExpandedMap(activate: true);
        }
        else if (virtualKey == _settings.Current.MiniMapToggleVirtualKey)
        {
            if (!_editMode)
            {
                // Outside edit mode the minimap hotkey only works while The Isle is foreground.
                if (!IsTheIsleForegroundNow())
                    return;
                _gameForeground = true;
            }

            ToggleMiniMapFromHotkey();
        }
    }

    /// <summary>
    /// Public toggle for non-hotkey callers. It goes through ShowMiniMap and HideMiniMap, which
    /// carry the started and disposed checks.
    /// </summary>
    public void ToggleMiniMap()
    {
        if (MiniMapOpen)
            HideMiniMap();
        else
            ShowMiniMap();
    }

    /// <summary>
    /// Hotkey path that flips the toggle without a started check, since the caller has already made
    /// one. When the minimap opens while collapsed, the compact size, position and zoom are
    /// restored first.
    /// </summary>
    private void ToggleMiniMapFromHotkey()
    {
        MiniMapOpen = !MiniMapOpen;
        EnsureWindowCreated();

        if (_editMode)
            _editPreviewVisible = MiniMapOpen;

        if (!_expanded && MiniMapOpen)
            PrepareCompactMode();

        ApplyOverlayPresentation();
    }

    /// <summary>
    /// Opening while collapsed restores compact placement. Opening while expanded leaves the
    /// expanded window alone, and the play overlay then keeps the minimap hidden because _expanded
    /// is true.
    /// </summary>
    public void ShowMiniMap()
    {
        if (_disposed || !_started)
            return;

        MiniMapOpen = true;
        EnsureWindowCreated();

        if (_editMode)
            _editPreviewVisible = true;
        if (!_expanded)
            PrepareCompactMode();
        ApplyOverlayPresentation();
    }

    /// <summary>
    /// Only clears the toggle and the edit preview. The window is kept, and
    /// ApplyOverlayPresentation decides whether to hide it.
    /// </summary>
    public void HideMiniMap()
    {
        if (_disposed || !_started)
            return;

        MiniMapOpen = false;
        if (_editMode)
            _editPreviewVisible = false;
        ApplyOverlayPresentation();
    }

    public void ToggleExpandedMap() => ToggleExpandedMap(activate: true);

    /// <summary>
    /// Before expanding, the current compact placement is saved if the minimap is open, so
    /// collapsing can return to it.
    /// </summary>
    private void ToggleExpandedMap(bool activate)
    {
        if (_disposed || !_started)
            return;

        EnsureWindowCreated();
        if (!_expanded)
        {
            if (MiniMapOpen)
                SaveCompactPlacement();
            SetExpandedMode(true, activate);
        }
        else
        {
            SetExpandedMode(false, activate);
        }
    }

    /// <summary>
    /// One-way form of the toggle. Calling it while already expanded runs SetExpandedMode again,
    /// which re-centres and activates the window.
    /// </summary>
    public void ShowExpandedMap()
    {
        if (_disposed || !_started)
            return;

        EnsureWindowCreated();
        if (!_expanded && MiniMapOpen)
            SaveCompactPlacement();
        SetExpandedMode(true, activate: true);
    }

    /// <summary>
    /// Repeated calls with the same value return early. The value is forwarded to the play overlay
    /// before the presentation is applied again.
    /// </summary>
    public void SetGameForeground(bool isForeground)
    {
        if (_disposed || !_started || _gameForeground == isForeground)
            return;

        _gameForeground = isForeground;
        _playOverlay.SetGameForeground(isForeground);
        ApplyOverlayPresentation();
    }

    /// <summary>
    /// Entering edit mode turns on a compact preview and, if the map was expanded, collapses it
    /// directly so placement and zoom come back from settings. Leaving edit mode saves the compact
    /// geometry the user may have dragged, before the flag is cleared.
    /// </summary>
    public void SetOverlayEditMode(bool editMode)
    {
        if (_disposed || !_started || _editMode == editMode)
            return;

        EnsureWindowCreated();
        if (editMode)
        {
            _editMode = true;
            _editPreviewVisible = true;
            if (_expanded)
            {
                _expanded = false;
                _mapWindow?.SetExpanded(false);
                RestoreCompactPlacement(_mapAppWindow!);
                _mapWindow?.Surface.SetZoomFactor(_settings.Current.MiniMapZoom, applyToNewGame: false);
                Raise(nameof(IsExpanded));
            }
        }
        else
        {
            if (!_expanded)
                SaveCompactPlacement();
            _editMode = false;
            _editPreviewVisible = false;
        }

        ApplyOverlayPresentation();
    }

    /// <summary>
    /// Applies settings to an existing window: opacity and presentation always, and compact zoom
    /// only while collapsed, so an expanded view's zoom is not replaced.
    /// </summary>
    public void ApplyCurrentSettings()
    {
        if (!_started || _disposed)
            return;

        EnsureWindowCreated();
        _playOverlay.ApplyCurrentSettings();

        if (_mapWindow is not null)
        {
            _mapWindow.SetContentOpacity(_settings.Current.MiniMapOpacity);
            _mapWindow.Surface.RefreshPresentation();
            if (!_expanded)
                _mapWindow.Surface.SetZoomFactor(_settings.Current.MiniMapZoom, applyToNewGame: false);
        }
        if (_mapAppWindow is not null)
            ApplyOverlayPresentation();
    }

    /// <summary>
    /// Creates the single window lazily; while it exists, later calls return at once. Placement
    /// comes from settings.
    /// </summary>
    private void EnsureWindowCreated()
    {
        if (_mapWindow is not null || _disposed || !_started)
            return;

        var window = new MapMiniWindow();
        _mapWindow = window;

        window.Closed += MapWindow_Closed;
        window.ToggleExpandedRequested += MapWindow_ToggleExpandedRequested;
        window.LockRequested += MapWindow_LockRequested;
        window.CloseRequested += MapWindow_CloseRequested;
        window.Surface.ZoomChanged += MiniMap_ZoomChanged;

        // GetAppWindow throws while the window has no native handle. Activating creates one, and a
        // second failure propagates to the caller.
        try
        {
            _mapAppWindow = GetAppWindow(window);
        }
        catch
        {
            // The map window needs a native handle before it can be configured.
            window.Activate();
            _mapAppWindow = GetAppWindow(window);
        }

        // Configuration, opacity, compact mode, placement and zoom are all set before the window
        // is first presented.
        ConfigureMapWindow(_mapAppWindow);
        window.SetContentOpacity(_settings.Current.MiniMapOpacity);
        window.SetExpanded(false);
        RestoreCompactPlacement(_mapAppWindow);
        window.Surface.SetZoomFactor(_settings.Current.MiniMapZoom, applyToNewGame: false);
        ApplyOverlayPresentation();
        // The window is left hidden after creation even if Activate or ApplyOverlayPresentation
        // showed it. Every caller of this method applies the presentation again afterwards.
        try { _mapAppWindow.Hide(); } catch { }
    }

    /// <summary>
    /// Brings the window to compact form by collapsing it if needed and restoring placement and
    /// zoom from settings, without changing visibility.
    /// </summary>
    private void PrepareCompactMode()
    {
        if (_mapWindow is null || _mapAppWindow is null)
            return;

        if (_expanded)
        {
            _expanded = false;
            _mapWindow.SetExpanded(false);
            Raise(nameof(IsExpanded));
        }
        RestoreCompactPlacement(_mapAppWindow);
        _mapWindow.Surface.SetZoomFactor(_settings.Current.MiniMapZoom, applyToNewGame: false);
    }

    /// <summary>
    /// Central switch between modes. The play overlay is updated first, then the geometry:
    /// expanding re-centres on the current display, and collapsing restores the saved compact
    /// placement and zoom.
    /// </summary>
    private void SetExpandedMode(bool expanded, bool activate)
    {
        if (_mapWindow is null || _mapAppWindow is null)
            return;

        _expanded = expanded;

        _mapWindow.SetExpanded(expanded);
        _playOverlay.SetMiniMapVisible(MiniMapOpen && !_expanded);

        if (expanded)
        {
            ResizeExpanded(_mapAppWindow);
        }
        else
        {
            RestoreCompactPlacement(_mapAppWindow);
            _mapWindow.Surface.SetZoomFactor(_settings.Current.MiniMapZoom, applyToNewGame: false);
        }

        ApplyOverlayPresentation();

        // Expanding with activate focuses the window. Otherwise the window is shown without focus
        // when expanded, or when an edit preview should be visible. A collapsed window outside
        // edit mode stays hidden, as ApplyOverlayPresentation left it.
        if (_expanded && activate)
        {
            _mapWindow.Activate();
        }
        else if (_expanded || (_editMode && ShouldMapBeVisible()))
        {
            _mapAppWindow.Show(activateWindow: false);
        }

        Raise(nameof(IsExpanded));
    }

    /// <summary>
    /// Makes the window borderless, fixed-size and absent from the task switcher.
    /// ApplyOverlayPresentation later changes the border and resizability per mode. Failures are
    /// logged, not rethrown.
    /// </summary>
    private void ConfigureMapWindow(AppWindow appWindow)
    {
        try
        {
            appWindow.IsShownInSwitchers = false;

            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.SetBorderAndTitleBar(false, false);
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
                presenter.IsAlwaysOnTop = _settings.Current.MiniMapAlwaysOnTop;
                presenter.PreferredMinimumWidth = CompactMinimum;
                presenter.PreferredMinimumHeight = CompactMinimum;
            }

            // Placement tracking starts here, but MapAppWindow_Changed records only changes made
            // to the compact window in edit mode.
            appWindow.Changed += MapAppWindow_Changed;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Map window configuration failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
        }
    }

    /// <summary>
    /// The size is clamped to the compact range first. The position is applied only if one was
    /// saved, and it is clamped into the work area of the display nearest the saved point. For
    /// example, a work area at X 0 that is 1920 wide, with a window 300 wide, gives maxX 1620, so a
    /// saved X of 1800 becomes 1620. If the window is wider than the work area, maxX equals work.X.
    /// </summary>
    private void RestoreCompactPlacement(AppWindow appWindow)
    {
        var width = Math.Clamp(_settings.Current.MiniMapWidth, CompactMinimum, CompactMaximum);
        var height = Math.Clamp(_settings.Current.MiniMapHeight, CompactMinimum, CompactMaximum);
        appWindow.Resize(new global::Windows.Graphics.SizeInt32(width, height));

        if (!_settings.Current.MiniMapPositionSaved)
            return;

        var point = new global::Windows.Graphics.PointInt32(_settings.Current.MiniMapX, _settings.Current.MiniMapY);
        var display = DisplayArea.GetFromPoint(point, DisplayAreaFallback.Nearest);
        var work = display.WorkArea;
        var maxX = work.X + Math.Max(0, work.Width - width);
        var maxY = work.Y + Math.Max(0, work.Height - height);

        appWindow.Move(new global::Windows.Graphics.PointInt32(
            Math.Clamp(point.X, work.X, maxX),
            Math.Clamp(point.Y, work.Y, maxY)));
    }

    /// <summary>
    /// The window takes 72% of the work area's width and 80% of its height, at least 760 by 620,
    /// and is otherwise capped at 80 px smaller than the work area, then centred. A 1920 by 1040
    /// work area gives width 1382, height 832, x 269 and y 104. An 800 by 600 work area gives 760
    /// by 620 because the minimums win, with x 20 and y 0, since the negative offset is clamped to
    /// zero.
    /// </summary>
    private static void ResizeExpanded(AppWindow appWindow)
    {
        // The expanded map should remain anchored around the compact view's current display, instead of jumping to
        // a remembered position from another monitor configuration.
        var centre = new global::Windows.Graphics.PointInt32(
            appWindow.Position.X + Math.Max(1, appWindow.Size.Width / 2),
            appWindow.Position.Y + Math.Max(1, appWindow.Size.Height / 2));
        // Each half-size term is at least 1, so even a zero-sized window yields a point past its
        // corner. Nearest picks a display even when that point is off-screen.
        var display = DisplayArea.GetFromPoint(centre, DisplayAreaFallback.Nearest);
        var work = display.WorkArea;

        var width = Math.Clamp((int)(work.Width * 0.72), 760, Math.Max(760, work.Width - 80));
        var height = Math.Clamp((int)(work.Height * 0.80), 620, Math.Max(620, work.Height - 80));
        var x = work.X + Math.Max(0, (work.Width - width) / 2);
        var y = work.Y + Math.Max(0, (work.Height - height) / 2);

        appWindow.Resize(new global::Windows.Graphics.SizeInt32(width, height));
        appWindow.Move(new global::Windows.Graphics.PointInt32(x, y));
    }

    /// <summary>
    /// Applies the always-on-top setting again on each presentation change; presenter errors are
    /// ignored.
    /// </summary>
    private void ApplyAlwaysOnTop(AppWindow appWindow)
    {
        try
        {
            if (appWindow.Presenter is OverlappedPresenter presenter)
                presenter.IsAlwaysOnTop = _settings.Current.MiniMapAlwaysOnTop;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Expanded always wins. In edit mode the preview flag decides. Otherwise the compact map needs
    /// both the game in the foreground and the toggle on.
    /// </summary>
    private bool ShouldMapBeVisible()
    {
        if (_expanded)
            return true;
        if (_editMode)
            return _editPreviewVisible;
        return _gameForeground && MiniMapOpen;
    }

    /// <summary>
    /// Three cases, and nothing happens until both window objects exist. Expanded shows a bordered,
    /// fixed-size window out of locked overlay mode. Collapsed outside edit mode hides the window,
    /// leaving the compact minimap to the play overlay. Collapsed in edit mode shows a bordered,
    /// resizable window when ShouldMapBeVisible allows it.
    /// </summary>
    private void ApplyOverlayPresentation()
    {
        if (_mapWindow is null || _mapAppWindow is null)
            return;

        // In edit mode, the compact map becomes a movable utility window even before The Isle is foregrounded.
        // The toggle itself remains the canonical on/off setting; this is only a temporary editing preview.
        _playOverlay.SetMiniMapVisible(MiniMapOpen && !_expanded);
        if (_expanded)
        {
            _mapWindow.SetLockedOverlayMode(false);
            ApplyAlwaysOnTop(_mapAppWindow);
            try
            {
                if (_mapAppWindow.Presenter is OverlappedPresenter presenter)
                {
                    presenter.SetBorderAndTitleBar(true, false);
                    presenter.IsResizable = false;
                }

                _mapAppWindow.Show(activateWindow: false);
            }
            catch
            {
            }

            return;
        }

        if (!_editMode)
        {
            try
            {
                if (_mapAppWindow.IsVisible)
                    _mapAppWindow.Hide();
            }
            catch
            {
            }
            return;
        }

        _mapWindow.SetLockedOverlayMode(false);
        ApplyAlwaysOnTop(_mapAppWindow);
        try
        {
            if (_mapAppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.SetBorderAndTitleBar(true, false);
                presenter.IsResizable = true;
            }

            if (ShouldMapBeVisible())
                _mapAppWindow.Show(activateWindow: false);
            else if (_mapAppWindow.IsVisible)
                _mapAppWindow.Hide();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ignored while expanded, outside edit mode or during shutdown, so only user moves and resizes
    /// of the compact preview are saved. A move and a resize in one event schedule a single save.
    /// </summary>
    private void MapAppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (_shuttingDown || _mapWindow is null || _expanded || !_editMode)
            return;

        if (args.DidPositionChange)
        {
            _settings.Current.MiniMapPositionSaved = true;
            _settings.Current.MiniMapX = sender.Position.X;
            _settings.Current.MiniMapY = sender.Position.Y;
        }

        if (args.DidSizeChange)
        {
            _settings.Current.MiniMapWidth = Math.Clamp(sender.Size.Width, CompactMinimum, CompactMaximum);
            _settings.Current.MiniMapHeight = Math.Clamp(sender.Size.Height, CompactMinimum, CompactMaximum);
        }

        if (args.DidPositionChange || args.DidSizeChange)
            ScheduleSettingsSave();
    }

    /// <summary>
    /// Copies the live compact geometry into settings; for example, a window 1000 wide is stored as
    /// 900.
    /// </summary>
    private void SaveCompactPlacement()
    {
        // Never persist the expanded full-screen geometry as compact-map placement.
        if (_mapAppWindow is null || _expanded)
            return;

        _settings.Current.MiniMapPositionSaved = true;
        _settings.Current.MiniMapX = _mapAppWindow.Position.X;
        _settings.Current.MiniMapY = _mapAppWindow.Position.Y;
        _settings.Current.MiniMapWidth = Math.Clamp(_mapAppWindow.Size.Width, CompactMinimum, CompactMaximum);
        _settings.Current.MiniMapHeight = Math.Clamp(_mapAppWindow.Size.Height, CompactMinimum, CompactMaximum);
        ScheduleSettingsSave();
    }

    /// <summary>
    /// Zoom changes while expanded are never saved. Compact zoom is clamped to the range 1 to 8, so
    /// a zoom of 12 is stored as 8.
    /// </summary>
    private void MiniMap_ZoomChanged(double zoom)
    {
        if (_shuttingDown || _expanded)
            return;

        _settings.Current.MiniMapZoom = Math.Clamp(zoom, 1.0, 8.0);
        ScheduleSettingsSave();
    }

    private void MapWindow_ToggleExpandedRequested() => ToggleExpandedMap(activate: true);

    private void MapWindow_LockRequested() => OverlayLockRequested?.Invoke();

    /// <summary>
    /// The window's close request only hides it. The toggle and preview are switched off and an
    /// expanded map collapses, but the window object is kept for reuse.
    /// </summary>
    private void MapWindow_CloseRequested()
    {
        MiniMapOpen = false;
        _editPreviewVisible = false;
        if (_expanded)
        {
            _expanded = false;
            _mapWindow?.SetExpanded(false);
            Raise(nameof(IsExpanded));
        }
        ApplyOverlayPresentation();
    }

    /// <summary>
    /// Handles an actual window close. Handlers are detached and both references cleared, so the
    /// next EnsureWindowCreated builds a new window.
    /// </summary>
    private void MapWindow_Closed(object sender, WindowEventArgs args)
    {
        if (_mapWindow is not null)
        {
            _mapWindow.Surface.ZoomChanged -= MiniMap_ZoomChanged;
            _mapWindow.ToggleExpandedRequested -= MapWindow_ToggleExpandedRequested;
            _mapWindow.LockRequested -= MapWindow_LockRequested;
            _mapWindow.CloseRequested -= MapWindow_CloseRequested;
            _mapWindow.Closed -= MapWindow_Closed;
        }

        if (_mapAppWindow is not null)
            _mapAppWindow.Changed -= MapAppWindow_Changed;

        _mapWindow = null;
        _mapAppWindow = null;
        _expanded = false;
        MiniMapOpen = false;
        Raise(nameof(IsExpanded));
    }

    /// <summary>
    /// Returns true only when the foreground window's process name contains TheIsle, ignoring case.
    /// A zero window handle, a zero process id or any exception, such as the process exiting
    /// between the calls, gives false.
    /// </summary>
    internal static bool IsTheIsleForegroundNow()
    {
        try
        {
            var foreground = NativeMethods.GetForegroundWindow();
            if (foreground == 0)
                return false;

            _ = NativeMethods.GetWindowThreadProcessId(foreground, out var processId);
            if (processId == 0)
                return false;

            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            return process.ProcessName.Contains("TheIsle", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same lookup as IsTheIsleForegroundNow, but it also accepts this app's own process name
    /// exactly, so hotkeys work while the app itself has focus.
    /// </summary>
    private static bool ShouldHandleGlobalMapKey()
    {
        try
        {
            var foreground = NativeMethods.GetForegroundWindow();
            if (foreground == 0)
                return false;

            _ = NativeMethods.GetWindowThreadProcessId(foreground, out var processId);
            if (processId == 0)
                return false;

            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            var name = process.ProcessName;
            return name.Equals("QuabeRel", StringComparison.OrdinalIgnoreCase)
                   || name.Contains("TheIsle", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Built from the labels, so MapKeyLabel and MiniMapKeyLabel must be set before this is called.
    /// </summary>
    private string BuildIdleBindingStatus()
        => $"Expanded map: {MapKeyLabel} • Minimap: {MiniMapKeyLabel}";

    /// <summary>
    /// Keeps the push-to-talk, map and minimap keys distinct, in that order of priority. The
    /// push-to-talk key is never changed, the map key is checked next, and the minimap key is
    /// checked against both. For example, if the map key equals the push-to-talk key and so does
    /// the first preferred code, the map gets the next preferred code. Settings are saved only if
    /// something changed.
    /// </summary>
    private void RepairHotkeyConflicts()
    {
        var repaired = false;
        var used = new System.Collections.Generic.HashSet<int> { _pushToTalk.VirtualKey };

        if (!used.Add(_settings.Current.MapToggleVirtualKey))
        {
            _settings.Current.MapToggleVirtualKey = FindAvailableHotkey(used, 0x78, 0x77, 0x76);
            _settings.Current.MapToggleKey = GlobalPushToTalkService.GetBindingName(_settings.Current.MapToggleVirtualKey);
            used.Add(_settings.Current.MapToggleVirtualKey);
            repaired = true;
        }

        if (!used.Add(_settings.Current.MiniMapToggleVirtualKey))
        {
            _settings.Current.MiniMapToggleVirtualKey = FindAvailableHotkey(used, 0x79, 0x77, 0x76);
            _settings.Current.MiniMapToggleKey = GlobalPushToTalkService.GetBindingName(_settings.Current.MiniMapToggleVirtualKey);
            repaired = true;
        }

        if (repaired)
            ScheduleSettingsSave();
    }

    /// <summary>
    /// Returns the first candidate not in used: the preferred codes in order, then 0x70 to 0x87,
    /// then 0x30 to 0x5A. If every one is taken it returns 0x79 without checking it. The caller
    /// adds the result to used itself.
    /// </summary>
    private static int FindAvailableHotkey(System.Collections.Generic.HashSet<int> used, params int[] preferred)
    {
        foreach (var key in preferred)
        {
            if (!used.Contains(key))
                return key;
        }

        // Prefer F-keys, then digits and letters.
        for (var key = 0x70; key <= 0x87; key++)
        {
            if (!used.Contains(key))
                return key;
        }

        for (var key = 0x30; key <= 0x5A; key++)
        {
            if (!used.Contains(key))
                return key;
        }

        return 0x79;
    }

    /// <summary>
    /// Debounce: each call cancels the previous pending save and starts a 300 ms delay, so rapid
    /// drags or zoom steps write settings once. Cancellation and save errors are swallowed inside
    /// the background task.
    /// </summary>
    private void ScheduleSettingsSave()
    {
        if (_shuttingDown || _disposed)
            return;

        var cts = new CancellationTokenSource();
        var token = cts.Token;
        var old = Interlocked.Exchange(ref _saveCts, cts);
        try { old?.Cancel(); } catch { }
        old?.Dispose();

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(300, token);
                await _settings.SaveAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Throws InvalidOperationException while the native handle or AppWindow is not yet available;
    /// EnsureWindowCreated relies on this to retry after Activate.
    /// </summary>
    private static AppWindow GetAppWindow(Window window)
    {
        var hwnd = WindowNative.GetWindowHandle(window);
        if (hwnd == 0)
            throw new InvalidOperationException("Map HWND is not ready.");

        return AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd))
               ?? throw new InvalidOperationException("Map AppWindow is not ready.");
    }

    /// <summary>
    /// Runs once. The flags are set first so late events are ignored. Handlers, including Closed,
    /// are detached before the window is closed, so MapWindow_Closed does not run and the
    /// references are cleared here instead.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _shuttingDown = true;
        _pushToTalk.EndExternalKeyboardCapture();
        _pushToTalk.KeyboardKeyPressed -= PushToTalk_KeyboardKeyPressed;

        // The token only reaches the delay, so this stops a save still waiting out its delay but
        // not one already inside SaveAsync.
        try { _saveCts?.Cancel(); } catch { }
        _saveCts?.Dispose();
        _saveCts = null;

        if (_mapAppWindow is not null)
            _mapAppWindow.Changed -= MapAppWindow_Changed;

        if (_mapWindow is not null)
        {
            _mapWindow.Surface.ZoomChanged -= MiniMap_ZoomChanged;
            _mapWindow.ToggleExpandedRequested -= MapWindow_ToggleExpandedRequested;
            _mapWindow.LockRequested -= MapWindow_LockRequested;
            _mapWindow.CloseRequested -= MapWindow_CloseRequested;
            _mapWindow.Closed -= MapWindow_Closed;

            try { _mapWindow.Close(); } catch { }
        }

        _mapWindow = null;
        _mapAppWindow = null;
        _editMode = false;
        _editPreviewVisible = false;
        _expanded = false;
        MiniMapOpen = false;
    }

    /// <summary>
    /// Win32 imports used to find the process that owns the foreground window.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    }
}
