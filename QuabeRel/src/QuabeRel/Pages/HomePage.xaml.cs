/*
 * Shows connection, server, voice and current-dinosaur status on the home page by reading the
 * shared services and redrawing every field at once. The page subscribes to the state and voice
 * services' PropertyChanged when it is loaded and unsubscribes when it is unloaded, so a page that
 * has left the tree stops receiving events. Each change queues a full Render on the page's
 * DispatcherQueue, so drawing happens on the page's UI thread whichever thread raised the event.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuabeRel.Services;

namespace QuabeRel.Pages;

public sealed partial class HomePage : Page
{
    public HomePage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            App.Services.State.PropertyChanged += Service_PropertyChanged;
            App.Services.Voice.PropertyChanged += Service_PropertyChanged;
            // Draws once on load so the page does not stay empty until the first property change.
            Render();
        };
        Unloaded += (_, _) =>
        {
            App.Services.State.PropertyChanged -= Service_PropertyChanged;
            App.Services.Voice.PropertyChanged -= Service_PropertyChanged;
        };
    }

    /// <summary>
    /// Any property change on either service redraws the whole page; the property name is not
    /// checked.
    /// </summary>
    private void Service_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        => DispatcherQueue.TryEnqueue(Render);

    private void Render()
    {
        var state = App.Services.State;
        var label = state.ConnectionLabel;
        ConnectionText.Text = label;
        // Checks run in order: a label starting with "Connected" is good, one containing
        // "Connecting" is a warning, anything else is bad. "Connecting…" does not start with
        // "Connected", so it falls to the warning brush.
        var key = label.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) ? "RagGoodBrush" :
                  label.Contains("Connecting", StringComparison.OrdinalIgnoreCase) ? "RagWarnBrush" : "RagBadBrush";
        // If the resource is missing or is not a Brush, the dot keeps its previous fill.
        if (Application.Current.Resources[key] is Brush brush) ConnectionDot.Fill = brush;

        var instance = App.Services.Instance.Current.Instance;
        var server = state.Server;
        // Until server details arrive, the name and environment fall back to the configured
        // instance.
        ServerNameText.Text = server is null ? instance.DisplayName : server.ServerName;
        EnvironmentText.Text = (server?.Environment ?? instance.Environment).ToUpperInvariant();
        OnlinePlayersText.Text = server is null ? "—"
            : server.Online ? $"Online • {server.OnlinePlayers} players" : "Server offline";
        ServerMessageText.Text = server?.Message ?? string.Empty;

        var voice = App.Services.Voice;
        VoiceStatusText.Text = voice.StatusLabel;
        VoiceDetailText.Text = voice.StatusDetail;

        var dino = state.Snapshot?.CurrentDino;
        // P0 shows growth as a whole percentage in the current culture's format, so a growth of
        // 0.75 shows as 75 percent.
        DinoSpeciesText.Text = dino is null ? "—" : $"{dino.Species} • {dino.Growth:P0}";
        DinoStateText.Text = dino is null ? "Not in server" : dino.Alive ? "Alive" : "Dead";
    }
}
