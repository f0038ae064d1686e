/*
 * Checks that SettingsService creates settings.json under the test environment's folder on load
 * and keeps user changes across a save and a reload. It also checks that an old, out-of-range or
 * unreadable file loads as usable values. LoadAsync builds a valid InstanceConfigService from the
 * Config/test.json copied beside the tests, then loads settings from it. The field initializer
 * gives each test a fresh LocalApplicationData folder, so every load reads only what SettingsFile
 * holds.
 */
using QuabeRel.Models;
using QuabeRel.Services;
using Xunit;

namespace QuabeRel.Tests.App;

/// <summary>SettingsService under &lt;LocalAppData&gt;/QuabeRel/&lt;env&gt;/settings.json, for the shipped Config/test.json.</summary>
[Collection(ProcessEnvironment.Name)]
public sealed class SettingsServiceTests
{
    private readonly string _localAppData = ProcessEnvironment.UseFreshLocalAppData();

    /// <summary>
    /// This must match where SettingsService writes for environment test, since the tests plant and
    /// check this file directly.
    /// </summary>
    private string SettingsFile => Path.Combine(_localAppData, "QuabeRel", "test", "settings.json");

    private static async Task<SettingsService> LoadAsync()
    {
        var instance = new InstanceConfigService(["--environment", "test", "--instance-config", Path.Combine(AppContext.BaseDirectory, "Config", "test.json")]);
        await instance.LoadAsync();
        Assert.True(instance.IsValid);
        var settings = new SettingsService(instance);
        await settings.LoadAsync();
        return settings;
    }

    [Fact]
    public async Task SaveThenLoad_KeepsTheUsersSettings()
    {
        var settings = await LoadAsync();
        // Loading alone creates the file, before any save.
        Assert.True(File.Exists(SettingsFile));
        settings.Current.PushToTalkKey = "B";
        settings.Current.PushToTalkVirtualKey = 0x42;
        settings.Current.OutputVolumePercent = 80;
        settings.Current.MapNotes.Add(new UserMapNote { Id = "nest", Name = "Nest", MapX = 0.25f, MapY = 0.75f, Color = "#00FF00" });
        await settings.SaveAsync();

        var reloaded = (await LoadAsync()).Current;
        Assert.Equal(("B", 0x42, 80), (reloaded.PushToTalkKey, reloaded.PushToTalkVirtualKey, reloaded.OutputVolumePercent));
        var note = Assert.Single(reloaded.MapNotes);
        Assert.Equal(("nest", "Nest", 0.25f, 0.75f, "#00FF00"), (note.Id, note.Name, note.MapX, note.MapY, note.Color));
    }

    [Fact]
    public async Task Load_MigratesOldSettings_ClampsValues_AndSurvivesCorruptFile()
    {
        // The old file is written before the first load, so LoadAsync meets the old layout.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        await File.WriteAllTextAsync(SettingsFile, """
            {"MapToggleKey":"M","MapToggleVirtualKey":77,"MiniMapToggleKey":"N","MiniMapToggleVirtualKey":78,
             "GameOverlayShowHealth":false,"GameHealthHudPositionSaved":true,"GameHealthHudX":100,"GameHealthHudY":200,"GameHealthHudWidth":600,
             "InputVolumePercent":400,"NoiseGateThresholdDb":-90,"MiniMapZoom":0,"PushToTalkVirtualKey":999,
             "MapNotes":[{"Id":"a","Name":"  Nest  ","Color":"red","MapX":2,"MapY":0.5},{"Id":"a","MapX":0.1,"MapY":0.1}]}
            """);
        var settings = (await LoadAsync()).Current;
        // The old M/N map keys are expected to move to F9/F10, and the hotkey settings version to
        // become 1.
        Assert.Equal(("F9", 0x78, "F10", 0x79, 1), (settings.MapToggleKey, settings.MapToggleVirtualKey, settings.MiniMapToggleKey, settings.MiniMapToggleVirtualKey, settings.MapHotkeySettingsVersion));
        // The single old GameOverlayShowHealth false turns off both the player and the PvE target
        // overlays.
        Assert.Equal((false, false, 2), (settings.GameOverlayShowPlayerHealth, settings.GameOverlayShowPveTargetHealth, settings.GameOverlaySettingsVersion));
        // The old HUD position becomes the player HUD, and the PvE HUD sits 44 below it (Y 200
        // becomes 244).
        Assert.Equal((true, 100, 200, true, 100, 244), (settings.GamePlayerHealthHudPositionSaved, settings.GamePlayerHealthHudX, settings.GamePlayerHealthHudY, settings.GamePveTargetHudPositionSaved, settings.GamePveTargetHudX, settings.GamePveTargetHudY));
        Assert.Equal((620, 560), (settings.GamePveTargetHudWidth, settings.GameHealthHudWidth));
        // InputVolumePercent 400 clamps to 150, -90 dB clamps to -60, zoom 0 becomes 1, and the
        // key 999 falls back to 0x56.
        Assert.Equal((150, -60, 1d, 0x56), (settings.InputVolumePercent, settings.NoiseGateThresholdDb, settings.MiniMapZoom, settings.PushToTalkVirtualKey));
        // Of the two notes with Id "a" only the first stays. It is trimmed to "Nest", "red" is
        // replaced by the default colour, and MapX 2 clamps to 1.
        var note = Assert.Single(settings.MapNotes);
        Assert.Equal(("a", "Nest", "#F2C14E", 1f), (note.Id, note.Name, note.Color, note.MapX));

        // A file that is not JSON must not fail the load; defaults come back, with
        // InputVolumePercent 100.
        await File.WriteAllTextAsync(SettingsFile, "{ not json");
        Assert.Equal(100, (await LoadAsync()).Current.InputVolumePercent);
    }
}
