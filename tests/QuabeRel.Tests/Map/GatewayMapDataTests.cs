/*
 * Reads the bounds from the shipped Assets/GatewayMapData.json and checks GatewayMapDataService
 * against them. Corners map to 0 and 1, points outside are refused, and the full spans scale to
 * the given pixel size. Every feature must lie within bounds, and AppSettings switches decide
 * which layers are visible.
 */
using System.Text.Json;
using QuabeRel.Models;
using QuabeRel.Services;
using Xunit;

namespace QuabeRel.Tests.Map;

/// <summary>The map layers from the shipped Assets/GatewayMapData.json through GatewayMapDataService.</summary>
public sealed class GatewayMapDataTests
{
    [Fact]
    public void Layers_MapWorldBoundsToMapEdges_RefuseOutside_AndFollowSwitches()
    {
        using var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "GatewayMapData.json")));
        var bounds = data.RootElement.GetProperty("bounds");
        double minX = bounds.GetProperty("minX").GetDouble(), maxX = bounds.GetProperty("maxX").GetDouble();
        double minY = bounds.GetProperty("minY").GetDouble(), maxY = bounds.GetProperty("maxY").GetDouble();

        // World X runs down the map, world Y across it.
        Assert.True(GatewayMapDataService.TryWorldToNormalized(minX, minY, out var nx, out var ny));
        Assert.Equal((0f, 0f), (nx, ny));
        Assert.True(GatewayMapDataService.TryWorldToNormalized(maxX, maxY, out nx, out ny));
        Assert.Equal((1f, 1f), (nx, ny));
        // The corner with the largest world X and the smallest world Y lands at normalized (0, 1).
        Assert.True(GatewayMapDataService.TryWorldToNormalized(maxX, minY, out nx, out ny));
        Assert.Equal((0f, 1f), (nx, ny));
        // One unit past a bound is refused, while the bounds themselves are accepted.
        Assert.False(GatewayMapDataService.TryWorldToNormalized(maxX + 1, minY, out _, out _));
        Assert.False(GatewayMapDataService.TryWorldToNormalized(minX, minY - 1, out _, out _));
        // At size 1024 the Y span fills 1024 horizontal pixels and the X span 1024 vertical
        // pixels, following the swapped axes.
        Assert.Equal((1024.0, 1024.0), (GatewayMapDataService.MapUnitsToPixelsHorizontal(maxY - minY, 1024), GatewayMapDataService.MapUnitsToPixelsVertical(maxX - minX, 1024)));

        Assert.Equal(11, GatewayMapDataService.Features.Select(f => f.Category).Distinct().Count());
        Assert.All(GatewayMapDataService.Features, f => Assert.True(GatewayMapDataService.TryWorldToNormalized(f.X, f.Y, out _, out _), f.Name));
        // The data must contain at least one circle with a positive Ry and one path of two or more
        // points.
        Assert.Contains(GatewayMapDataService.Features, f => f is { Kind: "circle", Radii.Ry: > 0 });
        Assert.Contains(GatewayMapDataService.Features, f => f is { Kind: "path", Polyline.Count: >= 2 });

        // Each category follows its own switch: water is hidden, caves are shown.
        var settings = new AppSettings { MapShowWaterSources = false, MapShowCaves = true };
        Assert.False(GatewayMapDataService.IsVisible(settings, "water"));
        Assert.True(GatewayMapDataService.IsVisible(settings, "caves"));
    }
}
