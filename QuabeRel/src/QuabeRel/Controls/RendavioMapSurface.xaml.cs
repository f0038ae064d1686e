/*
 * Draws a square map image with overlays stacked on it: static gateway features, server markers,
 * personal notes and a player marker. A single transform pans and zooms the whole stack. Change
 * notifications from the location service are merged into one render queued on the dispatcher,
 * which runs RenderMapState and then ApplyTransform. RenderMapState rebuilds the gateway layer
 * only while a dirty flag is set. It matches server markers and notes to reusable visuals by id.
 * ApplyTransform works out the scale and pan and gives the overlays an inverse scale so they keep
 * a fixed on-screen size. Pointer handlers drive drag panning, wheel zoom and one-shot note
 * placement.
 */
using QuabeRel.Models;
using QuabeRel.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.UI;

namespace QuabeRel.Controls;

public sealed partial class RendavioMapSurface : UserControl
{
    /// <summary>
    /// Side length of the map in canvas units. Normalized positions from 0 to 1 are multiplied by
    /// it, so 0.5 lands at 512.
    /// </summary>
    private const double MapSize = 1024.0;
    private readonly MapLocationService _map;
    private readonly SettingsService _settings;
    /// <summary>
    /// Server marker visuals keyed by marker id. They are reused across renders, so only unseen ids
    /// create elements and ids that drop out are removed.
    /// </summary>
    private readonly Dictionary<string, MapMarkerVisual> _markerVisuals = new(StringComparer.Ordinal);
    /// <summary>
    /// Note visuals keyed by note id, reused and pruned the same way as the marker visuals.
    /// </summary>
    private readonly Dictionary<string, UIElement> _noteVisuals = new(StringComparer.Ordinal);
    /// <summary>
    /// Gateway labels and point markers that ApplyTransform gives an inverse scale. The list is
    /// cleared and refilled whenever the gateway layer is rebuilt.
    /// </summary>
    private readonly List<FrameworkElement> _gatewayScaledVisuals = new();
    /// <summary>
    /// Starts true so the first render builds the gateway layer. Loaded and RefreshPresentation set
    /// it again to force a rebuild from current settings.
    /// </summary>
    private bool _gatewayPresentationDirty = true;
    /// <summary>
    /// Keeps Loaded from adding a second PropertyChanged handler when the control is loaded more
    /// than once.
    /// </summary>
    private bool _subscribed;
    private bool _followPlayer;
    /// <summary>
    /// While false, the next ApplyTransform replaces the pan with a centered one.
    /// </summary>
    private bool _panInitialized;
    private bool _dragging;
    private uint _dragPointerId;
    /// <summary>
    /// Pointer position at drag start. Together with the pan saved at that moment, it lets each
    /// move set the pan from the total offset rather than adding up small steps.
    /// </summary>
    private Point _dragStart;
    private double _dragStartPanX;
    private double _dragStartPanY;
    /// <summary>
    /// Translation in viewport pixels of the map's top-left corner. ClampPan keeps it within range.
    /// </summary>
    private double _panX;
    private double _panY;
    /// <summary>
    /// Flag holding 0 or 1, swapped with Interlocked so a burst of property changes queues only one
    /// render.
    /// </summary>
    private int _renderQueued;
    /// <summary>
    /// One-shot mode. It is cleared after a click that lands inside the map.
    /// </summary>
    private bool _notePlacementMode;

    /// <summary>
    /// Raised with the resulting zoom factor after zoom buttons, wheel input or a SetZoomFactor
    /// call that changes the value.
    /// </summary>
    public event Action<double>? ZoomChanged;
    /// <summary>
    /// Reports the normalized map position, each coordinate from 0 to 1, of a placement click.
    /// </summary>
    public event Action<float, float>? MapPointSelected;

    public RendavioMapSurface()
    {
        InitializeComponent();
        _map = App.Services.Map;
        _settings = App.Services.Settings;
        Loaded += Surface_Loaded;
        Unloaded += Surface_Unloaded;
        SizeChanged += Surface_SizeChanged;
        // Loads the map image once at construction. A missing file leaves the image empty.
        LoadMapImage();
    }

    /// <summary>
    /// Setting this does not check FollowPlayer. Viewport_PointerPressed ignores the mode while the
    /// view follows the player.
    /// </summary>
    public bool NotePlacementMode
    {
        get => _notePlacementMode;
        set => _notePlacementMode = value;
    }

    public bool FollowPlayer
    {
        get => _followPlayer;
        set
        {
            // An unchanged value returns early, so the current pan is not reset.
            if (_followPlayer == value) return;
            _followPlayer = value;
            // Recenter clears the pan. When following is turned off the map centers, and when it
            // is on ApplyTransform puts the player in the middle.
            Recenter();
        }
    }

    /// <summary>
    /// Multiplier applied on top of _fitScale, kept between 1 and 8.
    /// </summary>
    private double _zoomFactor = 1.0;
    /// <summary>
    /// Scale at which the whole map fits the shorter side of the viewport. ApplyTransform
    /// recomputes it.
    /// </summary>
    private double _fitScale = 1.0;

    public double ZoomFactor => _zoomFactor;

    public void SetZoomFactor(double value, bool applyToNewGame = false)
    {
        // Clamps the requested zoom, so 10 becomes 8 and 0.5 becomes 1. A change below 0.0001
        // returns without raising ZoomChanged, which is the case for button clicks at either
        // limit.
        double clamped = Math.Clamp(value, 1.0, 8.0);
        if (Math.Abs(clamped - _zoomFactor) < 0.0001) return;

        // While following, ApplyTransform works out the pan from the player's position, so there
        // is no need to keep a point fixed under the zoom.
        if (FollowPlayer)
        {
            _zoomFactor = clamped;
            ApplyTransform();
        }
        else
        {
            // Zooms around the viewport center so the map point in the middle stays in place.
            ZoomAroundPoint(clamped, new Point(Viewport.ActualWidth / 2.0, Viewport.ActualHeight / 2.0));
        }

        ZoomChanged?.Invoke(_zoomFactor);
    }

    public void Recenter()
    {
        // Clearing the flag makes ApplyTransform center the map, or center on the player while
        // following.
        _panInitialized = false;
        ApplyTransform();
    }

    public void SetChromeVisible(bool visible) =>
        MapControls.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    public void RefreshPresentation()
    {
        // Forces the gateway layer to rebuild, for example after its visibility settings change,
        // before re-rendering everything.
        _gatewayPresentationDirty = true;
        RenderMapState();
        ApplyTransform();
    }

    private void Surface_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribes only once per load. Surface_Unloaded removes the handler so the service does
        // not keep calling an unloaded control.
        if (!_subscribed)
        {
            _map.PropertyChanged += Map_PropertyChanged;
            _subscribed = true;
        }
        // Rebuilds everything on load because map state may have changed while the control was not
        // loaded.
        _gatewayPresentationDirty = true;
        RenderMapState();
        ApplyTransform();
    }

    private void Surface_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed)
        {
            _map.PropertyChanged -= Map_PropertyChanged;
            _subscribed = false;
        }
        // Drops any drag in progress so a later pointer move does not continue it.
        EndDrag();
    }

    private void Surface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Clips the viewport to its new size so a zoomed map does not draw outside the control.
        // Negative sizes are floored at 0.
        Viewport.Clip = new RectangleGeometry
        {
            Rect = new Rect(0, 0, Math.Max(0, e.NewSize.Width), Math.Max(0, e.NewSize.Height))
        };
        // When following or at zoom 1, the pan resets and the view recenters after a resize.
        // Otherwise the user's pan is kept, and ClampPan fits it to the new size.
        if (FollowPlayer || Math.Abs(_zoomFactor - 1.0) < 0.0001) _panInitialized = false;
        ApplyTransform();
    }

    private void Map_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MapLocationService.MapX):
            case nameof(MapLocationService.MapY):
            case nameof(MapLocationService.YawDegrees):
            case nameof(MapLocationService.PositionActive):
            case nameof(MapLocationService.HeadingAvailable):
            case nameof(MapLocationService.Status):
            case nameof(MapLocationService.Connected):
            case nameof(MapLocationService.Markers):
                // Interlocked.Exchange returns the old value, so only the notification that flips
                // 0 to 1 queues work. The others are dropped until that render starts.
                if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
                {
                    // The queued callback runs on the control's dispatcher thread, which owns the
                    // elements being changed.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // Resets the flag before rendering, so changes that arrive during the
                        // render queue one more pass and are not lost.
                        Interlocked.Exchange(ref _renderQueued, 0);
                        RenderMapState();
                        ApplyTransform();
                    });
                }
                break;
        }
    }

    private void RenderMapState()
    {
        // Gateway, marker and note layers render even when no player position is active. Only the
        // player marker is hidden then.
        RenderGatewayMapData();
        RenderAuthorizedMarkers();
        RenderUserNotes();
        if (!_map.PositionActive)
        {
            PlayerMarker.Visibility = Visibility.Collapsed;
            return;
        }

        PlayerMarker.Visibility = Visibility.Visible;
        // Converts the normalized position to canvas units and subtracts 15. For example, MapX
        // 0.25 gives a left of 256 - 15 = 241.
        Canvas.SetLeft(PlayerMarker, _map.MapX * MapSize - 15);
        Canvas.SetTop(PlayerMarker, _map.MapY * MapSize - 15);
        PlayerArrow.Visibility = _map.HeadingAvailable ? Visibility.Visible : Visibility.Collapsed;
        PlayerDot.Visibility = _map.HeadingAvailable ? Visibility.Collapsed : Visibility.Visible;
        if (_map.HeadingAvailable)
            PlayerRotation.Angle = NormalizeAngle(_map.YawDegrees + 90.0);
    }

    private void RenderGatewayMapData()
    {
        // Clears the dirty flag first. The gateway layer is then rebuilt only on load or refresh,
        // not on every position update.
        if (!_gatewayPresentationDirty) return;
        _gatewayPresentationDirty = false;
        // Empties both canvases and the scaled list so a rebuild does not duplicate elements.
        GatewayZoneCanvas.Children.Clear();
        GatewayMarkerCanvas.Children.Clear();
        _gatewayScaledVisuals.Clear();

        AppSettings settings = _settings.Current;
        foreach (GatewayMapFeature feature in GatewayMapDataService.Features)
        {
            // Skips features whose category is switched off in settings or whose world coordinates
            // cannot be converted to map space.
            if (!GatewayMapDataService.IsVisible(settings, feature.Category)) continue;
            if (!GatewayMapDataService.TryWorldToNormalized(feature.X, feature.Y, out float nx, out float ny)) continue;
            GatewayLayerStyle style = GetGatewayLayerStyle(feature.Category);
            // An "areas" feature gets only a text label. Subtracting 76 centers the 152-wide label
            // on the point, and 20 moves it up by about half its height.
            if (feature.Category == "areas")
            {
                FrameworkElement label = CreateGatewayAreaLabel(feature.Name);
                Canvas.SetLeft(label, nx * MapSize - 76);
                Canvas.SetTop(label, ny * MapSize - 20);
                GatewayMarkerCanvas.Children.Add(label);
                _gatewayScaledVisuals.Add(label);
                continue;
            }

            // Migrations and patrol zones show only a point marker. Every other category draws its
            // zone shape under the marker.
            if (feature.Category != "migrations" && feature.Category != "patrol_zones")
                RenderGatewayZoneGeometry(feature, style.Color);

            FrameworkElement marker = CreateGatewayPointMarker(feature, style);
            // Subtracting 11, half the 22-unit marker grid, centers the marker on the feature.
            Canvas.SetLeft(marker, nx * MapSize - 11);
            Canvas.SetTop(marker, ny * MapSize - 11);
            GatewayMarkerCanvas.Children.Add(marker);
            _gatewayScaledVisuals.Add(marker);
        }
    }

    private void RenderGatewayZoneGeometry(GatewayMapFeature feature, Windows.UI.Color color)
    {
        // A circle needs radii and a center that converts to map space. Otherwise the code falls
        // through to the path check.
        if (feature.Kind.Equals("circle", StringComparison.OrdinalIgnoreCase)
            && feature.Radii is not null
            && GatewayMapDataService.TryWorldToNormalized(feature.X, feature.Y, out float nx, out float ny))
        {
            double width = Math.Abs(GatewayMapDataService.MapUnitsToPixelsHorizontal(feature.Radii.Ry, MapSize));
            double height = Math.Abs(GatewayMapDataService.MapUnitsToPixelsVertical(feature.Radii.Rx, MapSize));
            // Width and height are half extents. Shapes under one unit are skipped, the ellipse is
            // drawn at twice each half extent, and its left/top are offset by one half extent to
            // center it.
            if (width < 1 || height < 1) return;
            var ellipse = new Ellipse
            {
                Width = width * 2,
                Height = height * 2,
                StrokeThickness = 1.6,
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(205, color.R, color.G, color.B)),
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(30, color.R, color.G, color.B)),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform { Angle = -feature.Radii.Rot }
            };
            Canvas.SetLeft(ellipse, nx * MapSize - width);
            Canvas.SetTop(ellipse, ny * MapSize - height);
            GatewayZoneCanvas.Children.Add(ellipse);
            return;
        }

        // Any kind other than circle or path, or a polyline with fewer than two points, draws
        // nothing.
        if (!feature.Kind.Equals("path", StringComparison.OrdinalIgnoreCase)
            || feature.Polyline is not { Count: >= 2 })
            return;

        var points = new PointCollection();
        foreach (GatewayMapPoint point in feature.Polyline)
        {
            // Points that fail conversion are dropped. If fewer than two remain, nothing is drawn.
            if (!GatewayMapDataService.TryWorldToNormalized(point.X, point.Y, out float x, out float y)) continue;
            points.Add(new Point(x * MapSize, y * MapSize));
        }
        if (points.Count < 2) return;
        GatewayMapPoint first = feature.Polyline[0];
        GatewayMapPoint last = feature.Polyline[^1];
        // Treats the shape as closed when it has at least three world points and the first and
        // last points are within one unit on both axes. For example, (10,10) and (10.5,9.7) count
        // as closed.
        bool closed = feature.Polyline.Count >= 3
                      && Math.Abs(first.X - last.X) < 1.0
                      && Math.Abs(first.Y - last.Y) < 1.0;
        // Checks the converted count too, because dropped points can leave too few for a polygon.
        // A closed shape gets a faint fill, and an open one is drawn as a slightly thicker line.
        if (closed && points.Count >= 3)
        {
            GatewayZoneCanvas.Children.Add(new Polygon
            {
                Points = points,
                StrokeThickness = 1.6,
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(205, color.R, color.G, color.B)),
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(24, color.R, color.G, color.B))
            });
        }
        else
        {
            GatewayZoneCanvas.Children.Add(new Polyline
            {
                Points = points,
                StrokeThickness = 1.8,
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(210, color.R, color.G, color.B))
            });
        }
    }

    /// <summary>
    /// Builds a 22-unit grid holding a dark disc outlined in the category color, with the category
    /// glyph on top. The tooltip shows the name, plus the note on a second line when the note is
    /// not blank.
    /// </summary>
    private static FrameworkElement CreateGatewayPointMarker(GatewayMapFeature feature, GatewayLayerStyle style)
    {
        var root = new Grid { Width = 22, Height = 22 };
        root.Children.Add(new Ellipse
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(220, 9, 14, 17)),
            Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(235, style.Color.R, style.Color.G, style.Color.B)),
            StrokeThickness = 1.4
        });
        root.Children.Add(new TextBlock
        {
            Text = style.Glyph,
            FontFamily = new FontFamily("Segoe UI Symbol"),
            FontSize = 12.5,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = new SolidColorBrush(style.Color),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        string tooltip = string.IsNullOrWhiteSpace(feature.Note)
            ? feature.Name
            : $"{feature.Name}\n{feature.Note}";
        ToolTipService.SetToolTip(root, tooltip);
        return root;
    }

    /// <summary>
    /// Makes an outlined label. Four copies are shifted 1.1 units left, right, up and down in the
    /// stroke color, and the fill copy goes on top. A faint shadow copy is added last and so draws
    /// above the fill. The grid ignores hit testing, so clicks reach the viewport.
    /// </summary>
    private static FrameworkElement CreateGatewayAreaLabel(string name)
    {
        string label = FormatGatewayAreaLabel(name);
        var strokeColor = Windows.UI.Color.FromArgb(255, 214, 110, 42);
        var fillColor = Windows.UI.Color.FromArgb(255, 255, 245, 232);
        var shadowColor = Windows.UI.Color.FromArgb(170, 28, 15, 10);

        var root = new Grid
        {
            Width = 152,
            Height = label.Contains('\n') ? 42 : 26,
            IsHitTestVisible = false
        };

        foreach (Thickness offset in new[]
        {
            new Thickness(-1.1, 0, 0, 0),
            new Thickness(1.1, 0, 0, 0),
            new Thickness(0, -1.1, 0, 0),
            new Thickness(0, 1.1, 0, 0)
        })
        {
            root.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 11.4,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(strokeColor),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.WrapWholeWords,
                LineHeight = 12.2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = offset
            });
        }

        root.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = new FontFamily("Segoe UI Semibold"),
            FontSize = 11.4,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(fillColor),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
            LineHeight = 12.2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        root.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = new FontFamily("Segoe UI Semibold"),
            FontSize = 11.4,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(shadowColor),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
            LineHeight = 12.2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.7, 0.9, 0, 0),
            Opacity = 0.35
        });

        return root;
    }

    /// <summary>
    /// Splits a fixed set of area names onto two lines. Any other name is returned unchanged.
    /// </summary>
    private static string FormatGatewayAreaLabel(string name) => name switch
    {
        "Northern Jungle" => "Northern\nJungle",
        "Water Access" => "Water\nAccess",
        "Central Jungle" => "Central\nJungle",
        "Eastern Jungle" => "Eastern\nJungle",
        "East Coast" => "East\nCoast",
        _ => name
    };

    /// <summary>
    /// Maps each category to a color and a glyph. Unlisted categories get a neutral grey and a
    /// bullet.
    /// </summary>
    private static GatewayLayerStyle GetGatewayLayerStyle(string category) => category switch
    {
        "sanctuaries" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 125, 220, 120), "✦"),
        "migrations" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 242, 193, 78), "M"),
        "patrol_zones" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 255, 159, 67), "P"),
        "salt_licks" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 224, 230, 236), "◆"),
        "water" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 76, 201, 240), "≈"),
        "wallows" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 190, 135, 83), "●"),
        "landmarks" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 119, 168, 255), "■"),
        "caves" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 192, 140, 255), "▲"),
        "air_currents" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 110, 223, 198), "→"),
        "updrafts" => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 154, 230, 255), "↑"),
        _ => new GatewayLayerStyle(Windows.UI.Color.FromArgb(255, 217, 225, 232), "•")
    };

    /// <summary>
    /// Matches server markers to visuals by id. A marker with no id or a kind switched off in
    /// settings is left out of activeIds, so its existing visual is removed in the final loop.
    /// </summary>
    private void RenderAuthorizedMarkers()
    {
        HashSet<string> activeIds = new(StringComparer.Ordinal);
        foreach (var marker in _map.Markers)
        {
            if (string.IsNullOrWhiteSpace(marker.MarkerId) || !ShouldShowServerMarker(marker.Kind)) continue;
            activeIds.Add(marker.MarkerId);
            if (!_markerVisuals.TryGetValue(marker.MarkerId, out var visual))
            {
                visual = CreateMarkerVisual(marker.Kind);
                _markerVisuals[marker.MarkerId] = visual;
                AuthorizedMarkerCanvas.Children.Add(visual.Root);
            }
            // Styles are reapplied on every render because the kind under a given id may differ
            // from the one the visual was created with.
            ApplyMarkerStyle(visual, marker.Kind);
            bool isGroup = marker.Kind.Equals("group", StringComparison.OrdinalIgnoreCase);
            bool showGroupName = isGroup
                                 && _settings.Current.MapShowGroupMemberNames
                                 && !string.IsNullOrWhiteSpace(marker.Label);
            visual.Root.Opacity = 1.0;

            // PvE objectives get fixed glyphs. Group members get a dot. Any other marker gets an
            // arrow when a heading is available and a dot otherwise.
            visual.Glyph.Text = marker.Kind.ToLowerInvariant() switch
            {
                "pve_calamity" => "★",
                "pve_nest" => "◆",
                "pve_approaching" => "◆",
                _ => isGroup ? "●" : marker.HeadingAvailable ? "▲" : "●"
            };
            // Only non-group markers that have a heading rotate, using the same +90 offset as the
            // player arrow.
            visual.Transform.Rotation = isGroup || !marker.HeadingAvailable
                ? 0
                : NormalizeAngle(marker.YawDegrees + 90.0);
            bool isPveObjective = marker.Kind is "pve_nest" or "pve_approaching" or "pve_calamity";
            // A name label appears for group members when names are enabled, and for PvE
            // objectives, provided there is a non-blank label. Otherwise it stays empty and its
            // border is collapsed.
            string displayName = (showGroupName || isPveObjective)
                && !string.IsNullOrWhiteSpace(marker.Label)
                ? marker.Label.Trim()
                : string.Empty;
            visual.NameText.Text = displayName;
            visual.NameBorder.Visibility = string.IsNullOrWhiteSpace(displayName)
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Group tooltips appear only when member names are shown. Other markers use the raw
            // label when it is not blank.
            ToolTipService.SetToolTip(visual.Root, isGroup
                ? showGroupName ? marker.Label.Trim() : null
                : string.IsNullOrWhiteSpace(marker.Label) ? null : marker.Label);
            // Subtracting 12, half the 24-unit root, centers the marker on its position.
            Canvas.SetLeft(visual.Root, marker.MapX * MapSize - 12);
            Canvas.SetTop(visual.Root, marker.MapY * MapSize - 12);
        }

        // ToArray copies the stale ids before removal, because changing a dictionary while
        // enumerating it throws.
        foreach (string id in _markerVisuals.Keys.Where(id => !activeIds.Contains(id)).ToArray())
        {
            var obsolete = _markerVisuals[id];
            AuthorizedMarkerCanvas.Children.Remove(obsolete.Root);
            _markerVisuals.Remove(id);
        }
    }

    /// <summary>
    /// Matches the kind case-insensitively against settings toggles. Unknown kinds are never shown.
    /// </summary>
    private bool ShouldShowServerMarker(string kind)
    {
        AppSettings settings = _settings.Current;
        return kind.ToLowerInvariant() switch
        {
            "group" => settings.MapShowGroupMembers,
            "runner" => settings.MapShowRunner,
            "wanted" => settings.MapShowWanted,
            "pve_ai" => settings.MapShowPveAi,
            "pve_nest" or "pve_approaching" => settings.MapShowPveBossArenas,
            "pve_calamity" => settings.MapShowPveCalamities,
            _ => false
        };
    }

    private void RenderUserNotes()
    {
        // When personal markers are turned off, an empty list is used, so the final loop removes
        // every note visual.
        IReadOnlyList<UserMapNote> notes = _settings.Current.MapShowPersonalMarkers
            ? _settings.Current.MapNotes
            : [];
        HashSet<string> active = new(StringComparer.Ordinal);
        foreach (var note in notes)
        {
            // Skips null notes, blank ids, and positions that are not finite or lie outside 0–1.
            if (note is null || string.IsNullOrWhiteSpace(note.Id)
                || !float.IsFinite(note.MapX)
                || !float.IsFinite(note.MapY)
                || note.MapX < 0 || note.MapX > 1
                || note.MapY < 0 || note.MapY > 1) continue;
            active.Add(note.Id);
            if (!_noteVisuals.TryGetValue(note.Id, out var visual))
            {
                visual = CreateNoteVisual(note);
                _noteVisuals[note.Id] = visual;
                UserNoteCanvas.Children.Add(visual);
            }
            else if (visual is Grid grid)
                UpdateNoteVisual(grid, note);
            // Subtracting 120 centers the 240-wide grid. Subtracting 80 puts the pin's center, 4
            // units above the bottom of the 84-tall grid, on the note's position.
            Canvas.SetLeft(visual, note.MapX * MapSize - 120);
            Canvas.SetTop(visual, note.MapY * MapSize - 80);
        }

        foreach (string id in _noteVisuals.Keys.Where(id => !active.Contains(id)).ToArray())
        {
            var obsolete = _noteVisuals[id];
            UserNoteCanvas.Children.Remove(obsolete);
            _noteVisuals.Remove(id);
        }
    }

    /// <summary>
    /// Stacks a bordered name label above an 8-unit pin, aligned to the bottom of the grid.
    /// UpdateNoteVisual finds the label and pin by their positions in the stack, 0 and 1.
    /// </summary>
    private static Grid CreateNoteVisual(UserMapNote note)
    {
        var root = new Grid { Width = 240, Height = 84, IsHitTestVisible = false };
        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Spacing = 12
        };

        var label = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(238, 9, 14, 17)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 4, 8, 4),
            Child = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI Variable Text"),
                FontSize = 13.5,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 250, 251, 252)),
                MaxWidth = 216,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };

        var pin = new Ellipse
        {
            Width = 8,
            Height = 8,
            StrokeThickness = 1.5,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        stack.Children.Add(label);
        stack.Children.Add(pin);
        root.Children.Add(stack);
        UpdateNoteVisual(root, note);
        return root;
    }

    private static void UpdateNoteVisual(Grid root, UserMapNote note)
    {
        // If the element tree does not have the expected shape, the method returns without
        // changing anything.
        if (root.Children.FirstOrDefault() is not StackPanel stack || stack.Children.Count < 2
            || stack.Children[0] is not Border border || border.Child is not TextBlock text
            || stack.Children[1] is not Ellipse pin) return;

        Windows.UI.Color color = ParseHexColor(note.Color, Windows.UI.Color.FromArgb(255, 242, 193, 78));
        pin.Fill = new SolidColorBrush(color);
        pin.Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 10, 12, 14));
        border.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(230, color.R, color.G, color.B));
        // A blank name shows as "Marker". Other names are trimmed.
        text.Text = string.IsNullOrWhiteSpace(note.Name) ? "Marker" : note.Name.Trim();
    }

    /// <summary>
    /// Accepts only #RRGGBB after trimming and always uses full alpha. For example, "#FF8800" gives
    /// 255, 136, 0. Other lengths fall back, and non-hex digits make Convert.ToByte throw, which
    /// also falls back.
    /// </summary>
    private static Windows.UI.Color ParseHexColor(string? value, Windows.UI.Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        string text = value.Trim();
        if (text.Length != 7 || text[0] != '#') return fallback;
        try
        {
            byte r = Convert.ToByte(text.Substring(1, 2), 16);
            byte g = Convert.ToByte(text.Substring(3, 2), 16);
            byte b = Convert.ToByte(text.Substring(5, 2), 16);
            return Windows.UI.Color.FromArgb(255, r, g, b);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// The child order puts the name border behind the glow and the glyph. The shared
    /// CompositeTransform carries both the heading rotation and the inverse zoom scale.
    /// </summary>
    private static MapMarkerVisual CreateMarkerVisual(string kind)
    {
        var transform = new CompositeTransform();
        var root = new Grid { Width = 24, Height = 24, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = transform };
        var glow = new Ellipse { Width = 22, Height = 22, StrokeThickness = 1.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var glyph = new TextBlock
        {
            Text = "▲",
            FontFamily = new FontFamily("Segoe UI Symbol"),
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        var nameText = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Variable Text"),
            FontSize = 11.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 238, 247, 255)),
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 156,
            MaxLines = 1
        };
        var nameBorder = new Border
        {
            Visibility = Visibility.Collapsed,
            Width = 156,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-66, -28, -66, 28),
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(218, 7, 15, 21)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(205, 73, 166, 255)),
            BorderThickness = new Thickness(1),
            Child = nameText
        };
        root.Children.Add(nameBorder);
        root.Children.Add(glow);
        root.Children.Add(glyph);
        var visual = new MapMarkerVisual(root, glow, glyph, nameBorder, nameText, transform);
        ApplyMarkerStyle(visual, kind);
        return visual;
    }

    /// <summary>
    /// Chooses a color by exact kind and a size by lowercased kind. PvE AI markers are the
    /// smallest, and unlisted kinds fall back to blue at full size. The glow fill reuses the color
    /// at low alpha.
    /// </summary>
    private static void ApplyMarkerStyle(MapMarkerVisual visual, string kind)
    {
        Windows.UI.Color color = kind switch
        {
            "wanted" => Windows.UI.Color.FromArgb(255, 255, 75, 75),
            "runner" => Windows.UI.Color.FromArgb(255, 255, 210, 74),
            "pve_ai" => Windows.UI.Color.FromArgb(255, 242, 193, 78),
            "pve_nest" => Windows.UI.Color.FromArgb(255, 255, 216, 67),
            "pve_approaching" => Windows.UI.Color.FromArgb(255, 250, 155, 58),
            "pve_calamity" => Windows.UI.Color.FromArgb(255, 255, 82, 118),
            _ => Windows.UI.Color.FromArgb(255, 73, 166, 255)
        };
        (double size, double glyph, double stroke) = kind.ToLowerInvariant() switch
        {
            "pve_ai" => (10.0, 9.0, 1.0),
            "pve_nest" or "pve_approaching" => (16.0, 13.0, 1.25),
            "pve_calamity" => (16.0, 13.0, 1.25),
            _ => (22.0, 17.0, 1.5)
        };
        visual.Glow.Width = size;
        visual.Glow.Height = size;
        visual.Glow.StrokeThickness = stroke;
        visual.Glyph.FontSize = glyph;
        visual.Glow.Stroke = new SolidColorBrush(color);
        visual.Glow.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(42, color.R, color.G, color.B));
        visual.Glyph.Foreground = new SolidColorBrush(color);
        visual.NameBorder.BorderBrush = new SolidColorBrush(color);
    }

    /// <summary>
    /// Does nothing until the viewport has a real size. For an 800×600 viewport, the fit scale is
    /// min(0.781, 0.586) = 0.586, and zoom 2 makes the map about 1200 pixels across.
    /// </summary>
    private void ApplyTransform()
    {
        double viewportWidth = Viewport.ActualWidth;
        double viewportHeight = Viewport.ActualHeight;
        if (viewportWidth <= 1 || viewportHeight <= 1) return;

        _fitScale = Math.Min(viewportWidth / MapSize, viewportHeight / MapSize);
        if (!double.IsFinite(_fitScale) || _fitScale <= 0) _fitScale = 1.0;
        double scale = _fitScale * _zoomFactor;
        double width = MapSize * scale;
        double height = MapSize * scale;

        // Puts the player at the viewport center. With width 800, MapX 0.5 and scale 1.172, panX =
        // 400 - 600 = -200.
        if (FollowPlayer && _map.PositionActive)
        {
            _panX = viewportWidth / 2 - _map.MapX * MapSize * scale;
            _panY = viewportHeight / 2 - _map.MapY * MapSize * scale;
            _panInitialized = true;
        }
        else if (!_panInitialized)
        {
            _panX = (viewportWidth - width) / 2;
            _panY = (viewportHeight - height) / 2;
            _panInitialized = true;
        }

        // Clamping runs after following too, so near a map edge the player can sit off center.
        ClampPan(viewportWidth, viewportHeight, width, height);
        MapTransform.ScaleX = scale;
        MapTransform.ScaleY = scale;
        MapTransform.TranslateX = _panX;
        MapTransform.TranslateY = _panY;
        // The inverse of the map scale keeps overlays a constant size on screen. A scale of 2
        // gives overlays a scale of 0.5.
        double inverseScale = scale <= 0.0001 ? 1.0 : 1.0 / scale;
        MarkerScale.ScaleX = inverseScale;
        MarkerScale.ScaleY = inverseScale;
        foreach (FrameworkElement visual in _gatewayScaledVisuals)
        {
            // Gateway visuals get a new centered ScaleTransform on every call, replacing the
            // previous one.
            visual.RenderTransformOrigin = new Point(0.5, 0.5);
            visual.RenderTransform = new ScaleTransform { ScaleX = inverseScale, ScaleY = inverseScale };
        }
        foreach (MapMarkerVisual visual in _markerVisuals.Values)
        {
            // Server markers change only the scale on their existing transform, which keeps their
            // heading rotation.
            visual.Transform.ScaleX = inverseScale;
            visual.Transform.ScaleY = inverseScale;
        }
        foreach (var visual in _noteVisuals.Values)
        {
            // Scales each note around its pin center, 80 of 84 units down, so the pin stays on its
            // map point.
            visual.RenderTransformOrigin = new Point(0.5, 80.0 / 84.0);
            visual.RenderTransform = new ScaleTransform { ScaleX = inverseScale, ScaleY = inverseScale };
        }
    }

    /// <summary>
    /// A map smaller than the viewport on an axis is centered on that axis. Otherwise the pan is
    /// limited to the range from (viewport - map) to 0, so no gap shows. With a viewport of 800 and
    /// a map of 1200, panX stays between -400 and 0.
    /// </summary>
    private void ClampPan(double viewportWidth, double viewportHeight, double mapWidth, double mapHeight)
    {
        _panX = mapWidth <= viewportWidth
            ? (viewportWidth - mapWidth) / 2
            : Math.Clamp(_panX, viewportWidth - mapWidth, 0);
        _panY = mapHeight <= viewportHeight
            ? (viewportHeight - mapHeight) / 2
            : Math.Clamp(_panY, viewportHeight - mapHeight, 0);
    }

    /// <summary>
    /// Keeps the map point under viewportPoint fixed. With pan 0, old scale 1 and point 400, the
    /// world x is 400. At new scale 2 the pan becomes 400 - 800 = -400. Before layout, only the
    /// zoom factor is stored.
    /// </summary>
    private void ZoomAroundPoint(double newZoomFactor, Point viewportPoint)
    {
        double viewportWidth = Viewport.ActualWidth;
        double viewportHeight = Viewport.ActualHeight;
        if (viewportWidth <= 1 || viewportHeight <= 1)
        {
            _zoomFactor = newZoomFactor;
            return;
        }

        // Makes sure _fitScale and the pan are current before they are used to find the world
        // point.
        if (!_panInitialized) ApplyTransform();

        double oldScale = Math.Max(0.0001, _fitScale * _zoomFactor);
        double worldX = (viewportPoint.X - _panX) / oldScale;
        double worldY = (viewportPoint.Y - _panY) / oldScale;

        _zoomFactor = Math.Clamp(newZoomFactor, 1.0, 8.0);
        double newScale = Math.Max(0.0001, _fitScale * _zoomFactor);
        _panX = viewportPoint.X - worldX * newScale;
        _panY = viewportPoint.Y - worldY * newScale;
        _panInitialized = true;
        ApplyTransform();
    }

    private void Viewport_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(Viewport);
        int delta = point.Properties.MouseWheelDelta;
        if (delta == 0) return;

        // Each wheel event zooms by a factor of 1.15 however large the delta is. Unlike
        // SetZoomFactor, ZoomChanged is raised even when clamping leaves the zoom unchanged.
        double factor = delta > 0 ? 1.15 : 1.0 / 1.15;
        double newZoomFactor = Math.Clamp(_zoomFactor * factor, 1.0, 8.0);

        if (FollowPlayer)
        {
            _zoomFactor = newZoomFactor;
            ApplyTransform();
        }
        else
        {
            ZoomAroundPoint(newZoomFactor, point.Position);
        }

        ZoomChanged?.Invoke(_zoomFactor);
        // Marking the event handled keeps the wheel from also scrolling a parent.
        e.Handled = true;
    }

    private void Viewport_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(Viewport);
        // Only the left button places notes or starts a drag.
        if (!point.Properties.IsLeftButtonPressed) return;

        // A placement click outside the map leaves the mode on. It also returns early, so the
        // click does not start a drag.
        if (_notePlacementMode && !FollowPlayer)
        {
            if (TryViewportToNormalized(point.Position, out float placeX, out float placeY))
            {
                _notePlacementMode = false;
                MapPointSelected?.Invoke(placeX, placeY);
                e.Handled = true;
            }
            return;
        }

        // No dragging while following, because ApplyTransform would replace the pan with the
        // player-centered one.
        if (FollowPlayer) return;

        _dragging = true;
        // Records the pointer id and captures the pointer, so moves outside the viewport still
        // update the drag and other pointers are ignored.
        _dragPointerId = e.Pointer.PointerId;
        _dragStart = point.Position;
        _dragStartPanX = _panX;
        _dragStartPanY = _panY;
        Viewport.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void Viewport_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging || e.Pointer.PointerId != _dragPointerId) return;
        var point = e.GetCurrentPoint(Viewport).Position;
        // Sets the pan to its value at drag start plus the total pointer offset. ApplyTransform
        // then clamps it.
        _panX = _dragStartPanX + (point.X - _dragStart.X);
        _panY = _dragStartPanY + (point.Y - _dragStart.Y);
        _panInitialized = true;
        ApplyTransform();
        e.Handled = true;
    }

    private void Viewport_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_dragging && e.Pointer.PointerId == _dragPointerId)
        {
            Viewport.ReleasePointerCapture(e.Pointer);
            EndDrag();
            e.Handled = true;
        }
    }

    /// <summary>
    /// A canceled pointer ends the drag without a release event.
    /// </summary>
    private void Viewport_PointerCanceled(object sender, PointerRoutedEventArgs e) => EndDrag();

    /// <summary>
    /// Reverses the map transform. It returns false for an invalid scale or a point outside the map
    /// square, and 0 for both outputs in that case.
    /// </summary>
    private bool TryViewportToNormalized(Point viewportPoint, out float mapX, out float mapY)
    {
        mapX = mapY = 0;
        double scale = _fitScale * _zoomFactor;
        if (!double.IsFinite(scale) || scale <= 0.0001) return false;
        double worldX = (viewportPoint.X - _panX) / scale;
        double worldY = (viewportPoint.Y - _panY) / scale;
        if (worldX < 0 || worldY < 0 || worldX > MapSize || worldY > MapSize) return false;
        mapX = (float)(worldX / MapSize);
        mapY = (float)(worldY / MapSize);
        return true;
    }

    private void EndDrag()
    {
        _dragging = false;
        _dragPointerId = 0;
    }

    /// <summary>
    /// Each click changes the zoom by 25%, so 1 becomes 1.25 and then 1.5625. SetZoomFactor clamps
    /// the result.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) =>
        SetZoomFactor(_zoomFactor * 1.25);

    private void ZoomOut_Click(object sender, RoutedEventArgs e) =>
        SetZoomFactor(_zoomFactor / 1.25);

    private void Recenter_Click(object sender, RoutedEventArgs e) => Recenter();

    private void LoadMapImage()
    {
        try
        {
            // Looks for the image in an Assets folder under the application base directory.
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "GatewayMap.png");
            if (!File.Exists(path)) return;
            MapImage.Source = new BitmapImage(new Uri(path, UriKind.Absolute));
        }
        catch (Exception ex)
        {
            // Failures are logged with the exception type and HResult, and the control keeps
            // running without the image.
            StartupDiagnostics.Write($"Gateway map image failed to load: {ex.GetType().Name} 0x{ex.HResult:X8}");
        }
    }

    private static double NormalizeAngle(double angle)
    {
        // The C# % operator keeps the sign of the dividend, so a negative remainder is shifted
        // into 0–360.
        angle %= 360;
        if (angle < 0) angle += 360;
        return angle;
    }

    /// <summary>
    /// Holds references to a marker's parts so restyling and rescaling need not walk the element
    /// tree.
    /// </summary>
    private sealed record MapMarkerVisual(
        Grid Root,
        Ellipse Glow,
        TextBlock Glyph,
        Border NameBorder,
        TextBlock NameText,
        CompositeTransform Transform);

    private sealed record GatewayLayerStyle(Windows.UI.Color Color, string Glyph);
}
