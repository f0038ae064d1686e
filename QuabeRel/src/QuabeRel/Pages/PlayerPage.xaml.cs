/*
 * Shows the player's account, wallet and current dino by reading the shared app state's snapshot
 * and copying its fields into the page's text blocks. While the page is loaded it listens for
 * state property changes and redraws. The sign-in and sign-out buttons await the matching state
 * call and then redraw directly. Render picks one of three layouts (no snapshot, signed out, or
 * signed in) and passes the dino part to RenderDino.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuabeRel.Models;
using QuabeRel.Services;

namespace QuabeRel.Pages;

public sealed partial class PlayerPage : Page
{
    public PlayerPage()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded means the shared state holds this
        // handler only while the page is shown; the immediate Render fills the view without
        // waiting for a change.
        Loaded += (_, _) =>
        {
            App.Services.State.PropertyChanged += State_PropertyChanged;
            Render(App.Services.State.Snapshot);
        };
        Unloaded += (_, _) => App.Services.State.PropertyChanged -= State_PropertyChanged;
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        await App.Services.State.SignInWithDiscordAsync();
        Render(App.Services.State.Snapshot);
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        await App.Services.State.SignOutAsync();
        Render(App.Services.State.Snapshot);
    }

    private void State_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three properties affect the view, and the redraw is queued through the page's
        // DispatcherQueue so controls are touched on the UI thread whichever thread raised the
        // event.
        if (e.PropertyName is nameof(AppStateService.Snapshot)
            or nameof(AppStateService.AuthenticationMessage)
            or nameof(AppStateService.IsSigningIn))
            DispatcherQueue.TryEnqueue(() => Render(App.Services.State.Snapshot));
    }

    private void Render(HubSnapshot? snapshot)
    {
        var state = App.Services.State;
        var auth = snapshot?.Authentication;
        var signedIn = auth?.SignedIn == true;

        SignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // A null snapshot or null authentication makes this false, so sign-in is disabled until
        // availability is reported and no sign-in is running.
        SignInButton.IsEnabled = auth?.Available == true && !state.IsSigningIn;
        SignInButton.Content = state.IsSigningIn ? "Signing in..." : "Sign in with Discord";

        SignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        if (snapshot is null)
        {
            DiscordText.Text = "Not signed in";
            SteamText.Text = "Not linked";
            PlayerNameText.Text = "—";
            // A non-empty state message is shown; an empty one falls back to the generic
            // unavailable text.
            AccountStatusText.Text = state.AuthenticationMessage.Length > 0
                ? state.AuthenticationMessage
                : "Rendavio connection unavailable";
            WalletText.Text = "—";
            StorageText.Text = "—";
            SkinsText.Text = "—";
            FounderText.Text = "—";
            RenderDino(null);
            return;
        }

        if (signedIn)
        {
            // The display name is preferred; a null, empty or whitespace display name falls back
            // to the username.
            DiscordText.Text = string.IsNullOrWhiteSpace(auth!.DiscordDisplayName) ? auth.DiscordUsername : auth.DiscordDisplayName;
            SteamText.Text = auth.SteamLinked ? auth.SteamId : "Not linked";
            PlayerNameText.Text = auth.SteamLinked && !string.IsNullOrWhiteSpace(auth.PlayerName) ? auth.PlayerName : "—";
            // A non-blank state message overrides the message carried in the snapshot.
            AccountStatusText.Text = string.IsNullOrWhiteSpace(state.AuthenticationMessage)
                ? auth.Message
                : state.AuthenticationMessage;
            // N0 adds group separators and no decimals, so 12345 shows as "12,345" under an en-US
            // culture.
            WalletText.Text = snapshot.Player.Runes.ToString("N0");
            StorageText.Text = snapshot.Player.StoredDinos.ToString();
            SkinsText.Text = snapshot.Player.OwnedSkins.ToString();
            FounderText.Text = snapshot.Player.FounderStatus;
        }
        else
        {
            DiscordText.Text = "Not signed in";
            SteamText.Text = "Not linked";
            PlayerNameText.Text = "—";
            // When the state message is blank and auth or its Message is null, this yields "Sign
            // in required".
            AccountStatusText.Text = !string.IsNullOrWhiteSpace(state.AuthenticationMessage)
                ? state.AuthenticationMessage
                : auth?.Message ?? "Sign in required";
            WalletText.Text = "—";
            StorageText.Text = "—";
            SkinsText.Text = "—";
            FounderText.Text = "—";
        }

        // The dino section is filled whenever a snapshot exists, signed in or not.
        RenderDino(snapshot.CurrentDino);
    }

    private void RenderDino(CurrentDinoModel? dino)
    {
        if (dino is null)
        {
            DinoSpeciesText.Text = "—";
            DinoGrowthText.Text = "—";
            DinoStateText.Text = "Not in server";
            DinoPositionText.Text = "—";
            return;
        }

        DinoSpeciesText.Text = dino.Species;
        // P0 multiplies by 100 and rounds, so a Growth of 0.756 shows as about 76%, with
        // culture-dependent spacing.
        DinoGrowthText.Text = dino.Growth.ToString("P0");
        DinoStateText.Text = dino.Alive ? "Alive" : "Dead";
        DinoPositionText.Text = dino.PositionAvailable ? "Live position available" : "Position unavailable";
    }
}
