/*
 * Builds every application service in dependency order, then drives their lifetime through three
 * entry points that the host calls in turn: InitializeAsync, StartDesktopIntegrations and
 * ShutdownAsync. Initialization loads configuration and starts the background services in
 * sequence. The desktop windows start on a short delayed task, and any failure in one of them is
 * logged. Shutdown runs only once. It cancels and awaits that delayed task, saves settings,
 * disposes the window and input services, and then gives the network and audio services a shared
 * two-second budget before disposing them.
 */
using System.Diagnostics;
namespace QuabeRel.Services;
public sealed class AppServices
{
    /// <summary>
    /// The two int fields are 0/1 flags set through Interlocked so that concurrent callers see one
    /// winner. The task is kept so that shutdown can await a delayed start that is still running.
    /// </summary>
    private int _shutdownStarted; private int _desktopStartupStarted; private Task? _desktopStartupTask;
    private readonly CancellationTokenSource _desktopStartupCancellation=new();
    public InstanceConfigService Instance {get;}
    public SettingsService Settings {get;}
    public StartupRegistrationService Startup {get;}
    public AudioDeviceService Audio {get;}
    public GameAudioDuckingService GameAudioDucking {get;}
    public TrayIconService Tray {get;}
    public IHubApiClient Api {get;}
    public SecureSessionStore SessionStore {get;}
    public AppStateService State {get;}
    public UpdateService Update {get;}
    public VoiceTransportService Voice {get;}
    public RuntimeRecoveryService Recovery {get;}
    public GlobalPushToTalkService PushToTalk {get;}
    public MapLocationService Map {get;}
    public NativePlayOverlayHost PlayOverlay {get;}
    public MapWindowService MapWindows {get;}
    public GameOverlayService Overlay {get;}
    public AppServices()
    {
        // Each service is created after every service passed to its constructor, so reordering a
        // line can pass a null dependency.
        Instance=new InstanceConfigService(); Settings=new SettingsService(Instance); Startup=new StartupRegistrationService(Instance,Settings); Audio=new AudioDeviceService(); GameAudioDucking=new GameAudioDuckingService(Settings); Tray=new TrayIconService(Settings,Instance); Api=new HubApiClient(Instance); SessionStore=new SecureSessionStore(Instance); State=new AppStateService(Instance,Settings,Api,SessionStore); Update=new UpdateService(Instance); Voice=new VoiceTransportService(Instance,Settings,State,Api); Map=new MapLocationService(Instance,State,Api); Recovery=new RuntimeRecoveryService(State,Voice,Map); PushToTalk=new GlobalPushToTalkService(Settings,Voice); PlayOverlay=new NativePlayOverlayHost(Settings,Map); MapWindows=new MapWindowService(Settings,PushToTalk,PlayOverlay); Overlay=new GameOverlayService(Settings,Map,MapWindows,PlayOverlay);
    }
    public async Task InitializeAsync()
    {
        // The steps run strictly one after another. An exception from any step skips the rest and
        // propagates to the caller.
        await Instance.LoadAsync(); await Settings.LoadAsync(); Startup.EnsureCurrentSetting(); GameAudioDucking.Start(); await State.StartAsync(); Voice.Start(); Recovery.Start(); Map.Start();
    }
    public void StartDesktopIntegrations()
    {
        // Exchange returns the old value, so only the first call gets 0 and goes on. Later calls,
        // and any call after shutdown has begun, return at once.
        if(Volatile.Read(ref _shutdownStarted)!=0||Interlocked.Exchange(ref _desktopStartupStarted,1)!=0)return;
        // The global push-to-talk worker is intentionally process-wide. Start its thread
        // immediately rather than after the first app frame, so it never waits for startup polish work.
        PushToTalk.Start(); _desktopStartupTask=StartDesktopIntegrationsAfterFirstFrameAsync(_desktopStartupCancellation.Token);
    }
    private async Task StartDesktopIntegrationsAfterFirstFrameAsync(CancellationToken cancellationToken)
    {
        // The elapsed time includes the 90 ms and two 75 ms waits, so a clean run reports at least
        // about 240 ms.
        var elapsed=Stopwatch.StartNew();
        try
        {
            // Let the main window's first frame and initial layout complete before creating
            // additional native windows. Each integration below is still independently guarded,
            // so a failure cannot kill tray, updater, voice, or the main dashboard.
            await Task.Delay(90,cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // This counts the stages whose Start threw. For example, if only the map window fails,
            // the log reads "partially initialized (1 failed)".
            int failedStages=0;
            if(!TryStartIntegration("Native HUD", PlayOverlay.Start)) failedStages++; await Task.Delay(75,cancellationToken); cancellationToken.ThrowIfCancellationRequested();
            if(!TryStartIntegration("Map window", MapWindows.Start)) failedStages++; await Task.Delay(75,cancellationToken);cancellationToken.ThrowIfCancellationRequested();
            if(!TryStartIntegration("HP overlay controller", Overlay.Start)) failedStages++;
            StartupDiagnostics.Write(failedStages==0?$"Desktop integrations ready in {elapsed.ElapsedMilliseconds} ms after activation." : $"Desktop integrations partially initialized ({failedStages} failed) in {elapsed.ElapsedMilliseconds} ms.");
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){}
        catch(Exception exception)
        {
            // The exception is logged and not rethrown, so the task always completes normally and
            // ShutdownAsync can await it without a try block.
            StartupDiagnostics.Write($"Desktop integration startup failed: {exception.GetType().Name} 0x{exception.HResult:X8}");
        }
    }
    /// <summary>
    /// Runs one start action and turns any exception into a logged false. This lets the later
    /// stages run after an earlier one fails.
    /// </summary>
    private static bool TryStartIntegration(string name, Action start)
    {
        try{start();return true;}
        catch(Exception exception)
        {
            StartupDiagnostics.Write($"{name} startup failed: {exception.GetType().Name} 0x{exception.HResult:X8}");
            return false;
        }
    }
    public async Task ShutdownAsync()
    {
        // Only the first caller proceeds. A second call returns immediately and does not wait for
        // the first shutdown to finish.
        if(Interlocked.Exchange(ref _shutdownStarted,1)!=0)return;
        // Stop any delayed integration start before releasing its dependencies.
        _desktopStartupCancellation.Cancel(); if(_desktopStartupTask!=null)await _desktopStartupTask; _desktopStartupCancellation.Dispose();
        await GameAudioDucking.ShutdownAsync();
        try{await Settings.SaveAsync();}
        catch(Exception exception)
        {
            StartupDiagnostics.Write($"Final settings save failed: {exception.GetType().Name} 0x{exception.HResult:X8}");
        }
        // These are disposed in the reverse of their construction order, so each goes before the
        // services it was given.
        Overlay.Dispose();
        MapWindows.Dispose();
        PlayOverlay.Dispose();
        PushToTalk.Dispose();
        State.Stop(); Tray.Dispose();
        // One two-second token is shared by all four shutdown tasks, so together they get two
        // seconds, not two seconds each.
        using var shutdownCts=new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // If the budget runs out, the cancellation is logged. The finally block disposes every
        // remaining service whether cleanup finished, timed out or threw.
        try{await Task.WhenAll(Recovery.ShutdownAsync(shutdownCts.Token),Voice.ShutdownAsync(shutdownCts.Token),Map.ShutdownAsync(shutdownCts.Token),Audio.ShutdownAsync(shutdownCts.Token));}
        catch(OperationCanceledException){StartupDiagnostics.Write("Shutdown cleanup reached its time budget; forcing final cleanup.");}
        catch(Exception exception){StartupDiagnostics.Write($"Shutdown cleanup error: {exception.GetType().Name} 0x{exception.HResult:X8}");}
        finally{Recovery.Dispose();Voice.Dispose();Map.Dispose();Audio.Dispose();Update.Dispose();}
    }
}
