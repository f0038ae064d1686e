/*
 * Tracks which keys are down so auto-repeated presses are ignored. Each fresh press either
 * completes a key binding or is raised as KeyboardKeyPressed. Presses and releases of the bound
 * key become SetTalkingAsync calls, chained one after another in a single queue. A release is
 * delayed, and a generation counter cancels it if the key is pressed again, so a quick re-press
 * keeps talking without a gap. With push-to-talk off, ApplyOpenMicrophone requests talking
 * whenever voice is connected, the microphone is ready, and voice is not muted, deafened or
 * running a microphone test. Start creates the hook thread, which pumps messages until Dispose
 * posts WM_QUIT.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using QuabeRel.Infrastructure;

namespace QuabeRel.Services;

// Process-wide keyboard for voice: a Windows low-level keyboard hook on its own thread turns the bound key
// into talking (released after PushToTalkReleaseDelayMs), binds a new key, and hands every key press to the
// map hotkeys. With push-to-talk off the microphone is open while voice is connected.
public sealed class GlobalPushToTalkService : ObservableObject, IDisposable
{
    private const int VkEscape = 0x1B;
    private const int WhKeyboardLl = 13;
    private const int WmQuit = 0x0012;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;

    private readonly SettingsService _settings;
    private readonly VoiceTransportService _voice;
    /// <summary>
    /// Indexed by virtual-key code 1–255.
    /// </summary>
    private readonly bool[] _keysDown = new bool[256];
    private readonly object _talkGate = new();
    /// <summary>
    /// The end of the talking chain. Each new request is added after it.
    /// </summary>
    private Task _talkQueue = Task.CompletedTask;
    /// <summary>
    /// Kept in a field so the delegate stays alive while native code holds the hook pointer.
    /// </summary>
    private LowLevelKeyboardProc? _hookProc;
    private Thread? _hookThread;
    /// <summary>
    /// Recorded on the hook thread so Dispose can post WM_QUIT to that thread.
    /// </summary>
    private uint _hookThreadId;
    /// <summary>
    /// Increased on each bound-key press and release. A delayed release acts only if no press or
    /// release came after it.
    /// </summary>
    private int _pressGeneration;
    private bool _keyHeld;
    private bool _available;
    private bool _isCapturing;
    /// <summary>
    /// While this is set, the bound key does not start talking.
    /// </summary>
    private bool _externalCapture;
    private bool _disposed;
    private string _statusMessage = string.Empty;

    public GlobalPushToTalkService(SettingsService settings, VoiceTransportService voice)
    {
        _settings = settings;
        _voice = voice;
        _voice.PropertyChanged += Voice_PropertyChanged;
        _statusMessage = BuildIdleStatus();
    }

    public event Action<int>? KeyboardKeyPressed;

    public bool Enabled => _settings.Current.PushToTalkEnabled;
    public int VirtualKey => _settings.Current.PushToTalkVirtualKey;
    public string KeyLabel => _settings.Current.PushToTalkKey;
    public bool Available { get => _available; private set => SetProperty(ref _available, value); }
    public bool IsCapturing { get => _isCapturing; private set => SetProperty(ref _isCapturing, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public void Start()
    {
        // Only one hook thread is created, and none after disposal or on systems other than
        // Windows.
        if (_disposed || _hookThread is not null || !OperatingSystem.IsWindows()) return;
        // A background thread, so it does not keep the process alive.
        _hookThread = new Thread(RunKeyboardHook) { IsBackground = true, Name = "QuabeRel push-to-talk" };
        _hookThread.Start();
    }

    public async Task SetEnabledAsync(bool enabled)
    {
        _settings.Current.PushToTalkEnabled = enabled;
        Raise(nameof(Enabled));
        StatusMessage = BuildIdleStatus();
        await _settings.SaveAsync();
        // Turning push-to-talk on stops any open-microphone talking unless the key is being held.
        if (enabled && !_keyHeld && _voice.IsTalking) RequestTalking(false);
        ApplyOpenMicrophone();
    }

    public void BeginCapture()
    {
        IsCapturing = true;
        StatusMessage = "Press a keyboard key for push-to-talk. Esc cancels.";
    }

    public void CancelCapture()
    {
        IsCapturing = false;
        StatusMessage = BuildIdleStatus();
    }

    public void ShowOperationMessage(string message) => StatusMessage = message;

    public void BeginExternalKeyboardCapture() => _externalCapture = true;

    public void EndExternalKeyboardCapture() => _externalCapture = false;

    /// <summary>
    /// Digits and letters become their character, so 0x41 gives "A". Numpad keys 0x60–0x69 give
    /// "Num 0" to "Num 9". Keys 0x70–0x87 give F1 to F24, since 0x70 minus 0x6F is 1.
    /// </summary>
    public static string GetBindingName(int virtualKey) => virtualKey switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
        >= 0x60 and <= 0x69 => $"Num {virtualKey - 0x60}",
        >= 0x70 and <= 0x87 => $"F{virtualKey - 0x6F}",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x10 => "Shift",
        0x11 => "Ctrl",
        0x12 => "Alt",
        0x14 => "Caps Lock",
        VkEscape => "Esc",
        0x20 => "Space",
        0x2D => "Insert",
        0x2E => "Delete",
        0xA0 => "Left Shift",
        0xA1 => "Right Shift",
        0xA2 => "Left Ctrl",
        0xA3 => "Right Ctrl",
        0xA4 => "Left Alt",
        0xA5 => "Right Alt",
        0xC0 => "`",
        _ => $"Key 0x{virtualKey:X2}"
    };

    // The hook's handler for one key event (auto-repeated key downs included).
    internal void OnKeyboardKey(int virtualKey, bool pressed)
    {
        // Codes outside 1–255 are ignored, which keeps the index inside _keysDown.
        if (_disposed || virtualKey is < 1 or > 255) return;
        // A key-down for a key that is already down is an auto-repeat.
        bool repeated = pressed && _keysDown[virtualKey];
        _keysDown[virtualKey] = pressed;
        if (pressed && !repeated)
        {
            if (IsCapturing)
            {
                // While a binding is being captured, the first fresh press becomes the binding. It
                // does not reach the map hotkeys or talking.
                CompleteCapture(virtualKey);
                return;
            }
            KeyboardKeyPressed?.Invoke(virtualKey);
        }

        if (virtualKey != VirtualKey) return;
        // Only a fresh press starts talking, and only with push-to-talk on and no external capture
        // in progress.
        if (pressed && !repeated && Enabled && !_externalCapture)
        {
            _keyHeld = true;
            // Raising the generation cancels any release that is still waiting.
            Interlocked.Increment(ref _pressGeneration);
            RequestTalking(true);
        }
        else if (!pressed && _keyHeld)
        {
            _keyHeld = false;
            // Example: the release raises the generation to 4 and waits for 4. If the key is
            // pressed again during the delay, the generation becomes 5, so the waiting release
            // does nothing.
            _ = ReleaseAfterDelayAsync(Interlocked.Increment(ref _pressGeneration));
        }
    }

    private void CompleteCapture(int virtualKey)
    {
        // Esc always cancels, so Esc can never be the bound key.
        if (virtualKey == VkEscape)
        {
            CancelCapture();
            return;
        }

        _settings.Current.PushToTalkVirtualKey = virtualKey;
        _settings.Current.PushToTalkKey = GetBindingName(virtualKey);
        IsCapturing = false;
        Raise(nameof(VirtualKey));
        Raise(nameof(KeyLabel));
        StatusMessage = $"Push-to-talk key set to {KeyLabel}.";
        // Not awaited; a failed save shows up in StatusMessage.
        _ = SaveSettingsAsync();
    }

    private async Task ReleaseAfterDelayAsync(int generation)
    {
        // A negative delay counts as zero.
        await Task.Delay(Math.Max(0, _settings.Current.PushToTalkReleaseDelayMs));
        if (generation == Volatile.Read(ref _pressGeneration)) RequestTalking(false);
    }

    // Talking requests reach the voice service one after another, in the order the keys were pressed.
    private void RequestTalking(bool talking)
    {
        lock (_talkGate)
        {
            // ContinueWith runs even if the previous request faulted, so one failure does not stop
            // the queue. Unwrap makes the new end of the chain the SetTalkingAsync task itself,
            // not the task that started it.
            _talkQueue = _talkQueue.ContinueWith(_ => _voice.SetTalkingAsync(talking), TaskScheduler.Default).Unwrap();
        }
    }

    private void Voice_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VoiceTransportService.VoiceConnected) or nameof(VoiceTransportService.MicrophoneReady)
            or nameof(VoiceTransportService.IsMuted) or nameof(VoiceTransportService.IsDeafened) or nameof(VoiceTransportService.MicrophoneTestActive))
        {
            ApplyOpenMicrophone();
        }
    }

    private void ApplyOpenMicrophone()
    {
        // This only ever starts talking; it does not stop talking when any of these conditions
        // turns false.
        if (!_disposed && !Enabled && !_voice.IsTalking && _voice.VoiceConnected && _voice.MicrophoneReady
            && !_voice.IsMuted && !_voice.IsDeafened && !_voice.MicrophoneTestActive)
        {
            RequestTalking(true);
        }
    }

    private async Task SaveSettingsAsync()
    {
        try
        {
            await _settings.SaveAsync();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Push-to-talk key save failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            ShowOperationMessage("Push-to-talk key could not be saved.");
        }
    }

    private string BuildIdleStatus() => !Enabled
        ? "Open microphone: you transmit while voice is connected."
        : Available ? $"Hold {KeyLabel} to talk." : "Push-to-talk keyboard hook is not running.";

    private void RunKeyboardHook()
    {
        _hookThreadId = GetCurrentThreadId();
        _hookProc = KeyboardHookCallback;
        // Uses thread id 0 and the main module's handle, which installs a low-level hook for the
        // whole desktop session.
        IntPtr hook = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(null), 0);
        // If the hook cannot be installed, Available stays false and the thread ends.
        if (hook == IntPtr.Zero)
        {
            StartupDiagnostics.Write($"Push-to-talk keyboard hook failed: 0x{Marshal.GetLastWin32Error():X8}");
            return;
        }

        Available = true;
        StatusMessage = BuildIdleStatus();
        try
        {
            // A low-level hook is called only while its thread pumps messages. GetMessage returns
            // 0 for WM_QUIT and -1 on error, and either ends the loop.
            while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0)
            {
            }
        }
        finally
        {
            UnhookWindowsHookEx(hook);
            Available = false;
        }
    }

    private IntPtr KeyboardHookCallback(int code, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes skip handling and go straight to the next hook.
        if (code >= 0)
        {
            try
            {
                int message = (int)wParam;
                if (message is WmKeyDown or WmSysKeyDown or WmKeyUp or WmSysKeyUp)
                {
                    // The first field of KBDLLHOOKSTRUCT is the virtual-key code.
                    OnKeyboardKey(Marshal.ReadInt32(lParam), message is WmKeyDown or WmSysKeyDown);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"Push-to-talk key handling failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            }
        }

        // Every event is passed on, so keys still reach other applications, including the game.
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _voice.PropertyChanged -= Voice_PropertyChanged;
        if (_hookThread is not null && OperatingSystem.IsWindows())
        {
            // WM_QUIT ends the hook thread's GetMessage loop. The join then waits at most one
            // second.
            PostThreadMessage(_hookThreadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
            _hookThread.Join(TimeSpan.FromSeconds(1));
        }
        // Stops talking if the key was still held when the service was disposed.
        if (_keyHeld) RequestTalking(false);
    }

    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Has the MSG layout so GetMessage can fill it. The contents are never read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out NativeMessage message, IntPtr window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}
