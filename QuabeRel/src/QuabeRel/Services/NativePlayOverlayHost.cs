using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuabeRel.Controls;
using WinRT.Interop;

namespace QuabeRel.Services;

// The in-game windows shown while The Isle is in front: the play minimap and the player / PvE target health HUDs.
// Locked for play they let the mouse through and never take focus; in edit mode the HUDs get a title bar to be dragged.
public sealed class NativePlayOverlayHost : IDisposable
{
    private const int PlayerHudHeight = 52;
    private const int PveHudHeight = 72;
    private const int ScreenMargin = 24;

    private readonly SettingsService _settings;
    private readonly MapLocationService _map;

    private OverlayWindow? _miniMap;
    private OverlayWindow? _playerHud;
    private OverlayWindow? _pveHud;
    private RendavioMapSurface? _miniMapSurface;
    private TextBlock? _playerHealthText;
    private ProgressBar? _playerHealthBar;
    private TextBlock? _pveNameText;
    private ProgressBar? _pveHealthBar;

    private bool _started;
    private bool _disposed;
    private bool _miniMapVisible;
    private bool _gameForeground;
    private bool _editMode;
    private int _renderQueued;

    public NativePlayOverlayHost(SettingsService settings, MapLocationService map)
    {
        _settings = settings;
        _map = map;
    }

    public void Start()
    {
        if (_started || _disposed)
            return;

        _miniMapSurface = new RendavioMapSurface { FollowPlayer = true };
        _miniMapSurface.SetChromeVisible(false);
        _miniMap = new OverlayWindow("QuabeRel minimap", _miniMapSurface);

        _playerHealthText = new TextBlock { Text = "Health" };
        _playerHealthBar = new ProgressBar { Maximum = 100 };
        _playerHud = new OverlayWindow("QuabeRel health", new StackPanel { Spacing = 4, Children = { _playerHealthText, _playerHealthBar } });

        _pveNameText = new TextBlock { Text = "PvE target", TextTrimming = TextTrimming.CharacterEllipsis };
        _pveHealthBar = new ProgressBar { Maximum = 100 };
        _pveHud = new OverlayWindow("QuabeRel PvE target", new StackPanel { Spacing = 4, Children = { _pveNameText, _pveHealthBar } });

        // Set before ApplyCurrentSettings, which returns early until the host is started.
        _started = true;
        _map.PropertyChanged += Map_PropertyChanged;
        ApplyCurrentSettings();
    }

    public void SetMiniMapVisible(bool visible)
    {
        _miniMapVisible = visible;
        Render();
    }

    public void SetGameForeground(bool isForeground)
    {
        _gameForeground = isForeground;
        Render();
    }

    public void SetEditMode(bool editMode)
    {
        // A repeated call with the same mode does nothing, so positions are saved only on a real
        // switch.
        if (!_started || _disposed || _editMode == editMode)
            return;

        // Leaving edit mode keeps where the user dragged the HUDs. This must run before
        // ApplyCurrentSettings, which would otherwise move them back to the old saved spots.
        if (!editMode)
        {
            var settings = _settings.Current;
            settings.GamePlayerHealthHudPositionSaved = true;
            settings.GamePlayerHealthHudX = _playerHud!.Position.X;
            settings.GamePlayerHealthHudY = _playerHud.Position.Y;
            settings.GamePveTargetHudPositionSaved = true;
            settings.GamePveTargetHudX = _pveHud!.Position.X;
            settings.GamePveTargetHudY = _pveHud.Position.Y;
        }

        _editMode = editMode;
        _playerHud!.SetLocked(!editMode);
        _pveHud!.SetLocked(!editMode);
        ApplyCurrentSettings();
    }

    public void ApplyCurrentSettings()
    {
        if (!_started || _disposed)
            return;

        var settings = _settings.Current;
        var work = DisplayArea.Primary.WorkArea;

        // Unsaved, the minimap goes in the top-right corner, inset by ScreenMargin.
        _miniMap!.Place(
            settings.MiniMapPositionSaved ? settings.MiniMapX : work.X + work.Width - settings.MiniMapWidth - ScreenMargin,
            settings.MiniMapPositionSaved ? settings.MiniMapY : work.Y + ScreenMargin,
            settings.MiniMapWidth,
            settings.MiniMapHeight);
        _miniMap.SetOpacity(settings.MiniMapOpacity);
        _miniMapSurface!.SetZoomFactor(settings.MiniMapZoom);
        _miniMapSurface.RefreshPresentation();

        // While the HUDs are being dragged in edit mode their saved positions are stale: leave them where they are.
        // The HUD heights fit their text (device-independent); positions and widths are screen pixels.
        if (!_editMode)
        {
            // Scale turns the fixed heights into pixels, truncated. At 144 DPI (scale 1.5) the
            // player HUD is 78 px and the PvE HUD 108 px.
            var playerHeight = (int)(PlayerHudHeight * _playerHud!.Scale);
            var pveHeight = (int)(PveHudHeight * _pveHud!.Scale);
            // Unsaved HUDs stack at the bottom left with the player HUD just above the PvE one.
            // With a 1040 px tall work area at y 0 and scale 1.5, the PvE HUD sits at y 908 and
            // the player HUD at y 830.
            _playerHud.Place(
                settings.GamePlayerHealthHudPositionSaved ? settings.GamePlayerHealthHudX : work.X + ScreenMargin,
                settings.GamePlayerHealthHudPositionSaved ? settings.GamePlayerHealthHudY : work.Y + work.Height - pveHeight - playerHeight - ScreenMargin,
                settings.GameHealthHudWidth,
                playerHeight);
            _pveHud.Place(
                settings.GamePveTargetHudPositionSaved ? settings.GamePveTargetHudX : work.X + ScreenMargin,
                settings.GamePveTargetHudPositionSaved ? settings.GamePveTargetHudY : work.Y + work.Height - pveHeight - ScreenMargin,
                settings.GamePveTargetHudWidth,
                pveHeight);
        }
        _playerHud!.SetOpacity(settings.GamePlayerHealthOpacity);
        _pveHud!.SetOpacity(settings.GamePveTargetOpacity);
        Render();
    }

    private void Map_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged can fire in bursts and off the UI thread, so only one render is queued
        // at a time; later changes are folded into it.
        if (Interlocked.Exchange(ref _renderQueued, 1) != 0)
            return;
        _miniMapSurface?.DispatcherQueue.TryEnqueue(() =>
        {
            // The flag is cleared before rendering, so a change that arrives during Render queues
            // another pass and isn't lost.
            Interlocked.Exchange(ref _renderQueued, 0);
            Render();
        });
    }

    private void Render()
    {
        if (!_started || _disposed)
            return;

        var settings = _settings.Current;
        _playerHealthText!.Text = _map.HealthActive ? $"Health {_map.HealthPercent:0}%" : "Health";
        _playerHealthBar!.Value = _map.HealthActive ? _map.HealthPercent : 0;

        var target = _map.PveTarget;
        // A target without a non-blank TargetId counts as no target.
        var hasTarget = target is not null && !string.IsNullOrWhiteSpace(target.TargetId);
        _pveNameText!.Text = hasTarget
            ? $"{target!.Species} • {target.CurrentHealth:0} / {target.MaxHealth:0}"
            : "PvE target";
        _pveHealthBar!.Value = hasTarget ? target!.HealthPercent : 0;

        // The minimap stays hidden in edit mode. The HUDs below show in edit mode even without the
        // game in front, so they can be dragged.
        _miniMap!.SetVisible(_gameForeground && _miniMapVisible && !_editMode);
        _playerHud!.SetVisible(settings.GameOverlayShowPlayerHealth && (_editMode || (_gameForeground && _map.HealthActive)));
        _pveHud!.SetVisible(settings.GameOverlayShowPveTargetHealth && (_editMode || (_gameForeground && hasTarget)));
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Unsubscribe first so no new renders are queued. One already queued returns early because
        // _disposed is set.
        _map.PropertyChanged -= Map_PropertyChanged;
        _miniMap?.Close();
        _playerHud?.Close();
        _pveHud?.Close();
    }

    // One borderless, always-on-top window; locked it is click-through (layered + transparent) and not activated.
    private sealed class OverlayWindow
    {
        private readonly Window _window;
        private readonly AppWindow _appWindow;
        private readonly IntPtr _hwnd;
        private readonly FrameworkElement _content;

        public OverlayWindow(string title, FrameworkElement content)
        {
            _content = content;
            _window = new Window
            {
                Title = title,
                Content = new Border
                {
                    RequestedTheme = ElementTheme.Dark,
                    Background = new SolidColorBrush(ColorHelper.FromArgb(230, 9, 14, 17)),
                    Padding = new Thickness(8),
                    Child = content
                }
            };
            _hwnd = WindowNative.GetWindowHandle(_window);
            _appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(_hwnd));
            _appWindow.IsShownInSwitchers = false;
            if (_appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsAlwaysOnTop = true;
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }
            // New windows start locked, so they never take clicks or focus before the host decides
            // otherwise.
            SetLocked(true);
        }

        public global::Windows.Graphics.PointInt32 Position => _appWindow.Position;

        /// <summary>
        /// 96 DPI is scale 1.0.
        /// </summary>
        public double Scale => NativeMethods.GetDpiForWindow(_hwnd) / 96.0;

        public void Place(int x, int y, int width, int height)
            => _appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, width, height));

        /// <summary>
        /// The clamp keeps an overlay from fading out entirely: 0.1 becomes 0.35 and 1.5 becomes
        /// 1.0.
        /// </summary>
        public void SetOpacity(double opacity) => _content.Opacity = Math.Clamp(opacity, 0.35, 1.0);

        public void SetLocked(bool locked)
        {
            if (_appWindow.Presenter is OverlappedPresenter presenter)
                presenter.SetBorderAndTitleBar(!locked, !locked);

            // Layered and tool-window styles are always kept; locking only adds or removes
            // click-through and no-activate.
            var style = NativeMethods.GetWindowLongPtr(_hwnd, NativeMethods.GwlExStyle) | NativeMethods.WsExLayered | NativeMethods.WsExToolWindow;
            style = locked
                ? style | NativeMethods.WsExTransparent | NativeMethods.WsExNoActivate
                : style & ~(NativeMethods.WsExTransparent | NativeMethods.WsExNoActivate);
            NativeMethods.SetWindowLongPtr(_hwnd, NativeMethods.GwlExStyle, style);
            // A layered window isn't drawn until its attributes are set. Alpha stays at 255, so
            // visible fading comes only from the content opacity.
            NativeMethods.SetLayeredWindowAttributes(_hwnd, 0, 255, NativeMethods.LwaAlpha);
        }

        public void SetVisible(bool visible)
        {
            try
            {
                // Showing without activation keeps keyboard focus on the game. Show and Hide run
                // only when the state actually changes.
                if (visible && !_appWindow.IsVisible)
                    _appWindow.Show(activateWindow: false);
                else if (!visible && _appWindow.IsVisible)
                    _appWindow.Hide();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"Overlay window update failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            }
        }

        public void Close()
        {
            try { _window.Close(); } catch { }
        }
    }

    private static class NativeMethods
    {
        internal const int GwlExStyle = -20;
        internal const nint WsExTransparent = 0x20;
        internal const nint WsExToolWindow = 0x80;
        internal const nint WsExLayered = 0x80000;
        internal const nint WsExNoActivate = 0x08000000;
        internal const uint LwaAlpha = 0x2;

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        internal static extern nint GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        internal static extern nint SetWindowLongPtr(IntPtr hWnd, int nIndex, nint dwNewLong);

        [DllImport("user32.dll")]
        internal static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint crKey, byte bAlpha, uint dwFlags);
    }
}
