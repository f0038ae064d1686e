/*
 * Hosts the app's main window: it sets the title and footer from the current instance, styles and
 * sizes the window, opens the home page, and keeps a connection indicator in step with the shared
 * app state. After launch, StartPostLaunchWork runs once. It can show a three-step first-run
 * overlay, then checks for updates and shows either a closable info bar or a blocking
 * required-update overlay with retry. The wizard's click handlers share _firstRunStep and
 * _firstRunBusy, and the Render methods derive panel visibility, button labels and enabled states
 * from those two fields. State service change notifications are queued onto the window's
 * dispatcher queue to refresh the indicator and the wizard's account panels, and the subscription
 * is removed when the window closes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuabeRel.Models;
using QuabeRel.Pages;
using QuabeRel.Services;

namespace QuabeRel;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Saved settings with a FirstRunSetupVersion below this value make the wizard appear at
    /// launch. Finishing or skipping writes this value, so raising it shows the wizard again to
    /// users who completed an earlier setup.
    /// </summary>
    private const int CurrentSetupVersion = 1;
    /// <summary>
    /// Holds 0 until post-launch work starts, then 1. It is an int because Interlocked.Exchange
    /// needs one, which makes the once-only check atomic.
    /// </summary>
    private int _postLaunchStarted;
    /// <summary>
    /// Wizard position: 0 is welcome, 1 is audio, 2 is ready/summary. Back stops at 0, and Next on
    /// 2 finishes instead of advancing.
    /// </summary>
    private int _firstRunStep;
    /// <summary>
    /// True while a wizard save or audio apply is awaited. Back, Next and Skip return early and
    /// their buttons are disabled, so the same settings are not saved twice at once.
    /// </summary>
    private bool _firstRunBusy;

    public MainWindow()
    {
        InitializeComponent();
        var instance = App.Services.Instance.Current.Instance;
        Title = $"QuabeRel — {instance.DisplayName}";
        EnvironmentFooterText.Text = instance.Environment.ToUpperInvariant();
        ApplyWindowIdentity();
        TrySetInitialSize();

        // MainWindow_Closed removes this handler. Without that, the state service's event would
        // keep a reference to the closed window and keep calling into it.
        App.Services.State.PropertyChanged += State_PropertyChanged;
        Closed += MainWindow_Closed;
        // Called once directly so the indicator shows the current label before any change
        // notification arrives.
        UpdateConnectionStatus();

        // Highlights the first menu item to match the explicitly opened HomePage.
        Nav.SelectedItem = Nav.MenuItems[0];
        ContentFrame.Navigate(typeof(HomePage));
    }

    private void ApplyWindowIdentity()
    {
        try
        {
            // The icon is only applied when the file sits beside the executable, and title bar
            // colors only where customization is supported. Any exception is logged and swallowed,
            // so styling never stops the window from opening.
            var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "QuabeRel.ico");
            if (File.Exists(iconPath))
                AppWindow.SetIcon(iconPath);

            if (AppWindowTitleBar.IsCustomizationSupported())
            {
                var titleBar = AppWindow.TitleBar;
                titleBar.ForegroundColor = Microsoft.UI.Colors.White;
                titleBar.BackgroundColor = Microsoft.UI.Colors.Black;
                titleBar.ButtonForegroundColor = Microsoft.UI.Colors.White;
                titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Black;
                titleBar.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
                titleBar.ButtonHoverBackgroundColor = Microsoft.UI.Colors.DarkSlateGray;
                titleBar.ButtonPressedForegroundColor = Microsoft.UI.Colors.White;
                titleBar.ButtonPressedBackgroundColor = Microsoft.UI.Colors.SlateGray;
                titleBar.InactiveForegroundColor = Microsoft.UI.Colors.Gray;
                titleBar.InactiveBackgroundColor = Microsoft.UI.Colors.Black;
                titleBar.ButtonInactiveForegroundColor = Microsoft.UI.Colors.Gray;
                titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Black;
            }
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write($"Window identity setup skipped: {exception.GetType().Name}: {exception.Message}");
        }
    }

    public async void StartPostLaunchWork()
    {
        // Only the first caller sees 0 returned; any later call exits here.
        if (Interlocked.Exchange(ref _postLaunchStarted, 1) != 0) return;
        try
        {
            // Let the first frame paint before asynchronous update work begins.
            await Task.Delay(350);

            // First Run shows only until the player completes or skips setup for this setup version.
            var settings = App.Services.Settings.Current;
            // Passes false so ShowFirstRunSetup keeps its own version check.
            if (settings.FirstRunSetupVersion < CurrentSetupVersion)
                ShowFirstRunSetup(false);

            // A further 1450 ms, so the update check starts roughly 350 + 1450 = 1800 ms after
            // this method begins.
            await Task.Delay(1450);
            var found = await App.Services.Update.CheckForUpdatesAsync();
            // A false result covers both "no update" and a failed check (the retry handler tells
            // them apart by LastError); here both end post-launch work quietly.
            if (!found) return;
            if (App.Services.Update.IsUpdateRequired)
            {
                // A required update skips the info bar and goes straight to the blocking overlay.
                await BeginRequiredUpdateAsync();
                return;
            }
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateInfoBar.Title = "QuabeRel update available";
                UpdateInfoBar.Message = $"Version {App.Services.Update.AvailableVersion} is ready to install.";
                UpdateInfoBar.IsClosable = true;
                UpdateInfoBar.IsOpen = true;
                UpdateNowButton.IsEnabled = true;
                UpdateNowButton.Content = "Update now";
            });
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write($"Post-launch work failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Shows the blocking overlay, hiding the first-run overlay and the info bar, then downloads.
    /// On success it asks the app to shut down so the updater can run. On failure it stops the
    /// spinner, shows LastError or a generic message, and reveals Retry.
    /// </summary>
    private async Task BeginRequiredUpdateAsync()
    {
        RequiredUpdateOverlay.Visibility = Visibility.Visible;
        // The wizard is hidden without saving its version, so an unfinished setup still shows on a
        // later launch.
        FirstRunOverlay.Visibility = Visibility.Collapsed;
        UpdateInfoBar.IsOpen = false;
        RequiredUpdateVersionText.Text = $"Version {App.Services.Update.AvailableVersion} is required.";
        RequiredUpdateStatusText.Text = "Downloading and verifying the update...";
        RequiredUpdateProgressRing.IsActive = true;
        RequiredUpdateProgressRing.Visibility = Visibility.Visible;
        RequiredUpdateRetryButton.Visibility = Visibility.Collapsed;
        var started = await App.Services.Update.DownloadAndLaunchUpdaterAsync();
        if (started)
        {
            RequiredUpdateStatusText.Text = "Update verified. Restarting QuabeRel...";
            (Microsoft.UI.Xaml.Application.Current as App)?.RequestShutdownForUpdate();
            return;
        }
        RequiredUpdateProgressRing.IsActive = false;
        RequiredUpdateProgressRing.Visibility = Visibility.Collapsed;
        RequiredUpdateStatusText.Text = string.IsNullOrWhiteSpace(App.Services.Update.LastError)
            ? "The required update could not be installed. Check your connection and try again."
            : App.Services.Update.LastError;
        RequiredUpdateRetryButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rechecks before downloading again. A failed check with an error keeps the barrier. A clean
    /// check with no update removes it. An update that is now optional removes the barrier and
    /// shows the info bar. An update that is still required restarts the download.
    /// </summary>
    private async void RequiredUpdateRetry_Click(object sender, RoutedEventArgs e)
    {
        RequiredUpdateRetryButton.Visibility = Visibility.Collapsed;
        RequiredUpdateProgressRing.IsActive = true;
        RequiredUpdateProgressRing.Visibility = Visibility.Visible;
        RequiredUpdateStatusText.Text = "Checking for the required update...";
        var found = await App.Services.Update.CheckForUpdatesAsync();
        if (!found)
        {
            if (!string.IsNullOrWhiteSpace(App.Services.Update.LastError))
            {
                // Keep the required barrier visible when GitHub/network is temporarily unavailable.
                RequiredUpdateProgressRing.IsActive = false;
                RequiredUpdateProgressRing.Visibility = Visibility.Collapsed;
                RequiredUpdateStatusText.Text = App.Services.Update.LastError;
                RequiredUpdateRetryButton.Visibility = Visibility.Visible;
                return;
            }
            // A genuine clean check means the update was withdrawn while the app stayed open.
            RequiredUpdateOverlay.Visibility = Visibility.Collapsed;
            RequiredUpdateProgressRing.IsActive = false;
            return;
        }
        if (!App.Services.Update.IsUpdateRequired)
        {
            RequiredUpdateOverlay.Visibility = Visibility.Collapsed;
            RequiredUpdateProgressRing.IsActive = false;
            UpdateInfoBar.Title = "QuabeRel update available";
            UpdateInfoBar.Message = $"Version {App.Services.Update.AvailableVersion} is ready to install.";
            UpdateInfoBar.IsClosable = true;
            UpdateInfoBar.IsOpen = true;
            UpdateNowButton.IsEnabled = true;
            UpdateNowButton.Content = "Update now";
            return;
        }
        await BeginRequiredUpdateAsync();
    }

    public void ShowFirstRunSetup(bool force = true)
    {
        // The default force=true always reopens. With false, the method stops once the saved
        // version is current.
        if (!force && App.Services.Settings.Current.FirstRunSetupVersion >= CurrentSetupVersion) return;
        // Both fields are reset, so reopening always starts at the welcome step with buttons
        // enabled.
        _firstRunStep = 0;
        _firstRunBusy = false;
        var settings = App.Services.Settings.Current;
        FirstRunPttToggle.IsOn = settings.PushToTalkEnabled;
        FirstRunAutoConnectToggle.IsOn = settings.VoiceAutoConnect;
        RefreshFirstRunAudioDevices();
        RenderFirstRunAccount();
        RenderFirstRunStep();
        FirstRunOverlay.Visibility = Visibility.Visible;
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Disabled first so repeated clicks cannot start a second download while this one is
        // awaited.
        UpdateNowButton.IsEnabled = false;
        UpdateNowButton.Content = "Downloading...";
        UpdateInfoBar.Message = "Downloading and verifying the latest QuabeRel update...";
        var started = await App.Services.Update.DownloadAndLaunchUpdaterAsync();
        if (started)
        {
            UpdateInfoBar.Message = "Update verified. QuabeRel will restart to apply it.";
            (Microsoft.UI.Xaml.Application.Current as App)?.RequestShutdownForUpdate();
        }
        else
        {
            UpdateNowButton.IsEnabled = true;
            UpdateNowButton.Content = "Try again";
            UpdateInfoBar.Severity = InfoBarSeverity.Error;
            // Falls back to StatusLabel when LastError is blank, so the bar always carries some
            // text after a failure.
            UpdateInfoBar.Message = string.IsNullOrWhiteSpace(App.Services.Update.LastError) ? App.Services.Update.StatusLabel : App.Services.Update.LastError;
        }
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Settings has no tag, so it is handled separately and always navigates.
        if (args.IsSettingsSelected)
        {
            ContentFrame.Navigate(typeof(SettingsPage));
            return;
        }
        var tag = (args.SelectedItemContainer as NavigationViewItem)?.Tag as string;
        // Items without a string tag are ignored; unknown tags fall back to HomePage.
        if (tag is null) return;
        var target = tag switch
        {
            "home" => typeof(HomePage),
            "voice" => typeof(VoicePage),
            "map" => typeof(MapPage),
            "player" => typeof(PlayerPage),
            _ => typeof(HomePage)
        };
        // Skips navigation when the page is already shown, so reselecting an item does not push
        // the same page onto the frame again.
        if (ContentFrame.CurrentSourcePageType != target)
            ContentFrame.Navigate(target);
    }

    /// <summary>
    /// Control updates are queued to the window's dispatcher queue rather than made inside the
    /// handler.
    /// </summary>
    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppStateService.ConnectionLabel))
            DispatcherQueue.TryEnqueue(UpdateConnectionStatus);
        if (e.PropertyName is nameof(AppStateService.Snapshot) or nameof(AppStateService.Authentication)
            or nameof(AppStateService.IsSigningIn) or nameof(AppStateService.AuthenticationMessage))
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Account and summary panels are only refreshed while the wizard is visible, and
                // the summary only on step 2 where it is shown.
                if (FirstRunOverlay.Visibility != Visibility.Visible) return;
                RenderFirstRunAccount();
                if (_firstRunStep == 2) RenderFirstRunSummary();
            });
        }
    }

    private async void FirstRunSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Ignored when already signed in or while another sign-in is in progress.
        if (App.Services.State.Authentication?.SignedIn == true || App.Services.State.IsSigningIn) return;
        FirstRunSignInButton.IsEnabled = false;
        FirstRunSignInButton.Content = "Waiting for Discord...";
        try { await App.Services.State.SignInWithDiscordAsync(); }
        finally { RenderFirstRunAccount(); }
    }

    private void FirstRunRefreshAudio_Click(object sender, RoutedEventArgs e)
    {
        RefreshFirstRunAudioDevices();
    }

    private void FirstRunBack_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a save is in flight or on the first step.
        if (_firstRunBusy || _firstRunStep <= 0) return;
        _firstRunStep--;
        RenderFirstRunStep();
    }

    private async void FirstRunNext_Click(object sender, RoutedEventArgs e)
    {
        if (_firstRunBusy) return;
        // Step 0 advances immediately. Step 1 applies audio settings and advances only if that
        // succeeds. Step 2 finishes setup.
        if (_firstRunStep == 0)
        {
            _firstRunStep = 1;
            RenderFirstRunStep();
        }
        else if (_firstRunStep == 1)
        {
            _firstRunBusy = true;
            RenderFirstRunButtons();
            try
            {
                await ApplyFirstRunAudioSettingsAsync();
                _firstRunStep = 2;
                _firstRunBusy = false;
                RenderFirstRunStep();
            }
            catch (Exception exception)
            {
                StartupDiagnostics.Write($"First-run audio setup failed: {exception.GetType().Name}: {exception.Message}");
                _firstRunBusy = false;
                // RenderFirstRunButtons resets Next to "Continue", so "Try again" must be set
                // after it. The wizard stays on step 1.
                RenderFirstRunButtons();
                FirstRunNextButton.Content = "Try again";
            }
        }
        else
        {
            await FinishFirstRunSetupAsync();
        }
    }

    /// <summary>
    /// Skipping writes only the setup version; the devices and toggles chosen in the wizard are not
    /// applied.
    /// </summary>
    private async void FirstRunSkip_Click(object sender, RoutedEventArgs e)
    {
        if (_firstRunBusy) return;
        _firstRunBusy = true;
        RenderFirstRunButtons();
        try
        {
            App.Services.Settings.Current.FirstRunSetupVersion = CurrentSetupVersion;
            await App.Services.Settings.SaveAsync();
            FirstRunOverlay.Visibility = Visibility.Collapsed;
            _firstRunBusy = false;
            RenderFirstRunButtons();
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write($"First-run setup skip save failed: {exception.GetType().Name}: {exception.Message}");
            _firstRunBusy = false;
            RenderFirstRunButtons();
            // Set after rendering; the next non-busy RenderFirstRunButtons call restores "Set up
            // later".
            FirstRunSkipButton.Content = "Could not save";
        }
    }

    /// <summary>
    /// Audio settings are applied again so the final choices on screen are used. The auto-connect
    /// toggle and setup version are written only after that succeeds, so a failure leaves the
    /// wizard pending for the next launch.
    /// </summary>
    private async Task FinishFirstRunSetupAsync()
    {
        _firstRunBusy = true;
        RenderFirstRunButtons();
        try
        {
            await ApplyFirstRunAudioSettingsAsync();
            var settings = App.Services.Settings.Current;
            settings.VoiceAutoConnect = FirstRunAutoConnectToggle.IsOn;
            settings.FirstRunSetupVersion = CurrentSetupVersion;
            await App.Services.Settings.SaveAsync();
            FirstRunOverlay.Visibility = Visibility.Collapsed;
            _firstRunBusy = false;
            RenderFirstRunButtons();
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write($"First-run setup save failed: {exception.GetType().Name}: {exception.Message}");
            _firstRunBusy = false;
            RenderFirstRunButtons();
            FirstRunNextButton.Content = "Try again";
        }
    }

    private async Task ApplyFirstRunAudioSettingsAsync()
    {
        var settings = App.Services.Settings.Current;
        // A box with no selection leaves the previously saved device untouched.
        if (FirstRunOutputDeviceBox.SelectedItem is AudioDeviceOption output)
        {
            settings.OutputDeviceId = output.Id;
            settings.OutputDevice = output.DisplayName;
        }
        if (FirstRunInputDeviceBox.SelectedItem is AudioDeviceOption input)
        {
            settings.InputDeviceId = input.Id;
            settings.InputDevice = input.DisplayName;
        }
        // Push-to-talk is set and settings saved before the voice service is asked to apply audio
        // settings.
        await App.Services.PushToTalk.SetEnabledAsync(FirstRunPttToggle.IsOn);
        await App.Services.Settings.SaveAsync();
        await App.Services.Voice.ApplyAudioSettingsAsync();
    }

    private void RefreshFirstRunAudioDevices()
    {
        var settings = App.Services.Settings.Current;
        // Each list is materialized once and used both as ItemsSource and for the lookup, so the
        // selected item is an instance from that source.
        var inputs = App.Services.Audio.GetInputDevices().ToList();
        var outputs = App.Services.Audio.GetOutputDevices().ToList();
        FirstRunInputDeviceBox.ItemsSource = inputs;
        FirstRunOutputDeviceBox.ItemsSource = outputs;
        FirstRunInputDeviceBox.SelectedItem = FindFirstRunDevice(inputs, settings.InputDeviceId);
        FirstRunOutputDeviceBox.SelectedItem = FindFirstRunDevice(outputs, settings.OutputDeviceId);
        // Availability is judged on the selected item, which may be an unavailable fallback from
        // FindFirstRunDevice.
        var hasInput = FirstRunInputDeviceBox.SelectedItem is AudioDeviceOption { Available: true };
        var hasOutput = FirstRunOutputDeviceBox.SelectedItem is AudioDeviceOption { Available: true };
        if (hasOutput && hasInput)
        {
            FirstRunAudioTitle.Text = "Audio ready";
            FirstRunAudioDetail.Text = "Playback and microphone are available. You can test both from the Voice page after setup.";
        }
        else if (hasOutput)
        {
            FirstRunAudioTitle.Text = "Listen-only ready";
            FirstRunAudioDetail.Text = "Playback is available. No microphone was detected, so proximity voice will connect in listen-only mode.";
        }
        else
        {
            FirstRunAudioTitle.Text = "Playback device required for voice";
            FirstRunAudioDetail.Text = "No active playback device was detected. Hub can still run, and voice will become available after a headset or speakers are connected.";
        }
        // Keeps the summary in step when devices are refreshed while it is on screen.
        if (_firstRunStep == 2) RenderFirstRunSummary();
    }

    /// <summary>
    /// Order: the saved id matched exactly (ordinal, case-sensitive), even if that device is
    /// unavailable, then the available system default, then the first available device, then the
    /// first device. For example, with [A unavailable, B available, C available default] and a
    /// blank saved id, C is chosen. An empty list gives null.
    /// </summary>
    private static AudioDeviceOption? FindFirstRunDevice(System.Collections.Generic.IReadOnlyList<AudioDeviceOption> devices, string savedId)
    {
        if (devices.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(savedId))
        {
            var exact = devices.FirstOrDefault(device => device.Id.Equals(savedId, StringComparison.Ordinal));
            if (exact is not null) return exact;
        }
        return devices.FirstOrDefault(device => device.Available && device.IsSystemDefault)
            ?? devices.FirstOrDefault(device => device.Available)
            ?? devices[0];
    }

    private void RenderFirstRunStep()
    {
        FirstRunWelcomeStep.Visibility = _firstRunStep == 0 ? Visibility.Visible : Visibility.Collapsed;
        FirstRunAudioStep.Visibility = _firstRunStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        FirstRunReadyStep.Visibility = _firstRunStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        // The step number is shown 1-based, so step 2 reads "Step 3 of 3".
        FirstRunStepText.Text = $"Step {_firstRunStep + 1} of 3";
        if (_firstRunStep == 2) RenderFirstRunSummary();
        RenderFirstRunButtons();
    }

    private void RenderFirstRunButtons()
    {
        // Returns without changes if any of the three buttons is missing.
        if (FirstRunBackButton is null || FirstRunNextButton is null || FirstRunSkipButton is null) return;
        FirstRunBackButton.Visibility = _firstRunStep > 0 ? Visibility.Visible : Visibility.Collapsed;
        FirstRunBackButton.IsEnabled = !_firstRunBusy;
        FirstRunSkipButton.IsEnabled = !_firstRunBusy;
        FirstRunNextButton.IsEnabled = !_firstRunBusy;
        // Busy takes precedence: "Saving...". Otherwise step 2 shows "Finish setup" and earlier
        // steps show "Continue".
        FirstRunNextButton.Content = _firstRunBusy ? "Saving..." : _firstRunStep == 2 ? "Finish setup" : "Continue";
        // Only reset when not busy, so an error label set after a failure stays until the next
        // idle render.
        if (!_firstRunBusy) FirstRunSkipButton.Content = "Set up later";
    }

    private void RenderFirstRunAccount()
    {
        var state = App.Services.State;
        var auth = state.Authentication;
        if (auth?.SignedIn == true)
        {
            // The name falls back from display name to username, then to a generic title when both
            // are blank.
            var name = !string.IsNullOrWhiteSpace(auth.DiscordDisplayName)
                ? auth.DiscordDisplayName
                : auth.DiscordUsername;
            FirstRunAccountTitle.Text = string.IsNullOrWhiteSpace(name) ? "Discord connected" : name;
            FirstRunAccountDetail.Text = auth.SteamLinked
                ? "Discord connected • Steam account verified"
                : "Discord connected • Steam account link is still required";
            FirstRunSignInButton.Content = "Connected";
            FirstRunSignInButton.IsEnabled = false;
            SetFirstRunAccountBrush("RagGoodBrush");
        }
        else if (state.IsSigningIn)
        {
            FirstRunAccountTitle.Text = "Waiting for Discord";
            FirstRunAccountDetail.Text = string.IsNullOrWhiteSpace(state.AuthenticationMessage)
                ? "Complete authorization in your browser."
                : state.AuthenticationMessage;
            FirstRunSignInButton.Content = "Waiting...";
            FirstRunSignInButton.IsEnabled = false;
            SetFirstRunAccountBrush("RagWarnBrush");
        }
        else
        {
            FirstRunAccountTitle.Text = "Discord not connected";
            // A message from the state service wins. Otherwise the text depends on whether sign-in
            // is explicitly unavailable.
            FirstRunAccountDetail.Text = !string.IsNullOrWhiteSpace(state.AuthenticationMessage)
                ? state.AuthenticationMessage
                : auth?.Available == false
                    ? "Discord sign-in is currently unavailable. You can continue setup and try again later."
                    : "Sign in now, or continue and sign in later.";
            FirstRunSignInButton.Content = "Sign in with Discord";
            // A null authentication counts as available, so the button is disabled only when
            // Available is explicitly false.
            FirstRunSignInButton.IsEnabled = auth?.Available ?? true;
            SetFirstRunAccountBrush(auth?.Available == false ? "RagBadBrush" : "RagWarnBrush");
        }
    }

    private void RenderFirstRunSummary()
    {
        var auth = App.Services.State.Authentication;
        FirstRunSummaryAccount.Text = auth?.SignedIn == true
            ? !string.IsNullOrWhiteSpace(auth.DiscordDisplayName)
                ? auth.DiscordDisplayName
                : !string.IsNullOrWhiteSpace(auth.DiscordUsername) ? auth.DiscordUsername : "Discord connected"
            : "Sign in later";
        var outputValue = FirstRunOutputDeviceBox.SelectedItem as AudioDeviceOption;
        var inputValue = FirstRunInputDeviceBox.SelectedItem as AudioDeviceOption;
        FirstRunSummaryOutput.Text = outputValue?.Available == true ? outputValue.DisplayName : "No playback device detected";
        FirstRunSummaryInput.Text = inputValue?.Available == true ? inputValue.DisplayName : "No microphone — listen only";
        // Without an available microphone the mode is listen-only whatever the push-to-talk toggle
        // says.
        FirstRunSummaryMode.Text = inputValue?.Available != true
            ? "Listen only"
            : FirstRunPttToggle.IsOn
                ? $"Push-to-talk • {App.Services.PushToTalk.KeyLabel}"
                : "Open microphone";
    }

    private void SetFirstRunAccountBrush(string resourceKey)
    {
        // A resource that is not a Brush leaves the dot's current fill unchanged.
        if (Microsoft.UI.Xaml.Application.Current.Resources[resourceKey] is Microsoft.UI.Xaml.Media.Brush brush)
            FirstRunAccountDot.Fill = brush;
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        // Both handlers are detached so the state service keeps no reference to the closed window.
        App.Services.State.PropertyChanged -= State_PropertyChanged;
        Closed -= MainWindow_Closed;
    }

    private void UpdateConnectionStatus()
    {
        var label = App.Services.State.ConnectionLabel;
        ConnectionText.Text = label;
        // The StartsWith test runs first. "Connected to server" is good; "Reconnecting..." is a
        // warning; "Disconnected" starts with neither and contains neither word, so it is bad.
        var key = label.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) ? "RagGoodBrush" :
                  label.Contains("Connecting", StringComparison.OrdinalIgnoreCase) || label.Contains("Reconnecting", StringComparison.OrdinalIgnoreCase) ? "RagWarnBrush" : "RagBadBrush";
        if (Microsoft.UI.Xaml.Application.Current.Resources[key] is Microsoft.UI.Xaml.Media.Brush brush) ConnectionDot.Fill = brush;
    }

    private void TrySetInitialSize()
    {
        try
        {
            // The AppWindow is reached through the native handle and window id, then resized to
            // 1280×800 pixels. Any failure is ignored, leaving the default size.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var id = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(id);
            appWindow.Resize(new Windows.Graphics.SizeInt32(1280, 800));
        }
        catch { }
    }
}
