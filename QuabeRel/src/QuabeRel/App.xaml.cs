/*
 * Lets only one process run the app. The constructor tries to take the single-instance guard; if
 * that fails, it marks the process as secondary and skips creating services, so OnLaunched only
 * reports the running copy and exits. The first instance initializes the shared services, opens
 * the main window, attaches the tray and desktop integrations, then starts post-launch work.
 * Closing the window is the shutdown path: it runs service cleanup, releases the guard and exits.
 */
using System;
using System.Threading;
using Microsoft.UI.Xaml;

namespace QuabeRel;

public partial class App : Application
{
    private Window? _window;
    private QuabeRel.Services.SingleInstanceGuard? _singleInstance;
    private bool _secondaryInstance;
    /// <summary>
    /// Stays 0 until shutdown begins, then becomes 1; it is an int so Interlocked.Exchange can
    /// claim it atomically.
    /// </summary>
    private int _shutdownStarted;

    /// <summary>
    /// Stays null in a secondary instance, because the constructor returns before assigning it.
    /// </summary>
    public static QuabeRel.Services.AppServices Services { get; private set; } = null!;

    public App()
    {
        try
        {
            QuabeRel.Services.StartupDiagnostics.Write("App constructor starting.");
            InitializeComponent();
            if (!QuabeRel.Services.SingleInstanceGuard.TryAcquire(out _singleInstance))
            {
                _secondaryInstance = true;
                QuabeRel.Services.StartupDiagnostics.Write("A second QuabeRel instance was blocked.");
                return;
            }
            Services = new QuabeRel.Services.AppServices();
            QuabeRel.Services.StartupDiagnostics.Write("App constructor completed.");
        }
        catch (Exception ex)
        {
            QuabeRel.Services.StartupDiagnostics.ShowFatal("App initialization", ex);
            throw;
        }
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            if (_secondaryInstance)
            {
                QuabeRel.Services.SingleInstanceGuard.ShowAlreadyRunning();
                Exit();
                return;
            }
            QuabeRel.Services.StartupDiagnostics.Write("OnLaunched starting.");
            // The window, tray and integrations are only set up after this await completes.
            await Services.InitializeAsync();
            QuabeRel.Services.StartupDiagnostics.Write("Local services initialized.");
            _window = new MainWindow();
            _window.Closed += Window_Closed;
            QuabeRel.Services.StartupDiagnostics.Write("MainWindow created.");
            _window.Activate();
            Services.Tray.Attach(_window);
            Services.StartDesktopIntegrations();
            if (_window is MainWindow mainWindow) mainWindow.StartPostLaunchWork();
            QuabeRel.Services.StartupDiagnostics.Write("MainWindow activated.");
        }
        catch (Exception ex)
        {
            QuabeRel.Services.StartupDiagnostics.ShowFatal("Application launch", ex);
            Exit();
        }
    }

    public void ShowFirstRunSetup()
    {
        if (_window is MainWindow mainWindow) mainWindow.ShowFirstRunSetup(true);
    }

    public void RequestShutdownForUpdate()
    {
        if (_window != null)
        {
            QuabeRel.Services.StartupDiagnostics.Write("Application shutdown requested for update.");
            // Closing the window goes through Window_Closed, so service shutdown and guard release
            // run before Exit.
            _window.Close();
        }
        else
        {
            Exit();
        }
    }

    private async void Window_Closed(object sender, WindowEventArgs args)
    {
        // Only the first call continues, so ShutdownAsync and Exit run once.
        if (Interlocked.Exchange(ref _shutdownStarted, 1) != 0) return;
        if (_window != null) _window.Closed -= Window_Closed;
        QuabeRel.Services.StartupDiagnostics.Write("Application shutdown requested.");
        try
        {
            await Services.ShutdownAsync();
        }
        catch (Exception ex)
        {
            QuabeRel.Services.StartupDiagnostics.Write($"Application shutdown cleanup failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
        }
        finally
        {
            _window = null;
            // Released in finally so that a later launch can acquire the guard even if cleanup
            // threw.
            _singleInstance?.Dispose();
            _singleInstance = null;
            QuabeRel.Services.StartupDiagnostics.Write("Application shutdown complete.");
            Exit();
        }
    }
}
