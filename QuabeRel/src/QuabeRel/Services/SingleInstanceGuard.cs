/*
 * Allows one running copy per environment by holding a named, session-local mutex whose name
 * embeds "test" or "main", taken from the --environment argument. TryAcquire returns false only
 * when another process already holds the mutex. If creating the mutex fails, it still returns true
 * with a null guard, so startup proceeds without one. The caller keeps the returned guard alive
 * and disposes it to release the mutex.
 */
using System.Runtime.InteropServices;

namespace QuabeRel.Services;

public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private bool _ownsMutex;

    private SingleInstanceGuard(Mutex mutex)
    {
        _mutex = mutex;
        _ownsMutex = true;
    }

    public static bool TryAcquire(out SingleInstanceGuard? guard)
    {
        guard = null;
        // Any value other than "test", or a missing argument, selects "main".
        var environment = ReadArgument("--environment")?.Trim().ToLowerInvariant() == "test" ? "test" : "main";
        var name = @"Local\QuabeRel." + environment + ".SingleInstance";

        try
        {
            // A newly created mutex comes back owned; an existing one does not, so ownership is
            // tested below.
            var mutex = new Mutex(true, name, out var createdNew);
            if (!createdNew)
            {
                try
                {
                    // A zero timeout tests without blocking; false means another process owns the
                    // mutex.
                    if (!mutex.WaitOne(0))
                    {
                        mutex.Dispose();
                        return false;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // The previous process terminated abnormally; this process now owns the guard.
                }
            }

            guard = new SingleInstanceGuard(mutex);
            return true;
        }
        catch (Exception ex)
        {
            // Startup must remain available even if a restricted Windows session cannot issue
            // this optional mutex. The diagnostic is limited to the type and native HRESULT.
            StartupDiagnostics.Write($"Single-instance guard unavailable: {ex.GetType().Name} 0x{ex.HResult:X8}");
            // Returns true while guard is still null.
            return true;
        }
    }

    public static void ShowAlreadyRunning()
    {
        try
        {
            MessageBox(IntPtr.Zero, "QuabeRel is already running. Check the taskbar or system tray.", "QuabeRel", 0x00000040);
        }
        catch
        {
            // No visual affordance is safer than a second startup exception.
        }
    }

    /// <summary>
    /// The release happens once; a repeated Dispose only disposes the handle again.
    /// </summary>
    public void Dispose()
    {
        if (_ownsMutex)
        {
            try { _mutex.ReleaseMutex(); } catch { }
            _ownsMutex = false;
        }

        _mutex.Dispose();
    }

    private static string? ReadArgument(string name)
    {
        var args = Environment.GetCommandLineArgs();
        // Starts at 1 to skip the executable path, and stops one short so a trailing flag with no
        // value is ignored. The first match wins.
        for (var i = 1; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);
}
