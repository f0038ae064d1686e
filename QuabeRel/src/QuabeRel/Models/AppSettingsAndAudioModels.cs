/*
 * Plain settings and audio data types with no logic of their own. AppSettings gathers the user's
 * preferences with their default values, and UserMapNote holds one personal map marker kept in
 * AppSettings.MapNotes. Two immutable records describe an audio device choice and the outcome of
 * an audio test.
 */
using System.Collections.Generic;

namespace QuabeRel.Models;

public sealed class AppSettings
{
    public bool MinimizeToTray { get; set; } = true;
    public int FirstRunSetupVersion { get; set; }

    public bool PushToTalkEnabled { get; set; } = true;
    public string PushToTalkKey { get; set; } = "V";
    /// <summary>
    /// Holds the same key as PushToTalkKey, as a Windows virtual-key code. The two are separate
    /// properties and nothing here keeps them matching; the map and mini-map toggle key pairs below
    /// follow the same pattern.
    /// </summary>
    public int PushToTalkVirtualKey { get; set; } = 0x56; // V
    public bool VoiceAutoConnect { get; set; } = true;
    public bool StartWithWindows { get; set; }

    public string InputDevice { get; set; } = "System default";
    public string OutputDevice { get; set; } = "System default";
    // Windows audio endpoint IDs; the friendly names above are kept alongside them.
    public string InputDeviceId { get; set; } = string.Empty;
    public string OutputDeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Percentages that default to 100; these setters enforce no range.
    /// </summary>
    public int InputVolumePercent { get; set; } = 100;
    public int OutputVolumePercent { get; set; } = 100;
    public bool AllowGameAudioDucking { get; set; }

    // Microphone processing.
    public bool VoiceEnhancementEnabled { get; set; } = true;
    public bool AutomaticMicLevelEnabled { get; set; } = true;
    public bool NoiseGateEnabled { get; set; }
    /// <summary>
    /// Level in decibels, default -48, stored whether or not NoiseGateEnabled is set.
    /// </summary>
    public int NoiseGateThresholdDb { get; set; } = -48;
    public int PushToTalkReleaseDelayMs { get; set; } = 120;

    public bool MiniMapOpenOnLaunch { get; set; }
    public bool MiniMapAlwaysOnTop { get; set; } = true;
    public double MiniMapZoom { get; set; } = 2.5d;
    public double MiniMapOpacity { get; set; } = 0.96d;
    public int MiniMapWidth { get; set; } = 360;
    public int MiniMapHeight { get; set; } = 360;
    // Per-layer map visibility switches.
    public bool MapShowGroupMembers { get; set; } = true;
    public bool MapShowRunner { get; set; } = true;
    public bool MapShowWanted { get; set; } = true;
    public bool MapShowPveAi { get; set; } = true;
    public bool MapShowPveBossArenas { get; set; } = true;
    public bool MapShowPveCalamities { get; set; } = true;
    public bool MapShowPersonalMarkers { get; set; } = true;
    public bool MapShowGroupMemberNames { get; set; }
    public bool MapShowAreaNames { get; set; } = true;
    public bool MapShowSanctuaries { get; set; } = true;
    public bool MapShowMigrationZones { get; set; }
    public bool MapShowPatrolZones { get; set; }
    public bool MapShowSaltLicks { get; set; }
    public bool MapShowWaterSources { get; set; }
    public bool MapShowWallows { get; set; }
    public bool MapShowLandmarks { get; set; }
    public bool MapShowCaves { get; set; }
    public bool MapShowAirCurrents { get; set; }
    public bool MapShowUpdrafts { get; set; }
    /// <summary>
    /// Starts as an empty list so a new instance has no null collection, though the setter accepts
    /// any value.
    /// </summary>
    public List<UserMapNote> MapNotes { get; set; } = new();

    public string MapToggleKey { get; set; } = "F9";
    public int MapToggleVirtualKey { get; set; } = 0x78; // F9
    public string MiniMapToggleKey { get; set; } = "F10";
    public int MiniMapToggleVirtualKey { get; set; } = 0x79; // F10
    /// <summary>
    /// MiniMapX and MiniMapY default to 0, so this flag is what tells a saved position at the
    /// origin apart from no saved position; the HUD PositionSaved flags pair with their coordinates
    /// the same way.
    /// </summary>
    public bool MiniMapPositionSaved { get; set; }
    public int MiniMapX { get; set; }
    public int MiniMapY { get; set; }

    public int MapHotkeySettingsVersion { get; set; }

    // HUD overlay settings.
    public int GameOverlaySettingsVersion { get; set; }
    public bool GameOverlayShowPlayerHealth { get; set; } = true;
    public bool GameOverlayShowPveTargetHealth { get; set; } = true;
    public bool GamePlayerHealthHudPositionSaved { get; set; }
    public int GamePlayerHealthHudX { get; set; }
    public int GamePlayerHealthHudY { get; set; }
    public double GamePlayerHealthOpacity { get; set; } = 0.94d;
    public bool GamePveTargetHudPositionSaved { get; set; }
    public int GamePveTargetHudX { get; set; }
    public int GamePveTargetHudY { get; set; }
    public int GamePveTargetHudWidth { get; set; } = 340;
    public double GamePveTargetOpacity { get; set; } = 0.94d;
    public bool GameOverlayShowHealth { get; set; } = true;
    public bool GameHealthHudPositionSaved { get; set; }
    public int GameHealthHudX { get; set; }
    public int GameHealthHudY { get; set; }
    public int GameHealthHudWidth { get; set; } = 300;
}

public sealed class UserMapNote
{
    /// <summary>
    /// Each new instance gets a fresh GUID written as 32 hexadecimal digits with no hyphens; the
    /// public setter lets a loaded value replace it.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Marker";
    public float MapX { get; set; }
    public float MapY { get; set; }
    public string Color { get; set; } = "#F2C14E";
}

/// <summary>
/// Record equality compares all four values. ToString returns DisplayName, so a list or combo box
/// that renders items by ToString shows the friendly name.
/// </summary>
public sealed record AudioDeviceOption(
    string Id,
    string DisplayName,
    bool Available,
    bool IsSystemDefault)
{
    public override string ToString() => DisplayName;
}

public sealed record AudioTestResult(bool Success, string Message);
