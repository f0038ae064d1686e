/*
 * Keeps one AppSettings instance in memory, loads it from a per-environment JSON file under local
 * application data, and writes it back. Every load and save path runs Normalize, which clamps
 * ranges, fills nulls, runs one-time migrations gated by version fields and cleans up map notes,
 * so readers of Current see repaired values. LoadAsync creates the file on first run by saving
 * defaults. SaveAsync admits one writer at a time and replaces the file through a temporary copy.
 */
using System.IO;
using System.Text.Json;
using QuabeRel.Models;

namespace QuabeRel.Services;

public sealed class SettingsService
{
    /// <summary>
    /// Shared options: indented output for the saved file, and case-insensitive property matching
    /// when reading it back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly InstanceConfigService _instance;
    /// <summary>
    /// Admits one save at a time, so concurrent SaveAsync calls never write the shared ".tmp" file
    /// together.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public AppSettings Current { get; private set; } = new();

    public SettingsService(InstanceConfigService instance)
    {
        _instance = instance;
    }

    public string SettingsPath
    {
        get
        {
            // Recomputed on each access from the instance configuration. The comparison is
            // case-sensitive, so any value other than exactly "main" or "test" (including "Main")
            // lands in an "unknown" folder.
            var environment = _instance.Current.Instance.Environment;
            if (environment != "main" && environment != "test")
            {
                environment = "unknown";
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuabeRel",
                environment,
                "settings.json");
        }
    }

    public async Task LoadAsync()
    {
        try
        {
            // First run: defaults are normalized and persisted so that later runs find a file.
            if (!File.Exists(SettingsPath))
            {
                Normalize(Current);
                await SaveAsync();
                return;
            }

            var json = await File.ReadAllTextAsync(SettingsPath);
            // A JSON document of just null deserializes to null, which falls back to defaults.
            Current = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            Normalize(Current);
        }
        catch
        {
            // Any failure, whether missing permission, malformed JSON or the first-run save
            // throwing, resets Current to normalized defaults instead of surfacing an error.
            Current = new AppSettings();
            Normalize(Current);
        }
    }

    public async Task SaveAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            // Normalizing here means whatever callers changed in Current is clamped before it
            // reaches disk.
            Normalize(Current);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var json = JsonSerializer.Serialize(Current, JsonOptions);
            var tempPath = SettingsPath + ".tmp";
            // Writing a temp file and then moving it over the target leaves the previous
            // settings.json untouched if this write fails.
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, SettingsPath, true);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Repairs settings in place, and a second run changes nothing, so calling it on each load and
    /// save is harmless. Example: InputVolumePercent 200 becomes 150, and NoiseGateThresholdDb -80
    /// becomes -60.
    /// </summary>
    private static void Normalize(AppSettings settings)
    {
        settings.FirstRunSetupVersion = Math.Clamp(settings.FirstRunSetupVersion, 0, 100);
        // Key codes outside 1–255 fall back to 0x56, which is paired with the "V" label on the
        // next line.
        settings.PushToTalkVirtualKey = settings.PushToTalkVirtualKey is >= 1 and <= 255 ? settings.PushToTalkVirtualKey : 0x56;
        settings.PushToTalkKey = string.IsNullOrWhiteSpace(settings.PushToTalkKey) ? "V" : settings.PushToTalkKey.Trim();
        settings.InputDevice ??= "System default";
        settings.OutputDevice ??= "System default";
        settings.InputDeviceId ??= string.Empty;
        settings.OutputDeviceId ??= string.Empty;
        settings.InputVolumePercent = Math.Clamp(settings.InputVolumePercent, 0, 150);
        settings.OutputVolumePercent = Math.Clamp(settings.OutputVolumePercent, 0, 150);
        settings.NoiseGateThresholdDb = Math.Clamp(settings.NoiseGateThresholdDb, -60, -30);
        settings.PushToTalkReleaseDelayMs = Math.Clamp(settings.PushToTalkReleaseDelayMs, 0, 300);

        // Runs once: the version is raised to 1 whether or not the keys were replaced, so a user
        // who later chooses M and N again keeps them.
        if (settings.MapHotkeySettingsVersion < 1)
        {
            // Replace the former M/N defaults with F9/F10 when they were never changed.
            if (settings.MapToggleVirtualKey == (int)'M' && settings.MiniMapToggleVirtualKey == (int)'N')
            {
                settings.MapToggleVirtualKey = 0x78;
                settings.MapToggleKey = "F9";
                settings.MiniMapToggleVirtualKey = 0x79;
                settings.MiniMapToggleKey = "F10";
            }
            settings.MapHotkeySettingsVersion = 1;
        }

        // These range checks run after the migration, so the values it wrote are validated too.
        settings.MapToggleVirtualKey = settings.MapToggleVirtualKey is >= 1 and <= 255 ? settings.MapToggleVirtualKey : 0x78;
        settings.MapToggleKey = string.IsNullOrWhiteSpace(settings.MapToggleKey) ? "F9" : settings.MapToggleKey.Trim();
        settings.MiniMapToggleVirtualKey = settings.MiniMapToggleVirtualKey is >= 1 and <= 255 ? settings.MiniMapToggleVirtualKey : 0x79;
        settings.MiniMapToggleKey = string.IsNullOrWhiteSpace(settings.MiniMapToggleKey) ? "F10" : settings.MiniMapToggleKey.Trim();
        settings.MiniMapZoom = Math.Clamp(settings.MiniMapZoom, 1, 8);
        settings.MiniMapOpacity = Math.Clamp(settings.MiniMapOpacity, 0.35, 1);
        settings.MiniMapWidth = Math.Clamp(settings.MiniMapWidth, 240, 900);
        settings.MiniMapHeight = Math.Clamp(settings.MiniMapHeight, 240, 900);
        settings.MapNotes ??= [];
        // Notes with NaN or infinite coordinates are dropped. Surviving notes are changed in
        // place, then the first note for each exact Id is kept, and only the first 64 remain. A
        // 40-character name is trimmed and cut to its first 32 characters.
        settings.MapNotes = settings.MapNotes
            .Where(note => note is not null && float.IsFinite(note.MapX) && float.IsFinite(note.MapY))
            .Select(note =>
            {
                note.Id = string.IsNullOrWhiteSpace(note.Id) ? Guid.NewGuid().ToString("N") : note.Id.Trim();
                note.Name = string.IsNullOrWhiteSpace(note.Name) ? "Marker" : note.Name.Trim().Substring(0, Math.Min(note.Name.Trim().Length, 32));
                note.Color = NormalizeNoteColor(note.Color);
                note.MapX = Math.Clamp(note.MapX, 0, 1);
                note.MapY = Math.Clamp(note.MapY, 0, 1);
                return note;
            })
            .DistinctBy(note => note.Id, StringComparer.Ordinal)
            .Take(64)
            .ToList();

        // Version 2 copies the single health toggle and HUD position into separate player and
        // PvE-target settings, with the target HUD placed 44 units below the old position. Width
        // example: an old GameHealthHudWidth of 300 gives a target width of 340, while 600 gives
        // 640, which is clamped to 620. The old width is read here before it is clamped below.
        if (settings.GameOverlaySettingsVersion < 2)
        {
            settings.GameOverlayShowPlayerHealth = settings.GameOverlayShowHealth;
            settings.GameOverlayShowPveTargetHealth = settings.GameOverlayShowHealth;
            if (settings.GameHealthHudPositionSaved)
            {
                settings.GamePlayerHealthHudPositionSaved = true;
                settings.GamePlayerHealthHudX = settings.GameHealthHudX;
                settings.GamePlayerHealthHudY = settings.GameHealthHudY;
                settings.GamePveTargetHudPositionSaved = true;
                settings.GamePveTargetHudX = settings.GameHealthHudX;
                settings.GamePveTargetHudY = settings.GameHealthHudY + 44;
            }

            settings.GamePveTargetHudWidth = Math.Clamp(settings.GameHealthHudWidth + 40, 320, 620);
            settings.GameOverlaySettingsVersion = 2;
        }

        settings.GamePlayerHealthOpacity = Math.Clamp(settings.GamePlayerHealthOpacity, 0.35, 1);
        settings.GamePveTargetOpacity = Math.Clamp(settings.GamePveTargetOpacity, 0.35, 1);
        settings.GamePveTargetHudWidth = Math.Clamp(settings.GamePveTargetHudWidth, 320, 620);
        settings.GameHealthHudWidth = Math.Clamp(settings.GameHealthHudWidth, 260, 560);
    }

    /// <summary>
    /// Accepts only "#" followed by six hex digits after trimming, and returns it upper-cased.
    /// Anything else, including blank input, becomes the fixed fallback colour. Example: " #a1b2c3
    /// " becomes "#A1B2C3", and "#abc" gets the fallback.
    /// </summary>
    private static string NormalizeNoteColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "#F2C14E";
        }

        var color = value.Trim();
        return color.Length == 7 && color[0] == '#' && color[1..].All(Uri.IsHexDigit)
            ? color.ToUpperInvariant()
            : "#F2C14E";
    }
}
