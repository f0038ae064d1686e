using System;
using Microsoft.UI.Xaml;

namespace QuabeRel;

// The minimap / expanded map window that MapWindowService shows around its RendavioMapSurface.
public sealed partial class MapMiniWindow : Window
{
    /// <summary>
    /// The window only raises these; its owner decides what expand, lock and close do.
    /// </summary>
    public event Action? ToggleExpandedRequested;
    public event Action? LockRequested;
    public event Action? CloseRequested;

    public MapMiniWindow()
    {
        InitializeComponent();
        Title = "QuabeRel map";
        SetExpanded(false);
    }

    public void SetExpanded(bool expanded)
    {
        // The compact map follows the player; the expanded map is panned and zoomed by hand.
        Surface.FollowPlayer = !expanded;
        Surface.SetChromeVisible(expanded);
        ExpandButton.Content = expanded ? "Minimap" : "Expand";
    }

    /// <summary>
    /// Opacity is held to 0.35–1.0 so the map never fades out entirely. Example: 0.1 becomes 0.35.
    /// </summary>
    public void SetContentOpacity(double opacity) => RootGrid.Opacity = Math.Clamp(opacity, 0.35, 1.0);

    public void SetLockedOverlayMode(bool locked)
    {
        WindowButtons.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        // When locked, the window's controls stop receiving pointer input and the buttons are
        // hidden.
        RootGrid.IsHitTestVisible = !locked;
    }

    private void Expand_Click(object sender, RoutedEventArgs e) => ToggleExpandedRequested?.Invoke();

    private void Lock_Click(object sender, RoutedEventArgs e) => LockRequested?.Invoke();

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
}
