using System.Text.Json;
using QuabeRel.Models;

namespace QuabeRel.Services;

/// <summary>
/// The fixed layers of the Gateway map (sanctuaries, migrations, water, caves, area names, ...) from the data file
/// that ships with the app (Assets/GatewayMapData.json), loaded once. The Isle's world X runs down the map image and
/// world Y across it, so a feature's Ry sizes it horizontally and its Rx vertically.
/// </summary>
public static class GatewayMapDataService
{
    private static readonly Lazy<GatewayMapData> Data = new(Load);

    public static IReadOnlyList<GatewayMapFeature> Features => Data.Value.Features;

    public static bool IsVisible(AppSettings settings, string category) => category switch
    {
        "sanctuaries" => settings.MapShowSanctuaries,
        "migrations" => settings.MapShowMigrationZones,
        "patrol_zones" => settings.MapShowPatrolZones,
        "salt_licks" => settings.MapShowSaltLicks,
        "water" => settings.MapShowWaterSources,
        "wallows" => settings.MapShowWallows,
        "landmarks" => settings.MapShowLandmarks,
        "caves" => settings.MapShowCaves,
        "air_currents" => settings.MapShowAirCurrents,
        "updrafts" => settings.MapShowUpdrafts,
        "areas" => settings.MapShowAreaNames,
        _ => false
    };

    public static bool TryWorldToNormalized(double x, double y, out float nx, out float ny)
    {
        GatewayMapBounds bounds = Data.Value.Bounds;
        nx = (float)((y - bounds.MinY) / (bounds.MaxY - bounds.MinY));
        ny = (float)((x - bounds.MinX) / (bounds.MaxX - bounds.MinX));
        return nx is >= 0 and <= 1 && ny is >= 0 and <= 1;
    }

    public static double MapUnitsToPixelsHorizontal(double units, double mapSize) =>
        units / (Data.Value.Bounds.MaxY - Data.Value.Bounds.MinY) * mapSize;

    public static double MapUnitsToPixelsVertical(double units, double mapSize) =>
        units / (Data.Value.Bounds.MaxX - Data.Value.Bounds.MinX) * mapSize;

    private static GatewayMapData Load()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "GatewayMapData.json");
            return JsonSerializer.Deserialize<GatewayMapData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                   ?? new GatewayMapData();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Gateway map data failed to load: {ex.GetType().Name} 0x{ex.HResult:X8}");
            return new GatewayMapData();
        }
    }

    private sealed class GatewayMapData
    {
        public GatewayMapBounds Bounds { get; init; } = new(0, 0, 0, 0);
        public List<GatewayMapFeature> Features { get; init; } = [];
    }

    private sealed record GatewayMapBounds(double MinX, double MaxX, double MinY, double MaxY);
}

public sealed class GatewayMapFeature
{
    public string Category { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    /// <summary>circle (Radii), path (Polyline) or point.</summary>
    public string Kind { get; init; } = "point";
    public double X { get; init; }
    public double Y { get; init; }
    public GatewayMapRadii? Radii { get; init; }
    public IReadOnlyList<GatewayMapPoint>? Polyline { get; init; }
}

/// <summary>An ellipse's world radii along X and Y and its rotation in degrees.</summary>
public sealed record GatewayMapRadii(double Rx, double Ry, double Rot);

public sealed record GatewayMapPoint(double X, double Y);
