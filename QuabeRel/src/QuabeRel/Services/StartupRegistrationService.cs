/*
 * Adds or removes a per-user Windows Run registry value that starts the environment's executable
 * at sign-in, following the StartWithWindows setting. Test and main use different value names and
 * executables, so both can be registered at once. Failures come back as a short error message
 * rather than as exceptions.
 */
using Microsoft.Win32;

namespace QuabeRel.Services;

public sealed class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly InstanceConfigService _instance;
    private readonly SettingsService _settings;

    public StartupRegistrationService(InstanceConfigService instance, SettingsService settings)
    {
        _instance = instance;
        _settings = settings;
    }

    public void EnsureCurrentSetting()
    {
        // The result and error are discarded; this only brings the registry in line with the saved
        // setting.
        _ = TrySetEnabled(_settings.Current.StartWithWindows, out _);
    }

    public bool TrySetEnabled(bool enabled, out string error)
    {
        error = string.Empty;
        try
        {
            if (!_instance.IsValid)
            {
                error = "QuabeRel is not ready.";
                return false;
            }

            // CreateSubKey opens the key if it already exists.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key is null)
            {
                error = "Windows startup settings are unavailable.";
                return false;
            }

            var valueName = GetValueName();
            if (!enabled)
            {
                // Disabling succeeds even when no value exists, and it does not check for the
                // launcher.
                key.DeleteValue(valueName, throwOnMissingValue: false);
                return true;
            }

            var launcherPath = GetLauncherPath();
            if (!File.Exists(launcherPath))
            {
                error = "QuabeRel launcher was not found.";
                return false;
            }

            // The path is quoted so that a path containing spaces is read as one command.
            key.SetValue(valueName, Quote(launcherPath), RegistryValueKind.String);
            return true;
        }
        catch
        {
            // Also catches the exceptions thrown by GetLauncherPath and reports them with this
            // generic message.
            error = "Windows startup settings could not be updated.";
            return false;
        }
    }

    private string GetValueName() =>
        _instance.Current.Instance.Environment.Equals("test", StringComparison.OrdinalIgnoreCase)
            ? "QuabeRelTest"
            : "QuabeRel";

    private string GetLauncherPath()
    {
        // The launcher sits in the parent of the folder holding the config file. For a config at
        // A\B\config.json, the result is A\QuabeRelTest.exe or A\QuabeRel.exe.
        var programRoot = Directory.GetParent(Path.GetDirectoryName(_instance.ConfigPath)
                ?? throw new InvalidOperationException("QuabeRel config location is unavailable."))?.FullName
            ?? throw new InvalidOperationException("QuabeRel folder is unavailable.");
        var fileName = _instance.Current.Instance.Environment.Equals("test", StringComparison.OrdinalIgnoreCase)
            ? "QuabeRelTest.exe"
            : "QuabeRel.exe";
        return Path.Combine(programRoot, fileName);
    }

    /// <summary>
    /// Embedded double quotes are escaped with a backslash.
    /// </summary>
    private static string Quote(string path) => "\"" + path.Replace("\"", "\\\"") + "\"";
}
