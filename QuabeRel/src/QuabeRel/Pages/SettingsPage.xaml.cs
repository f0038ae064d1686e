/*
 * Settings page that mirrors app-wide services into its controls and writes control changes back
 * to the shared settings object. On Loaded it subscribes to the state, map-window, overlay and
 * update services and renders everything. On Unloaded it unsubscribes, cancels any key capture and
 * drops any pending save. Service notifications go through DispatcherQueue.TryEnqueue before they
 * touch controls. Minimap and overlay controls apply at once and queue a debounced save, while
 * tray and startup options are stored only by Save_Click; the _loading flag stops write-back while
 * Render fills the controls.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using QuabeRel.Services;

namespace QuabeRel.Pages
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Cancellation source for the one pending debounced save; each new queued save replaces
        /// and cancels it, so only the latest change reaches SaveAsync.
        /// </summary>
        private CancellationTokenSource? _presentationSaveCts;
        /// <summary>
        /// True while controls are being filled from settings, so their change events update labels
        /// but do not call ApplyPresentationSettings; Render sets it again on every refresh.
        /// </summary>
        private bool _loading = true;

        public SettingsPage()
        {
            InitializeComponent();
            // These handlers are attached after InitializeComponent, so values set during
            // initialization do not reach ApplyPresentationSettings.
            MiniMapOpenOnLaunchToggle.Toggled += PresentationSetting_Changed;
            MiniMapAlwaysOnTopToggle.Toggled += PresentationSetting_Changed;
            MiniMapZoomSlider.ValueChanged += MiniMapZoomSlider_ValueChanged;
            MiniMapOpacitySlider.ValueChanged += MiniMapOpacitySlider_ValueChanged;
            PlayerHealthOpacitySlider.ValueChanged += PlayerHealthOpacitySlider_ValueChanged;
            PveTargetOpacitySlider.ValueChanged += PveTargetOpacitySlider_ValueChanged;
            GameOverlayPlayerHealthToggle.Toggled += PresentationSetting_Changed;
            GameOverlayPveTargetToggle.Toggled += PresentationSetting_Changed;
            _loading = false;
            // Subscriptions are tied to Loaded and Unloaded so the services stop calling into this
            // page's controls once it leaves the tree; Render then shows the current values.
            Loaded += (_, _) =>
            {
                App.Services.State.PropertyChanged += State_PropertyChanged;
                App.Services.MapWindows.PropertyChanged += MapWindows_PropertyChanged;
                App.Services.Overlay.ModeChanged += Overlay_ModeChanged;
                App.Services.Update.PropertyChanged += Update_PropertyChanged;
                Render();
            };
            Unloaded += (_, _) =>
            {
                App.Services.State.PropertyChanged -= State_PropertyChanged;
                App.Services.MapWindows.PropertyChanged -= MapWindows_PropertyChanged;
                App.Services.Overlay.ModeChanged -= Overlay_ModeChanged;
                App.Services.Update.PropertyChanged -= Update_PropertyChanged;
                // A key capture started from this page is ended when the page unloads.
                App.Services.MapWindows.CancelKeyCapture();
                // Cancelling here drops a save still inside its 300 ms delay, so a change made
                // just before leaving is applied but not written by this page.
                try { _presentationSaveCts?.Cancel(); } catch { }
                _presentationSaveCts?.Dispose();
                _presentationSaveCts = null;
            };
        }


        /// <summary>
        /// Any update-service property change triggers a full RenderUpdates on the UI thread, which
        /// rereads every value.
        /// </summary>
        private void Update_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            => DispatcherQueue.TryEnqueue(RenderUpdates);

        private void RenderUpdates()
        {
            // Returns early if any update control is not yet available.
            if (UpdateStatusText is null || UpdateActionButton is null || UpdateProgressRing is null || UpdateDetailText is null) return;

            var update = App.Services.Update;
            UpdateStatusText.Text = update.StatusLabel;
            UpdateProgressRing.IsActive = update.IsBusy;
            UpdateProgressRing.Visibility = update.IsBusy ? Visibility.Visible : Visibility.Collapsed;
            UpdateActionButton.IsEnabled = !update.IsBusy;
            // For example, an available, required update with version 2.1 shows "Install required
            // update 2.1"; with nothing available the button offers a check.
            UpdateActionButton.Content = update.IsUpdateAvailable
                ? (update.IsUpdateRequired ? $"Install required update {update.AvailableVersion}" : $"Install {update.AvailableVersion}")
                : "Check for updates";

            // Detail text has a fixed priority: the last error first, then the note for installs
            // that are not managed public installs, otherwise the text is hidden.
            if (!string.IsNullOrWhiteSpace(update.LastError))
            {
                UpdateDetailText.Text = update.LastError;
                UpdateDetailText.Visibility = Visibility.Visible;
                return;
            }

            if (!update.IsManagedPublicInstall)
            {
                UpdateDetailText.Text = "Updates are managed separately for this build.";
                UpdateDetailText.Visibility = Visibility.Visible;
                return;
            }

            UpdateDetailText.Text = string.Empty;
            UpdateDetailText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// One button does two jobs, chosen by IsUpdateAvailable: a check, or a download that
        /// launches the updater. The app is asked to shut down only when that download reports
        /// success.
        /// </summary>
        private async void UpdateAction_Click(object sender, RoutedEventArgs e)
        {
            var update = App.Services.Update;
            if (!update.IsUpdateAvailable)
            {
                await update.CheckForUpdatesAsync();
                RenderUpdates();
                return;
            }

            var success = await update.DownloadAndLaunchUpdaterAsync();
            RenderUpdates();
            if (success)
                ((App)Microsoft.UI.Xaml.Application.Current).RequestShutdownForUpdate();
        }

        /// <summary>
        /// Only ConnectionLabel changes are rendered here; other state properties are ignored.
        /// </summary>
        private void State_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppStateService.ConnectionLabel))
                DispatcherQueue.TryEnqueue(RenderConnection);
        }

        private void MapWindows_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only key labels, binding status and capture flags affect the binding controls.
            if (e.PropertyName is nameof(MapWindowService.MapKeyLabel)
                              or nameof(MapWindowService.MiniMapKeyLabel)
                              or nameof(MapWindowService.BindingStatus)
                              or nameof(MapWindowService.IsCapturingKey)
                              or nameof(MapWindowService.IsCapturingMapKey)
                              or nameof(MapWindowService.IsCapturingMiniMapKey))
            {
                DispatcherQueue.TryEnqueue(RenderMapBinding);
            }
        }

        /// <summary>
        /// Fills every control from the services. _loading stays true for the whole pass, and the
        /// finally block resets it even if a service throws.
        /// </summary>
        private void Render()
        {
            _loading = true;
            try
            {
                var instance = App.Services.Instance;
                var settings = App.Services.Settings.Current;
                EnvironmentText.Text = instance.Current.Instance.Environment.ToUpperInvariant();
                ServerText.Text = instance.Current.Instance.DisplayName;
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                VersionText.Text = version is null ? "Version unknown" : $"Version {version.Major}.{version.Minor}.{version.Build}";
                TrayToggle.IsOn = settings.MinimizeToTray;
                StartupToggle.IsOn = settings.StartWithWindows;
                MiniMapOpenOnLaunchToggle.IsOn = settings.MiniMapOpenOnLaunch;
                MiniMapAlwaysOnTopToggle.IsOn = settings.MiniMapAlwaysOnTop;
                MiniMapZoomSlider.Value = settings.MiniMapZoom;
                // The "0.##" format drops trailing zeros: 2.5 shows "2.5×" and 3 shows "3×".
                MiniMapZoomText.Text = $"{settings.MiniMapZoom:0.##}×";
                MiniMapOpacitySlider.Value = settings.MiniMapOpacity;
                // Opacity is stored as a fraction and shown as a percentage: 0.35 shows "35%".
                MiniMapOpacityText.Text = $"{settings.MiniMapOpacity * 100:0}%";
                PlayerHealthOpacitySlider.Value = settings.GamePlayerHealthOpacity;
                PlayerHealthOpacityText.Text = $"{settings.GamePlayerHealthOpacity * 100:0}%";
                PveTargetOpacitySlider.Value = settings.GamePveTargetOpacity;
                PveTargetOpacityText.Text = $"{settings.GamePveTargetOpacity * 100:0}%";
                GameOverlayPlayerHealthToggle.IsOn = settings.GameOverlayShowPlayerHealth;
                GameOverlayPveTargetToggle.IsOn = settings.GameOverlayShowPveTargetHealth;
                RenderMapBinding();
                RenderOverlayMode();
                ConnectionIssueText.Visibility = instance.IsValid ? Visibility.Collapsed : Visibility.Visible;
                RenderConnection();
                RenderUpdates();
            }
            finally { _loading = false; }
        }

        private void RenderMapBinding()
        {
            // While a capture is running, its button shows a prompt in place of the key label.
            MapKeyButton.Content = App.Services.MapWindows.IsCapturingMapKey ? "Press key..." : App.Services.MapWindows.MapKeyLabel;
            MiniMapKeyButton.Content = App.Services.MapWindows.IsCapturingMiniMapKey ? "Press key..." : App.Services.MapWindows.MiniMapKeyLabel;
            MapKeyStatusText.Text = App.Services.MapWindows.BindingStatus;
        }

        private void RenderConnection()
        {
            ConnectionText.Text = App.Services.State.ConnectionLabel;
        }

        /// <summary>
        /// The button toggles: clicking during a map-key capture cancels it, otherwise a new
        /// capture starts.
        /// </summary>
        private void MapKey_Click(object sender, RoutedEventArgs e)
        {
            if (App.Services.MapWindows.IsCapturingMapKey) App.Services.MapWindows.CancelKeyCapture();
            else App.Services.MapWindows.BeginKeyCapture();
        }

        private void MiniMapKey_Click(object sender, RoutedEventArgs e)
        {
            if (App.Services.MapWindows.IsCapturingMiniMapKey) App.Services.MapWindows.CancelKeyCapture();
            else App.Services.MapWindows.BeginMiniMapKeyCapture();
        }

        private void ShowMiniMap_Click(object sender, RoutedEventArgs e)
        {
            // Overlays are switched to edit mode before the map is shown, and the mode text is
            // refreshed here because this path changes the mode directly.
            App.Services.Overlay.EnterEditMode();
            App.Services.MapWindows.ShowMiniMap();
            RenderOverlayMode();
        }

        private void ExpandedMap_Click(object sender, RoutedEventArgs e)
        {
            App.Services.Overlay.EnterEditMode();
            App.Services.MapWindows.ShowExpandedMap();
            RenderOverlayMode();
        }

        private void MiniMapZoomSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // The label follows the slider even while loading; the write-back runs only for
            // changes made outside Render.
            if (MiniMapZoomText is not null) MiniMapZoomText.Text = $"{MiniMapZoomSlider.Value:0.##}×";
            if (!_loading) ApplyPresentationSettings();
        }

        private void MiniMapOpacitySlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (MiniMapOpacityText is not null) MiniMapOpacityText.Text = $"{MiniMapOpacitySlider.Value * 100:0}%";
            if (!_loading) ApplyPresentationSettings();
        }


        private void PlayerHealthOpacitySlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (PlayerHealthOpacityText is not null) PlayerHealthOpacityText.Text = $"{PlayerHealthOpacitySlider.Value * 100:0}%";
            if (!_loading) ApplyPresentationSettings();
        }

        private void PveTargetOpacitySlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (PveTargetOpacityText is not null) PveTargetOpacityText.Text = $"{PveTargetOpacitySlider.Value * 100:0}%";
            if (!_loading) ApplyPresentationSettings();
        }

        private void PresentationSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (!_loading) ApplyPresentationSettings();
        }

        /// <summary>
        /// Copies every presentation control into the shared Current settings in place, clamping
        /// zoom to 1–8 and each opacity to 0.35–1. A slider at 0.2 therefore stores 0.35 while the
        /// slider itself still shows 0.2. The map-window and overlay services then reapply current
        /// settings, and a debounced save is queued.
        /// </summary>
        private void ApplyPresentationSettings()
        {
            var settings = App.Services.Settings.Current;
            settings.MiniMapOpenOnLaunch = MiniMapOpenOnLaunchToggle.IsOn;
            settings.MiniMapAlwaysOnTop = MiniMapAlwaysOnTopToggle.IsOn;
            settings.MiniMapZoom = Math.Clamp(MiniMapZoomSlider.Value, 1.0, 8.0);
            settings.MiniMapOpacity = Math.Clamp(MiniMapOpacitySlider.Value, 0.35, 1.0);
            settings.GameOverlayShowPlayerHealth = GameOverlayPlayerHealthToggle.IsOn;
            settings.GameOverlayShowPveTargetHealth = GameOverlayPveTargetToggle.IsOn;
            settings.GamePlayerHealthOpacity = Math.Clamp(PlayerHealthOpacitySlider.Value, 0.35, 1.0);
            settings.GamePveTargetOpacity = Math.Clamp(PveTargetOpacitySlider.Value, 0.35, 1.0);
            App.Services.MapWindows.ApplyCurrentSettings();
            App.Services.Overlay.ApplyCurrentSettings();
            QueuePresentationSave();
        }

        private void QueuePresentationSave()
        {
            // Debounce: the new source is swapped in atomically, and the old one is cancelled and
            // disposed, so its delay throws OperationCanceledException and skips the save. Three
            // slider moves within 300 ms give one SaveAsync.
            var next = new CancellationTokenSource();
            var old = Interlocked.Exchange(ref _presentationSaveCts, next);
            try { old?.Cancel(); } catch { }
            old?.Dispose();
            var token = next.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The body runs on the thread pool, so a save failure is reported through the
                    // DispatcherQueue because SaveResultText is a UI element.
                    await Task.Delay(300, token);
                    await App.Services.Settings.SaveAsync();
                }
                catch (OperationCanceledException) { }
                catch { DispatcherQueue.TryEnqueue(() => SaveResultText.Text = "Settings could not be saved."); }
            });
        }

        /// <summary>
        /// ModeChanged is re-rendered on the UI thread.
        /// </summary>
        private void Overlay_ModeChanged()
            => DispatcherQueue.TryEnqueue(RenderOverlayMode);

        /// <summary>
        /// Returns early if the overlay controls are not yet available; both buttons' captions
        /// depend only on IsEditMode.
        /// </summary>
        private void RenderOverlayMode()
        {
            if (OverlayModeText is null || EditOverlaysButton is null || LockOverlaysButton is null) return;
            var editMode = App.Services.Overlay.IsEditMode;
            OverlayModeText.Text = editMode
                ? "Edit Mode • drag each overlay independently, then save"
                : "Locked Play Mode • overlays are invisible to mouse input";
            EditOverlaysButton.Content = editMode ? "Save & Exit Edit Mode" : "Edit overlays";
            LockOverlaysButton.Content = editMode ? "Lock for play" : "Unlock overlays";
        }

        /// <summary>
        /// Current control values are applied first, which also queues a debounced save. Leaving
        /// edit mode locks the overlays and saves immediately instead of waiting for the delay;
        /// entering edit mode saves nothing.
        /// </summary>
        private async void EditOverlays_Click(object sender, RoutedEventArgs e)
        {
            ApplyPresentationSettings();
            if (App.Services.Overlay.IsEditMode)
            {
                App.Services.Overlay.LockForPlay();
                try { await App.Services.Settings.SaveAsync(); }
                catch { SaveResultText.Text = "Settings could not be saved."; }
            }
            else App.Services.Overlay.EnterEditMode();
            RenderOverlayMode();
        }

        /// <summary>
        /// This branches on IsPlayLocked rather than IsEditMode. Unlocking enters edit mode, and
        /// locking saves at once, as in EditOverlays_Click.
        /// </summary>
        private async void LockOverlays_Click(object sender, RoutedEventArgs e)
        {
            ApplyPresentationSettings();
            if (App.Services.Overlay.IsPlayLocked) App.Services.Overlay.EnterEditMode();
            else
            {
                App.Services.Overlay.LockForPlay();
                try { await App.Services.Settings.SaveAsync(); }
                catch { SaveResultText.Text = "Settings could not be saved."; }
            }
            RenderOverlayMode();
        }

        private void RunSetupAgain_Click(object sender, RoutedEventArgs e) => ((App)Microsoft.UI.Xaml.Application.Current).ShowFirstRunSetup();

        /// <summary>
        /// The startup registration is attempted first. If it fails, its error is shown and nothing
        /// is stored, including the tray option. After a successful save, the tray service
        /// reapplies its setting; any save failure replaces the status with a fixed message.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveResultText.Text = "Saving...";
            var startWithWindows = StartupToggle.IsOn;
            if (!App.Services.Startup.TrySetEnabled(startWithWindows, out var startupError))
            {
                SaveResultText.Text = startupError;
                return;
            }
            var settings = App.Services.Settings.Current;
            settings.MinimizeToTray = TrayToggle.IsOn;
            settings.StartWithWindows = startWithWindows;
            ApplyPresentationSettings();
            try
            {
                await App.Services.Settings.SaveAsync();
                App.Services.Tray.ApplyCurrentSetting();
                SaveResultText.Text = "Saved";
            }
            catch
            {
                SaveResultText.Text = "Settings could not be saved.";
            }
        }
    }
}
