/*
 * Binds the voice page's controls to the shared audio settings and voice services. Control
 * handlers write each change into App.Services.Settings.Current, push it to the voice service, and
 * go through a debounced save; _updatingUi suppresses those handlers while code assigns control
 * values itself. Microphone and output tests exclude each other and share one busy flag, so device
 * choices and buttons stay locked while a start or stop is awaited. Voice and push-to-talk
 * property changes are marshalled onto the DispatcherQueue and rendered only while _pageReady is
 * set between Loaded and Unloaded.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using QuabeRel.Models;
using QuabeRel.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRel.Pages;

public sealed partial class VoicePage : Page
    {
        /// <summary>
        /// Set while code assigns control values, so the Toggled, ValueChanged and SelectionChanged
        /// handlers return early instead of writing the same values back to settings or queuing a
        /// save.
        /// </summary>
        private bool _updatingUi;
        /// <summary>
        /// Becomes true only at the end of Loaded and false at the start of Unloaded; slider and
        /// ducking handlers and the queued renders check it, the other toggle handlers do not.
        /// </summary>
        private bool _pageReady;
        /// <summary>
        /// The page's own record of whether it started a microphone monitor; RenderTestControls and
        /// the volume handlers read it to decide what to update or enable.
        /// </summary>
        private bool _microphoneTestRunning;
        private bool _outputTestRunning;
        /// <summary>
        /// Held while a test start, stop or device refresh is awaited, so a second click returns at
        /// once and RenderTestControls disables the buttons and device boxes.
        /// </summary>
        private bool _testOperationInProgress;
        /// <summary>
        /// Used through Interlocked as a 0/1 flag so a burst of voice property changes queues at
        /// most one render on the dispatcher.
        /// </summary>
        private int _transportRenderQueued;

        /// <summary>
        /// Source for the single pending debounced save; replaced on every QueueSettingsSave and
        /// cancelled on unload.
        /// </summary>
        private CancellationTokenSource? _saveCts;

        public VoicePage()
        {
            // Any control events raised while InitializeComponent applies the XAML's initial
            // values see _updatingUi and leave the settings untouched.
            _updatingUi = true;
            InitializeComponent();
            _updatingUi = false;

            // Service subscriptions are made in Loaded and removed in Unloaded, so each load of
            // the page is paired with one unsubscribe.
            Loaded += VoicePage_Loaded;
            Unloaded += VoicePage_Unloaded;
        }

        private void VoicePage_Loaded(object sender, RoutedEventArgs e)
        {
            App.Services.Voice.PropertyChanged += Voice_PropertyChanged;
            App.Services.PushToTalk.PropertyChanged += PushToTalk_PropertyChanged;
            // RefreshDevices runs outside the guarded block below and ends by queuing a save,
            // which persists any device it picked as a fallback.
            RenderSavedLevels();
            RefreshDevices();
            // Values are assigned under the guard so the matching handlers return early; the
            // labels are set here as well because a slider whose value does not change raises no
            // ValueChanged.
            _updatingUi = true;
            try
            {
                AppSettings settings = App.Services.Settings.Current;
                VoiceAutoConnectToggle.IsOn = settings.VoiceAutoConnect;
                GameAudioDuckingToggle.IsOn = settings.AllowGameAudioDucking;
                PttEnabledToggle.IsOn = App.Services.PushToTalk.Enabled;
                VoiceEnhancementToggle.IsOn = settings.VoiceEnhancementEnabled;
                AutomaticMicLevelToggle.IsOn = settings.AutomaticMicLevelEnabled;
                NoiseGateToggle.IsOn = settings.NoiseGateEnabled;
                NoiseGateThresholdSlider.Value = settings.NoiseGateThresholdDb;
                PttReleaseDelaySlider.Value = settings.PushToTalkReleaseDelayMs;
                NoiseGateThresholdText.Text = $"{settings.NoiseGateThresholdDb} dB";
                PttReleaseDelayText.Text = $"{settings.PushToTalkReleaseDelayMs} ms";
            }
            finally { _updatingUi = false; }
            // Reads NoiseGateToggle, so it must follow the assignments above.
            RenderProcessingControls();
            RenderVoiceTransport();
            RenderPushToTalk();
            // Set last so handlers fired during the loading steps above do not write settings.
            _pageReady = true;
        }


        private async void VoicePage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cleared before anything is awaited so any render already queued on the dispatcher
            // skips once it runs.
            _pageReady = false;
            App.Services.Voice.PropertyChanged -= Voice_PropertyChanged;
            App.Services.PushToTalk.PropertyChanged -= PushToTalk_PropertyChanged;
            // Drops the pending debounced save; the direct SaveAsync below persists the same
            // current settings instead.
            _saveCts?.Cancel();
            _saveCts?.Dispose();
            _saveCts = null;

            try
            {
                // Exceptions from stopping tests are swallowed so the unload still goes on to
                // reset the flags and save.
                await App.Services.Audio.StopAllTestsAsync();
                if (App.Services.Voice.MicrophoneTestActive)
                    await App.Services.Voice.SetMicrophoneTestActiveAsync(false);
            }
            catch { }

            // Reset even if stopping failed, so a later load starts with both test buttons in
            // their start state.
            _microphoneTestRunning = false;
            _outputTestRunning = false;

            try
            {
                await App.Services.Settings.SaveAsync();
            }
            catch { }
        }

        private void RenderSavedLevels()
        {
            // Guarded so that setting the sliders does not write the same values back or queue a
            // save.
            _updatingUi = true;
            try
            {
                AppSettings s = App.Services.Settings.Current;
                InputVolumeSlider.Value       = s.InputVolumePercent;
                OutputVolumeSlider.Value      = s.OutputVolumePercent;
                InputVolumeText.Text          = $"{s.InputVolumePercent}%";
                OutputVolumeText.Text         = $"{s.OutputVolumePercent}%";
            }
            finally { _updatingUi = false; }
        }
        
        /// <summary>
        /// Rebuilds both device lists, keeps a missing saved device visible, picks the selection,
        /// reports readiness and writes any available pick back to settings. The SelectionChanged
        /// handlers ignore these changes because _updatingUi is set.
        /// </summary>
        private void RefreshDevices()
        {
            _updatingUi = true;
            RefreshDevicesButton.IsEnabled = false;
            try
            {
                AppSettings s = App.Services.Settings.Current;
                List<AudioDeviceOption> inputs = App.Services.Audio.GetInputDevices().ToList();
                List<AudioDeviceOption> outputs = App.Services.Audio.GetOutputDevices().ToList();
                // For example, with inputs [Default, USB] and a saved id absent from them, the
                // list becomes [Default, "<saved name> — unavailable", USB].
                PreserveUnavailableSavedDevice(inputs, s.InputDeviceId, s.InputDevice, "Saved microphone");
                PreserveUnavailableSavedDevice(outputs, s.OutputDeviceId, s.OutputDevice, "Saved output");

                InputDeviceBox.ItemsSource = inputs;
                OutputDeviceBox.ItemsSource = outputs;
                AudioDeviceOption? selectedInput = FindSavedDevice(inputs, s.InputDeviceId);
                AudioDeviceOption? selectedOutput = FindSavedDevice(outputs, s.OutputDeviceId);
                InputDeviceBox.SelectedItem = selectedInput;
                OutputDeviceBox.SelectedItem = selectedOutput;

                // False when nothing is selected or the selected device is not Available, such as
                // the unavailable placeholder.
                bool hasInput = selectedInput?.Available ?? false;
                bool hasOutput = selectedOutput?.Available ?? false;

                // Playback is required and the microphone optional: both available is ready,
                // output alone is listen-only, and no available output is the bad state whatever
                // the input.
                if (hasInput && hasOutput)
                    SetAudioState("Local audio ready", "Your microphone and playback device are ready for QuabeRel voice.", "RagGoodBrush");
                else if (hasOutput)
                    SetAudioState("Listen-only ready", "Playback is ready. A microphone is optional; without one you can still connect and hear proximity voice.", "RagGoodBrush");
                else
                    SetAudioState("Playback device required", "Connect a playback device to hear QuabeRel voice. A microphone is optional.", "RagBadBrush");

                // Only an available pick is written back, so a saved device that is currently
                // missing keeps its id and is found again by FindSavedDevice once it returns; an
                // empty saved id is replaced by the fallback chosen there.
                if (selectedInput is not null && selectedInput.Available)
                {
                    s.InputDeviceId = selectedInput.Id;
                    s.InputDevice = selectedInput.DisplayName;
                }
                if (selectedOutput is not null && selectedOutput.Available)
                {
                    s.OutputDeviceId = selectedOutput.Id;
                    s.OutputDevice = selectedOutput.DisplayName;
                }

                // The lists were rebuilt, so any earlier test status or level refers to a
                // selection that may no longer exist.
                InputTestStatusText.Text = string.Empty;
                OutputTestStatusText.Text = string.Empty;
                InputLevelMeter.Value = 0d;
                InputLevelText.Text = "Idle";
            }
            finally
            {
                _updatingUi = false;
                RefreshDevicesButton.IsEnabled = true;
            }

            // Called after the finally because QueueSettingsSave returns early while _updatingUi
            // is set, which would drop the save of the written-back devices.
            RenderTestControls();
            QueueSettingsSave();
        }

        /// <summary>
        /// Returns with no change when there is no saved id or the id is already listed, using
        /// case-sensitive ordinal matching. Otherwise it inserts a placeholder at index 1, or at
        /// index 0 for an empty list, keeping the first entry first.
        /// </summary>
        private static void PreserveUnavailableSavedDevice(List<AudioDeviceOption> devices, string savedId, string? savedDisplayName, string fallbackLabel)
        {
            if (string.IsNullOrWhiteSpace(savedId) || devices.Any(device => device.Id.Equals(savedId, StringComparison.Ordinal)))
                return;

            string label = string.IsNullOrWhiteSpace(savedDisplayName) ? fallbackLabel : savedDisplayName.Trim();
            devices.Insert(Math.Min(1, devices.Count), new AudioDeviceOption(savedId, label + " — unavailable", false, false));
        }

        /// <summary>
        /// Picks in this order: the exact saved id (which may be the unavailable placeholder), then
        /// an available system default, then the first available device, then the first item.
        /// Returns null only for an empty list.
        /// </summary>
        private static AudioDeviceOption? FindSavedDevice(IReadOnlyList<AudioDeviceOption> devices, string savedId)
        {
            if (devices.Count == 0) return null;
            if (!string.IsNullOrWhiteSpace(savedId))
            {
                AudioDeviceOption? savedDevice = devices.FirstOrDefault(device => device.Id.Equals(savedId, StringComparison.Ordinal));
                if (savedDevice is not null) return savedDevice;
            }
            return devices.FirstOrDefault(device => device.Available && device.IsSystemDefault) ?? devices.FirstOrDefault(device => device.Available) ?? devices[0];
        }

        private void InputDeviceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during programmatic updates and when the selection is cleared or is not an
            // AudioDeviceOption.
            if (_updatingUi || InputDeviceBox.SelectedItem is not AudioDeviceOption selected) return;
            App.Services.Settings.Current.InputDeviceId = selected.Id;
            App.Services.Settings.Current.InputDevice = selected.DisplayName;
            // A new microphone invalidates the shown level and test result, so they return to
            // idle.
            InputTestStatusText.Text = string.Empty;
            InputLevelMeter.Value = 0d;
            InputLevelText.Text = "Idle";
            RenderTestControls();
            QueueSettingsSave();
            // Started without awaiting; the voice service applies the new device in the background
            // while the handler returns.
            _ = App.Services.Voice.ApplyAudioSettingsAsync();
        }
        private void OutputDeviceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingUi || OutputDeviceBox.SelectedItem is not AudioDeviceOption selected) return;
            App.Services.Settings.Current.OutputDeviceId = selected.Id;
            App.Services.Settings.Current.OutputDevice = selected.DisplayName;
            OutputTestStatusText.Text = string.Empty;
            RenderTestControls();
            QueueSettingsSave();
            _ = App.Services.Voice.ApplyAudioSettingsAsync();
        }

        private void InputVolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Math.Round rounds halves to even, so 72.5 shows and saves as 72 and 73.5 as 74; the
            // label updates before the guard so it follows programmatic changes too.
            int value = (int)Math.Round(e.NewValue);
            InputVolumeText.Text = $"{value}%";
            if (_updatingUi || !_pageReady) return;
            App.Services.Settings.Current.InputVolumePercent = value;
            // A running monitor takes the new gain at once without restarting the test.
            if (_microphoneTestRunning) UpdateRunningMicrophoneTest();
            QueueSettingsSave();
            _ = App.Services.Voice.ApplyAudioSettingsAsync();
        }

        private void GameAudioDuckingToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_updatingUi || !_pageReady) return;
            App.Services.Settings.Current.AllowGameAudioDucking = GameAudioDuckingToggle.IsOn;
            // The ducking service reads the setting just written, so the assignment must come
            // first.
            App.Services.GameAudioDucking.ApplyCurrentSettings();
            QueueSettingsSave();
        }

        private void OutputVolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            int value = (int)Math.Round(e.NewValue);
            OutputVolumeText.Text = $"{value}%";
            if (_updatingUi || !_pageReady) return;
            App.Services.Settings.Current.OutputVolumePercent = value;
            if (_microphoneTestRunning) UpdateRunningMicrophoneTest();
            // Both tests play through the output device, so a running mic monitor and a running
            // test tone each receive the new output volume.
            if (_outputTestRunning) App.Services.Audio.UpdateOutputTestVolume(value);
            QueueSettingsSave();
            _ = App.Services.Voice.ApplyAudioSettingsAsync();
        }

        private void VoiceEnhancementToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // Checks only _updatingUi, not _pageReady, unlike the sliders.
            if (_updatingUi) return;
            App.Services.Settings.Current.VoiceEnhancementEnabled = VoiceEnhancementToggle.IsOn;
            OnMicrophoneProcessingChanged();
        }

        private void AutomaticMicLevelToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_updatingUi) return;
            App.Services.Settings.Current.AutomaticMicLevelEnabled = AutomaticMicLevelToggle.IsOn;
            OnMicrophoneProcessingChanged();
        }

        private void NoiseGateToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_updatingUi) return;
            App.Services.Settings.Current.NoiseGateEnabled = NoiseGateToggle.IsOn;
            OnMicrophoneProcessingChanged();
        }

        /// <summary>
        /// The threshold shows as whole decibels; for example a slider value of -40.4 becomes -40
        /// and is shown as "-40 dB".
        /// </summary>
        private void NoiseGateThresholdSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            int value = (int)Math.Round(e.NewValue);
            NoiseGateThresholdText.Text = $"{value} dB";
            if (_updatingUi || !_pageReady) return;
            App.Services.Settings.Current.NoiseGateThresholdDb = value;
            OnMicrophoneProcessingChanged();
        }

        /// <summary>
        /// The release delay is only stored and saved here; it is not pushed to the voice service
        /// from this page.
        /// </summary>
        private void PttReleaseDelaySlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            int value = (int)Math.Round(e.NewValue);
            PttReleaseDelayText.Text = $"{value} ms";
            if (_updatingUi || !_pageReady) return;
            App.Services.Settings.Current.PushToTalkReleaseDelayMs = value;
            QueueSettingsSave();
        }

        /// <summary>
        /// Shared by all microphone processing controls: refresh dependent visibility, retune a
        /// running monitor, save, then apply to live voice.
        /// </summary>
        private void OnMicrophoneProcessingChanged()
        {
            RenderProcessingControls();
            if (_microphoneTestRunning) UpdateRunningMicrophoneTest();
            QueueSettingsSave();
            _ = App.Services.Voice.ApplyAudioSettingsAsync();
        }

        private void RenderProcessingControls()
        {
            // The threshold slider is only shown while the noise gate is on.
            NoiseGateThresholdPanel.Visibility = NoiseGateToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Sends every current level and processing setting to the running monitor, so a change to
        /// any one of them applies all of them.
        /// </summary>
        private void UpdateRunningMicrophoneTest()
        {
            AppSettings s = App.Services.Settings.Current;
            App.Services.Audio.UpdateMicrophoneMonitorSettings(
                s.InputVolumePercent, s.OutputVolumePercent,
                s.VoiceEnhancementEnabled, s.AutomaticMicLevelEnabled,
                s.NoiseGateEnabled, s.NoiseGateThresholdDb);
        }

        /// <summary>
        /// Toggles the microphone monitor. Starting needs an available input and output, stops a
        /// running output test first, marks the voice service's microphone test active, then starts
        /// the monitor with the current settings and reverts that mark if the monitor fails.
        /// </summary>
        private async void TestMicrophone_Click(object sender, RoutedEventArgs e)
        {
            if (_testOperationInProgress) return;
            if (_microphoneTestRunning) { await StopMicrophoneTestAsync(); return; }
            if (InputDeviceBox.SelectedItem is not AudioDeviceOption input ||
                !input.Available ||
                OutputDeviceBox.SelectedItem is not AudioDeviceOption output ||
                !output.Available)
            {
                InputTestStatusText.Text = "Choose an available microphone and output device.";
                return;
            }
            _testOperationInProgress = true;
            RenderTestControls();
            InputTestStatusText.Text = "Starting microphone test...";
            try
            {
                // Passes false because this click already holds the busy flag; the stop must not
                // clear it partway through the start.
                if (_outputTestRunning) await StopOutputTestAsync(false);
                VoiceOperationResult voice = await App.Services.Voice.SetMicrophoneTestActiveAsync(true);
                // This return still runs the finally, which clears the busy flag and re-renders
                // the buttons.
                if (!voice.Success) { InputTestStatusText.Text = voice.Message; return; }

                AppSettings s = App.Services.Settings.Current;
                AudioTestResult result = await App.Services.Audio.StartMicrophoneMonitorAsync(
                    input.Id, output.Id,
                    s.InputVolumePercent, s.OutputVolumePercent,
                    s.VoiceEnhancementEnabled, s.AutomaticMicLevelEnabled,
                    s.NoiseGateEnabled, s.NoiseGateThresholdDb,
                    level => DispatcherQueue.TryEnqueue(() =>
                    {
                        int percent = (int)Math.Round(level * 100f);
                        InputLevelMeter.Value = percent;
                        InputLevelText.Text = percent == 0 ? "Listening" : $"{percent}%";
                    }));
                if (result.Success)
                {
                    _microphoneTestRunning = true;
                    InputTestStatusText.Text = "Listening — speak normally. You should hear yourself.";
                    InputLevelText.Text = "Listening";
                }
                else
                {
                    // The monitor did not start, so the voice service's microphone test mark set
                    // above is undone.
                    await App.Services.Voice.SetMicrophoneTestActiveAsync(false);
                    InputTestStatusText.Text = result.Message;
                }
            }
            catch
            {
                // Nested so that a failure while reverting cannot escape this async void handler.
                try { await App.Services.Voice.SetMicrophoneTestActiveAsync(false); } catch { }
                InputTestStatusText.Text = "Microphone test could not be started.";
            }
            finally { _testOperationInProgress = false; RenderTestControls(); }
        }

        /// <summary>
        /// Used by the click path, which owns the busy flag for the duration of the stop.
        /// </summary>
        private async Task StopMicrophoneTestAsync() { await StopMicrophoneTestAsync(true); }

        /// <summary>
        /// With ownsBusyState true it sets and clears _testOperationInProgress itself; callers
        /// already inside a start pass false so the flag stays held.
        /// </summary>
        private async Task StopMicrophoneTestAsync(bool ownsBusyState)
        {
            if (ownsBusyState) { _testOperationInProgress = true; RenderTestControls(); }
            try
            {
                await App.Services.Audio.StopMicrophoneMonitorAsync();
                _microphoneTestRunning = false;
                InputLevelMeter.Value = 0d;
                InputLevelText.Text = "Idle";
                InputTestStatusText.Text = "Microphone test stopped.";
            }
            catch { InputTestStatusText.Text = "Microphone test could not be stopped cleanly."; }
            finally
            {
                // Runs even if the monitor stop threw, so the voice service's microphone test mark
                // and the page flag are cleared in every case.
                try { await App.Services.Voice.SetMicrophoneTestActiveAsync(false); } catch { }
                _microphoneTestRunning = false;
                if (ownsBusyState) { _testOperationInProgress = false; RenderTestControls(); }
            }
        }

        /// <summary>
        /// Toggles the output test tone, stopping a running microphone test first, with the same
        /// busy flag rules as the microphone test.
        /// </summary>
        private async void TestOutput_Click(object sender, RoutedEventArgs e)
        {
            if (_testOperationInProgress) return;
            if (_outputTestRunning) { await StopOutputTestAsync(); return; }
            if (OutputDeviceBox.SelectedItem is not AudioDeviceOption output || !output.Available)
            {
                OutputTestStatusText.Text = "Choose an available output device.";
                return;
            }
            _testOperationInProgress = true;
            RenderTestControls();
            OutputTestStatusText.Text = "Starting output test...";
            try
            {
                if (_microphoneTestRunning) await StopMicrophoneTestAsync(false);
                // The tone starts at the saved output volume; later slider moves reach it through
                // UpdateOutputTestVolume.
                AudioTestResult result = await App.Services.Audio.StartOutputTestAsync(output.Id, App.Services.Settings.Current.OutputVolumePercent);
                if (result.Success)
                {
                    _outputTestRunning = true;
                    OutputTestStatusText.Text = "Playing test tone — press again to stop.";
                }
                else OutputTestStatusText.Text = result.Message;
            }
            catch { OutputTestStatusText.Text = "Output test could not be started."; }
            finally { _testOperationInProgress = false; RenderTestControls(); }
        }

        private async Task StopOutputTestAsync() { await StopOutputTestAsync(true); }

        /// <summary>
        /// Unlike the microphone stop, _outputTestRunning is cleared only when the stop call
        /// returns normally.
        /// </summary>
        private async Task StopOutputTestAsync(bool ownsBusyState)
        {
            if (ownsBusyState) { _testOperationInProgress = true; RenderTestControls(); }
            try { await App.Services.Audio.StopOutputTestAsync(); _outputTestRunning = false; OutputTestStatusText.Text = "Output test stopped."; }
            catch { OutputTestStatusText.Text = "Output test could not be stopped cleanly."; }
            finally { if (ownsBusyState) { _testOperationInProgress = false; RenderTestControls(); } }
        }

        /// <summary>
        /// Stops all tests, clears the voice service's microphone test mark and the page flags,
        /// then rebuilds the lists. RefreshDevices re-enables its button in its finally, but the
        /// RenderTestControls it calls disables it again while the busy flag is held, until the
        /// finally here.
        /// </summary>
        private async void RefreshDevices_Click(object sender, RoutedEventArgs e)
        {
            if (_testOperationInProgress) return;
            _testOperationInProgress = true;
            RenderTestControls();
            try
            {
                await App.Services.Audio.StopAllTestsAsync();
                if (App.Services.Voice.MicrophoneTestActive)
                    await App.Services.Voice.SetMicrophoneTestActiveAsync(false);
                _microphoneTestRunning = false;
                _outputTestRunning = false;
                InputLevelMeter.Value = 0d;
                InputLevelText.Text = "Idle";
                RefreshDevices();
            }
            catch
            { SetAudioState("Device refresh failed", "QuabeRel could not refresh the local audio devices.", "RagBadBrush"); }
            finally { _testOperationInProgress = false; RenderTestControls(); }
        }

        /// <summary>
        /// A running test keeps its own button enabled so it can be stopped, a test can only start
        /// while the other is idle, and the device boxes and refresh button lock while any test
        /// runs or an operation is busy. For example, with the microphone test running, the output
        /// button and both device boxes are disabled.
        /// </summary>
        private void RenderTestControls()
        {
            bool hasInput = InputDeviceBox.SelectedItem is AudioDeviceOption input && input.Available;
            bool hasOutput = OutputDeviceBox.SelectedItem is AudioDeviceOption output && output.Available;
            TestMicrophoneButton.Content = _microphoneTestRunning ? "Stop microphone test" : "Test microphone";
            TestOutputButton.Content = _outputTestRunning ? "Stop output test" : "Test output";
            TestMicrophoneButton.IsEnabled = !_testOperationInProgress && (_microphoneTestRunning || (hasInput && hasOutput && !_outputTestRunning));
            TestOutputButton.IsEnabled = !_testOperationInProgress && (_outputTestRunning || (hasOutput && !_microphoneTestRunning));
            InputDeviceBox.IsEnabled = !_testOperationInProgress && !_microphoneTestRunning && !_outputTestRunning;
            OutputDeviceBox.IsEnabled = !_testOperationInProgress && !_microphoneTestRunning && !_outputTestRunning;
            RefreshDevicesButton.IsEnabled = !_testOperationInProgress && !_microphoneTestRunning && !_outputTestRunning;
        }

        private void Voice_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the change that moves the flag from 0 to 1 queues a render; later changes
            // return here until that render runs.
            if (Interlocked.Exchange(ref _transportRenderQueued, 1) != 0) return;
            bool queued = DispatcherQueue.TryEnqueue(() =>
            {
                // Cleared before rendering, so a change that arrives during the render queues a
                // new one and is not lost.
                Interlocked.Exchange(ref _transportRenderQueued, 0);
                if (!_pageReady) return;
                RenderVoiceTransport();
                RenderPushToTalk();
            });
            // If the dispatcher refused the work the flag is reset, otherwise every later change
            // would return early.
            if (!queued) Interlocked.Exchange(ref _transportRenderQueued, 0);
        }

        private void PushToTalk_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Not coalesced: each push-to-talk change queues its own render.
            DispatcherQueue.TryEnqueue(() => { if (_pageReady) RenderPushToTalk(); });
        }

        private void RenderVoiceTransport()
        {
            VoiceTransportService voice = App.Services.Voice;
            VoiceTransportStatusText.Text = voice.StatusLabel;
            VoiceTransportDetailText.Text = voice.StatusDetail;
            // Three states: active when the position link is up, not active while voice is
            // connected without it, offline otherwise.
            PositionLinkText.Text = voice.PositionLinkActive ? "Position sync: active" : voice.VoiceConnected ? "Position sync: not active" : "Position sync: offline";
            ConnectVoiceButton.Content = voice.IsConnecting ? "Connecting..." : voice.VoiceConnected ? "Leave voice" : "Connect voice";
            ConnectVoiceButton.IsEnabled = !voice.IsConnecting && (voice.VoiceConnected || voice.CanConnect);
            VoiceDiagnosticsText.Text = BuildVoiceDiagnostics(voice);
            // Green when the position link or voice is up, warning when only the engine runs or
            // the client is available, bad otherwise; a missing or non-brush resource leaves the
            // dot unchanged.
            string brushKey = voice.PositionLinkActive || voice.VoiceConnected ? "RagGoodBrush" : voice.EngineRunning ? "RagWarnBrush" : voice.ClientAvailable ? "RagWarnBrush" : "RagBadBrush";
            if (Application.Current.Resources[brushKey] is Brush brush) VoiceTransportDot.Fill = brush;
        }

        private async void ConnectVoice_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the connect or disconnect is awaited; RenderVoiceTransport in the
            // finally sets it back from the service state.
            ConnectVoiceButton.IsEnabled = false;
            try
            {
                VoiceOperationResult result = App.Services.Voice.VoiceConnected ? await App.Services.Voice.DisconnectAsync() : await App.Services.Voice.ConnectAsync(true);
                VoiceTransportDetailText.Text = result.Message;
            }
            catch { VoiceTransportDetailText.Text = App.Services.Voice.VoiceConnected ? "QuabeRel could not leave voice cleanly." : "QuabeRel could not start voice."; }
            finally { RenderVoiceTransport(); }
        }

        /// <summary>
        /// Checks in order: not connected, server suppression, transmit error; only when none apply
        /// does it join the microphone, signal, transmit and receive states. For example, a ready
        /// mic with recent frames and signal, talking with recent transmit, packets without mixed
        /// audio and 4 queued frames gives "mic ready • signal detected • transmitting • receiving
        /// packets • transmit queue: 4".
        /// </summary>
        private static string BuildVoiceDiagnostics(VoiceTransportService voice)
        {
            if (!voice.VoiceConnected) return "Diagnostics become active after voice connects.";
            if (voice.ServerSuppressed) return "Server is blocking microphone transmit.";
            if (!string.IsNullOrWhiteSpace(voice.TransmitError)) return "Microphone issue: " + voice.TransmitError;
            string mic = voice.MicrophoneTestActive ? "mic test" : (!voice.CaptureHealthy ? "mic capture unavailable" : (voice.MicrophoneReady ? (voice.MicFrameRecent ? "mic ready" : "mic waiting") : "listen only"));
            string signal = voice.MicSignalRecent ? "signal detected" : "no recent signal";
            string tx = voice.IsTalking ? (voice.TransmitRecent ? "transmitting" : "PTT active, waiting for audio") : "not transmitting";
            string rx = voice.ReceiveRecent ? (voice.MixedRecent ? "receiving audio" : "receiving packets") : "no recent incoming voice";
            // The queue length is shown only from 3 frames upward and dropped frames only when
            // there are any.
            string queue = voice.QueuedTransmitFrames >= 3 ? $" • transmit queue: {voice.QueuedTransmitFrames}" : string.Empty;
            string dropped = voice.DroppedTransmitFrames > 0 ? $" • dropped frames: {voice.DroppedTransmitFrames}" : string.Empty;
            return $"{mic} • {signal} • {tx} • {rx}{queue}{dropped}";
        }

        private void VoiceAutoConnectToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_updatingUi) return;
            App.Services.Settings.Current.VoiceAutoConnect = VoiceAutoConnectToggle.IsOn;
            QueueSettingsSave();
            // Turning the option on also connects at once when a connection is possible and none
            // is active; turning it off does not disconnect.
            if (VoiceAutoConnectToggle.IsOn && App.Services.Voice.CanConnect && !App.Services.Voice.VoiceConnected)
                _ = App.Services.Voice.ConnectAsync(true);
        }

        // ---------------------------------------------------------------------
        // Push to talk
        // ---------------------------------------------------------------------

        private async void PttEnabledToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // The toggle is disabled while the service call is awaited; RenderPushToTalk in the
            // finally re-enables it and sets IsOn from the service, so a failed change snaps back.
            if (_updatingUi) return;
            PttEnabledToggle.IsEnabled = false;
            try { await App.Services.PushToTalk.SetEnabledAsync(PttEnabledToggle.IsOn); }
            catch { App.Services.PushToTalk.ShowOperationMessage("Push-to-talk setting could not be changed."); }
            finally { RenderPushToTalk(); }
        }

        private void RenderPushToTalk()
        {
            GlobalPushToTalkService ptt = App.Services.PushToTalk;
            VoiceTransportService voice = App.Services.Voice;

            PttKeyText.Text = ptt.KeyLabel;
            // Restores the previous value instead of clearing it, so a call made inside another
            // guarded block keeps that guard in place.
            bool previousUpdating = _updatingUi;
            _updatingUi = true;
            try { PttEnabledToggle.IsOn = ptt.Enabled; }
            finally { _updatingUi = previousUpdating; }
            PttEnabledToggle.IsEnabled = true;

            if (ptt.IsCapturing)
            {
                PttStatusText.Text = ptt.StatusMessage;
                ChangePttButton.Content = "Cancel";
            }
            else
            {
                PttStatusText.Text = ptt.StatusMessage;
                ChangePttButton.Content = "Change key";
            }

            ChangePttButton.IsEnabled = ptt.Available;

            // The release delay only matters with push-to-talk on, so the slider is disabled and
            // its panel dimmed otherwise.
            PttReleaseDelaySlider.IsEnabled = ptt.Enabled;
            PttReleaseDelayPanel.Opacity = ptt.Enabled ? 1d : 0.55d;
            PttReleaseDelayText.Text = $"{App.Services.Settings.Current.PushToTalkReleaseDelayMs} ms";

            MuteVoiceButton.Content = voice.IsMuted ? "Unmute microphone" : "Mute microphone";
            DeafenVoiceButton.Content = voice.IsDeafened ? "Undeafen" : "Deafen";
            // Mute and deafen are only offered while voice is connected and not mid-connect.
            MuteVoiceButton.IsEnabled = voice.VoiceConnected && !voice.IsConnecting;
            DeafenVoiceButton.IsEnabled = voice.VoiceConnected && !voice.IsConnecting;

            // Precedence is deafened, muted, listen only, open mic, talking, idle; for example,
            // with push-to-talk off, a ready microphone and IsTalking set, the text is "Open mic".
            bool isTalking = voice.VoiceConnected && voice.MicrophoneReady && voice.IsTalking;
            TalkingStateText.Text = voice.IsDeafened ? "Deafened"
                : voice.IsMuted ? "Muted"
                : !voice.MicrophoneReady ? "Listen only"
                : !ptt.Enabled ? (voice.IsTalking ? "Open mic" : "Open mic idle")
                : isTalking ? "Talking"
                : "Idle";

            // Green only while actually talking and neither muted nor deafened, warning when muted
            // or deafened, muted text colour otherwise.
            string stateBrushKey = isTalking && !voice.IsMuted && !voice.IsDeafened ? "RagGoodBrush" : voice.IsMuted || voice.IsDeafened ? "RagWarnBrush" : "RagTextMutedBrush";
            if (Application.Current.Resources[stateBrushKey] is Brush stateBrush)
                TalkingStateDot.Fill = stateBrush;
        }

        private void ChangePtt_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts key capture or cancels one already in progress; the render
            // then switches its label.
            if (App.Services.PushToTalk.IsCapturing)
                App.Services.PushToTalk.CancelCapture();
            else
                App.Services.PushToTalk.BeginCapture();
            RenderPushToTalk();
        }

        private async void MuteVoice_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the toggle is awaited; RenderPushToTalk in the finally re-enables it
            // from the connection state. Failures are reported through the push-to-talk status
            // message.
            MuteVoiceButton.IsEnabled = false;
            try
            {
                VoiceOperationResult result = await App.Services.Voice.ToggleMuteAsync();
                if (!result.Success && !string.IsNullOrWhiteSpace(result.Message))
                    App.Services.PushToTalk.ShowOperationMessage(result.Message);
            }
            catch
            {
                App.Services.PushToTalk.ShowOperationMessage("Mute command could not be completed.");
            }
            finally { RenderPushToTalk(); }
        }

        private async void DeafenVoice_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as mute: the button is disabled during the await and failures show in the
            // push-to-talk status message.
            DeafenVoiceButton.IsEnabled = false;
            try
            {
                VoiceOperationResult result = await App.Services.Voice.ToggleDeafenAsync();
                if (!result.Success && !string.IsNullOrWhiteSpace(result.Message))
                    App.Services.PushToTalk.ShowOperationMessage(result.Message);
            }
            catch
            {
                App.Services.PushToTalk.ShowOperationMessage("Deafen command could not be completed.");
            }
            finally { RenderPushToTalk(); }
        }

        private void QueueSettingsSave()
        {
            // Skipped during programmatic updates so loading values does not trigger writes.
            if (_updatingUi) return;
            // Each call cancels the previous wait, so only the last change in a burst saves; three
            // slider moves 100 ms apart produce one save about 400 ms after the last.
            _saveCts?.Cancel();
            _saveCts?.Dispose();
            _saveCts = new CancellationTokenSource();
            _ = SaveAfterDelayAsync(_saveCts.Token);
        }

        private async Task SaveAfterDelayAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation during this delay ends the method quietly through the
                // OperationCanceledException catch.
                await Task.Delay(400, cancellationToken);
                await App.Services.Settings.SaveAsync();
                // SaveAsync is not given the token, so a save already under way finishes; if a
                // newer request cancelled this one meanwhile, the success text is left for that
                // newer save to report.
                if (!cancellationToken.IsCancellationRequested)
                    DispatcherQueue.TryEnqueue(() => AutoSaveText.Text = "Audio settings saved.");
            }
            catch (OperationCanceledException) { }
            catch
            { DispatcherQueue.TryEnqueue(() => AutoSaveText.Text = "Audio settings could not be saved."); }
        }

        /// <summary>
        /// Shows the device readiness title and detail; the dot keeps its colour if the brush key
        /// does not resolve to a Brush.
        /// </summary>
        private void SetAudioState(string title, string detail, string brushKey)
        {
            AudioStateText.Text = title;
            AudioStateDetailText.Text = detail;
            if (Application.Current.Resources[brushKey] is Brush brush)
                AudioStateDot.Fill = brush;
        }
    }
