/*
 * Picks an environment from the launcher's own executable name, checks that the runtime executable
 * and that environment's config file exist under the install folder, and starts the runtime with
 * both passed as arguments. Progress and failures are appended to a per-environment log under
 * local app data, which is rotated by size. Any exception ends in a Windows error box and exit
 * code 1. Logging, rotation and the message box swallow their own errors, so they cannot replace
 * the startup failure being reported.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace QuabeRelLauncher;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    [STAThread]
    private static int Main()
    {
        // Declared outside the try so the catch can tell whether enough is known to write a log;
        // both stay null if the failure comes before they are set.
        string? environment = null;
        string? installDirectory = null;

        try
        {
            var processPath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Unable to resolve launcher path.");
            var executableName = Path.GetFileNameWithoutExtension(processPath);

            // The match ignores case, so "quaberelTEST" gives "test"; any other name throws before
            // a log location can be chosen.
            environment = executableName.Equals("QuabeRelTest", StringComparison.OrdinalIgnoreCase)
                ? "test"
                : executableName.Equals("QuabeRel", StringComparison.OrdinalIgnoreCase)
                    ? "main"
                    : throw new InvalidOperationException($"Unknown QuabeRel launcher '{executableName}'. Expected QuabeRel.exe or QuabeRelTest.exe.");

            installDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var runtimePath = Path.Combine(installDirectory, "Runtime", "QuabeRel.exe");
            var instanceConfigPath = Path.Combine(installDirectory, "Config", $"{environment}.json");
            WriteLog(environment, $"Launcher starting. Executable={executableName}.exe");

            if (!File.Exists(runtimePath))
            {
                throw new FileNotFoundException("QuabeRel runtime is missing.", runtimePath);
            }

            if (!File.Exists(instanceConfigPath))
            {
                throw new FileNotFoundException($"QuabeRel {environment.ToUpperInvariant()} config is missing.", instanceConfigPath);
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = runtimePath,
                WorkingDirectory = Path.GetDirectoryName(runtimePath),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("--environment");
            startInfo.ArgumentList.Add(environment);
            startInfo.ArgumentList.Add("--instance-config");
            startInfo.ArgumentList.Add(instanceConfigPath);

            var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Windows did not start the QuabeRel runtime.");

            WriteLog(environment, $"Runtime started. PID={process.Id}");

            // Waits at most 1.5 seconds. If the runtime is still running, or exited with code 0 in
            // that window, the launcher reports success and leaves the runtime running.
            if (process.WaitForExit(1500) && process.ExitCode != 0)
            {
                throw new InvalidOperationException($"QuabeRel runtime exited during startup with code {process.ExitCode}. " +
                                                   $"Check the QuabeRel logs under LocalAppData and Windows Application events.");
            }

            return 0;
        }
        catch (Exception ex)
        {
            // WriteLog needs the environment, so an unknown executable name is shown in the error
            // box without being logged.
            if (!string.IsNullOrWhiteSpace(installDirectory) && !string.IsNullOrWhiteSpace(environment))
            {
                WriteLog(environment, $"STARTUP ERROR: {ex}");
            }

            ShowError($"QuabeRel could not start.\n\n{ex.Message}\n\nRepair or reinstall QuabeRel, then try again.");
            return 1;
        }
    }

    private static void WriteLog(string environment, string message)
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Any environment other than "test" logs into the Main folder.
            var directory = Path.Combine(
                localAppData,
                "QuabeRel",
                "Logs",
                environment == "test" ? "Test" : "Main");
            Directory.CreateDirectory(directory);

            var path = Path.Combine(directory, "launcher.log");
            // Rotation runs before the append, so the current file can grow past the limit by one
            // message before it is rotated.
            RotateLog(path);
            File.AppendAllText(path, $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static void RotateLog(string path)
    {
        try
        {
            const long maxBytes = 2L * 1024L * 1024L;
            const int retainedFiles = 3;
            // The limit is 2 * 1024 * 1024 = 2,097,152 bytes; smaller or absent files are left
            // alone.
            if (!File.Exists(path) || new FileInfo(path).Length < maxBytes)
            {
                return;
            }

            // Runs from the highest index down so each file is moved before its name is reused: .2
            // goes to .3, overwriting the oldest, then .1 goes to .2, then the live log goes to
            // .1.
            for (var index = retainedFiles; index >= 1; index--)
            {
                var source = index == 1 ? path : $"{path}.{index - 1}";
                var target = $"{path}.{index}";
                if (File.Exists(source))
                {
                    File.Move(source, target, overwrite: true);
                }
            }
        }
        catch
        {
        }
    }

    private static void ShowError(string message)
    {
        try
        {
            // A null owner handle gives an unowned box; 0x10 is the Win32 error icon with a single
            // OK button.
            MessageBox(IntPtr.Zero, message, "QuabeRel - Startup Error", 0x00000010);
        }
        catch
        {
        }
    }
}
