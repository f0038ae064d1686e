/*
 * Hosts the live map surface with a follow toggle, layer checkboxes and user markers that are
 * stored in the settings. Each layer checkbox's Tag names a bool property of AppSettings, and that
 * property is read and written by reflection, so the panel and the settings are linked only by
 * those names. Adding or removing a marker, and toggling a layer, updates the settings object,
 * refreshes this page's surface, pushes the same settings to the separate map windows and then
 * saves. Status text follows the map service's Status and PositionActive changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuabeRel.Models;
using QuabeRel.Services;

namespace QuabeRel.Pages;

public sealed partial class MapPage : Page
{
    public MapPage()
    {
        InitializeComponent();
        // Each point the surface reports becomes a new marker.
        MapSurface.MapPointSelected += MapSurface_MapPointSelected;
        Loaded += (_, _) =>
        {
            App.Services.Map.PropertyChanged += Map_PropertyChanged;
            var settings = App.Services.Settings.Current;
            foreach (var box in LayerPanel.Children.OfType<CheckBox>())
                box.IsChecked = (bool)typeof(AppSettings).GetProperty((string)box.Tag)!.GetValue(settings)!;
            RenderMarkers();
            RenderStatus();
        };
        Unloaded += (_, _) => App.Services.Map.PropertyChanged -= Map_PropertyChanged;
    }

    private void Map_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties affect the status line; other map changes are ignored here.
        if (e.PropertyName is nameof(MapLocationService.Status) or nameof(MapLocationService.PositionActive))
            DispatcherQueue.TryEnqueue(RenderStatus);
    }

    private void RenderStatus()
    {
        var map = App.Services.Map;
        // While a live position exists, it takes the place of the service's status text.
        MapStatusText.Text = map.PositionActive ? "Live position" : map.Status;
    }

    private void FollowPlayer_Toggled(object sender, RoutedEventArgs e)
    {
        MapSurface.FollowPlayer = FollowPlayerToggle.IsOn;
    }

    private async void Layer_Click(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        // An unchecked or indeterminate box both store false.
        typeof(AppSettings).GetProperty((string)box.Tag)!.SetValue(App.Services.Settings.Current, box.IsChecked == true);
        MapSurface.RefreshPresentation();
        App.Services.MapWindows.ApplyCurrentSettings();
        await App.Services.Settings.SaveAsync();
    }

    private void PlaceMarker_Click(object sender, RoutedEventArgs e)
    {
        // Markers are placed on a still map: following the player would move it under the pointer.
        FollowPlayerToggle.IsOn = false;
        MapSurface.NotePlacementMode = true;
        MapStatusText.Text = "Click the map where the marker goes.";
    }

    private async void MapSurface_MapPointSelected(float mapX, float mapY)
    {
        // A blank or whitespace-only name becomes "Marker".
        var name = MarkerNameBox.Text.Trim();
        App.Services.Settings.Current.MapNotes.Add(new UserMapNote
        {
            Name = name.Length > 0 ? name : "Marker",
            MapX = mapX,
            MapY = mapY
        });
        MarkerNameBox.Text = string.Empty;
        await SaveMarkersAsync();
    }

    private async void RemoveMarker_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, nothing happens.
        if (MarkerList.SelectedItem is not UserMapNote note) return;
        App.Services.Settings.Current.MapNotes.Remove(note);
        await SaveMarkersAsync();
    }

    /// <summary>
    /// The status is redrawn after a marker is added, which replaces the placement prompt. Saving
    /// comes last, after every view shows the change.
    /// </summary>
    private async Task SaveMarkersAsync()
    {
        RenderMarkers();
        RenderStatus();
        MapSurface.RefreshPresentation();
        App.Services.MapWindows.ApplyCurrentSettings();
        await App.Services.Settings.SaveAsync();
    }

    /// <summary>
    /// A fresh copy is assigned each time, so the list gets a new source after each add or remove.
    /// </summary>
    private void RenderMarkers() => MarkerList.ItemsSource = App.Services.Settings.Current.MapNotes.ToList();
}
