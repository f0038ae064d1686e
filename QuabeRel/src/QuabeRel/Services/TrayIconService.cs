using System;
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace QuabeRel.Services;

// With MinimizeToTray, closing the main window hides it to the notification area; the tray icon reopens it or exits.
public sealed class TrayIconService : IDisposable
{
    private const int IdiApplication = 32512;

    private readonly SettingsService _settings;
    private readonly InstanceConfigService _instance;
    private Window? _window;
    private TrayIconWithContextMenu? _icon;
    private bool _exiting;

    public TrayIconService(SettingsService settings, InstanceConfigService instance)
    {
        _settings = settings;
        _instance = instance;
    }

    public void Attach(Window window)
    {
        _window = window;
        window.AppWindow.Closing += AppWindow_Closing;
        ApplyCurrentSetting();
    }

    public void ApplyCurrentSetting()
    {
        if (_window is null) return;
        try
        {
            if (_settings.Current.MinimizeToTray) EnsureIcon();
            else RemoveIcon();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Tray icon update failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
        }
    }

    private void EnsureIcon()
    {
        if (_icon is not null) return;
        var instance = _instance.Current.Instance;
        _icon = new TrayIconWithContextMenu($"QuabeRel.{instance.Environment}")
        {
            Icon = NativeMethods.LoadIcon(IntPtr.Zero, IdiApplication),
            ToolTip = $"QuabeRel — {instance.DisplayName}",
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Open QuabeRel", (_, _) => Enqueue(ShowWindow)),
                    new PopupMenuItem("Exit", (_, _) => Enqueue(ExitApplication))
                }
            }
        };
        _icon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            if (args.MouseEvent == MouseEvent.IconLeftMouseUp) Enqueue(ShowWindow);
        };
        _icon.Create();
    }

    private void RemoveIcon()
    {
        _icon?.Dispose();
        _icon = null;
    }

    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_exiting || _icon is null || !_settings.Current.MinimizeToTray) return;
        args.Cancel = true;
        sender.Hide();
        StartupDiagnostics.Write("Main window hidden to the notification area.");
    }

    private void ShowWindow()
    {
        if (_window is null) return;
        _window.AppWindow.Show();
        _window.Activate();
    }

    private void ExitApplication()
    {
        _exiting = true;
        _window?.Close();
    }

    private void Enqueue(Action action) => _window?.DispatcherQueue.TryEnqueue(() => action());

    public void Dispose()
    {
        if (_window is not null) _window.AppWindow.Closing -= AppWindow_Closing;
        RemoveIcon();
        _window = null;
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);
    }
}
