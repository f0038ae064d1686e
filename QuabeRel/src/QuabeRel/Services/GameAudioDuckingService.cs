/*
 * Writes the per-user Windows communications-ducking value in the registry and remembers what was
 * there before the first write, so it can be put back. ApplyCurrentSettings either writes the
 * fixed value or restores the saved one, depending on AllowGameAudioDucking. Start runs
 * ApplyCurrentSettings, and ShutdownAsync restores. Every registry read and write happens under
 * _gate, and a registry error is only logged, which leaves the current state as it was.
 */
using Microsoft.Win32;

namespace QuabeRel.Services;

// Windows turns other sounds down while a communications stream plays (Sound > Communications).
// Unless AllowGameAudioDucking is on, QuabeRel sets that to "Do nothing" so the game keeps its volume,
// and puts the user's own choice back when it shuts down.
public sealed class GameAudioDuckingService
{
    private const string AudioKeyPath = @"Software\Microsoft\Multimedia\Audio";
    private const string DuckingValueName = "UserDuckingPreference";
    /// <summary>
    /// Written as a DWORD.
    /// </summary>
    private const int DoNothing = 3;

    private readonly SettingsService _settings;
    private readonly object _gate = new();
    /// <summary>
    /// _changed is true from the first write until a successful restore. A null _originalValue
    /// means the value did not exist before.
    /// </summary>
    private bool _changed;
    private object? _originalValue;

    public GameAudioDuckingService(SettingsService settings)
    {
        _settings = settings;
    }

    public void Start() => ApplyCurrentSettings();

    public void ApplyCurrentSettings()
    {
        if (_settings.Current.AllowGameAudioDucking)
        {
            Restore();
            return;
        }

        if (!OperatingSystem.IsWindows()) return;
        lock (_gate)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(AudioKeyPath, writable: true);
                // The original is captured only on the first write, so later writes never record
                // this service's own value as the user's choice.
                if (!_changed)
                {
                    _originalValue = key.GetValue(DuckingValueName);
                    _changed = true;
                }
                key.SetValue(DuckingValueName, DoNothing, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"Game audio ducking could not be disabled: {ex.GetType().Name} 0x{ex.HResult:X8}");
            }
        }
    }

    public Task ShutdownAsync()
    {
        Restore();
        return Task.CompletedTask;
    }

    private void Restore()
    {
        if (!OperatingSystem.IsWindows()) return;
        lock (_gate)
        {
            if (!_changed) return;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(AudioKeyPath, writable: true);
                // If the value did not exist before, it is deleted, which restores its absence.
                if (_originalValue is null) key.DeleteValue(DuckingValueName, throwOnMissingValue: false);
                else key.SetValue(DuckingValueName, _originalValue, RegistryValueKind.DWord);
                // This stays true if the restore fails, so a later call tries again.
                _changed = false;
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"Game audio ducking preference could not be restored: {ex.GetType().Name} 0x{ex.HResult:X8}");
            }
        }
    }
}
