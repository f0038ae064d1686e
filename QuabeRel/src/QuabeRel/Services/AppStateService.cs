/*
 * Holds the hub connection and sign-in state that bindings observe. It rebuilds an immutable
 * snapshot from the public status call and, when a session token exists, the account call.
 * StartAsync loads the stored token and starts one background task that refreshes at once and then
 * keeps polling, with delays that grow after failures. Discord sign-in opens the browser, polls
 * the hub until the flow resolves, stores the token and refreshes. Stop cancels both the sign-in
 * and the polling. StartAsync can be called again afterwards to begin fresh.
 */
using System.Diagnostics;
using QuabeRel.Infrastructure;
using QuabeRel.Models;

namespace QuabeRel.Services;

public sealed class AppStateService : ObservableObject
{
    private readonly InstanceConfigService _instance;
    private readonly SettingsService _settings;
    private readonly IHubApiClient _api;
    private readonly SecureSessionStore _sessionStore;
    /// <summary>
    /// Null until a status refresh succeeds, and reset to null on an instance mismatch or a null
    /// status. The failure labels depend on whether it is null.
    /// </summary>
    private HubSnapshot? _snapshot;
    private bool _isSigningIn;
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;
    private CancellationTokenSource? _signInCts;
    /// <summary>
    /// Reset to 0 by each successful refresh and raised by each failed one. It picks both the next
    /// poll delay and the connection label.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// A single-permit gate, so at most one sign-in flow runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _signInGate=new(1,1);
    private string _connectionLabel="Connecting";
    private string _authenticationMessage=string.Empty;
    private string _sessionToken=string.Empty;
    public AppStateService(InstanceConfigService instance,SettingsService settings,IHubApiClient api,SecureSessionStore sessionStore){_instance=instance;_settings=settings;_api=api;_sessionStore=sessionStore;}
    /// <summary>
    /// Server and Authentication are derived from the snapshot, so a change event is raised for
    /// them only when the snapshot really changes.
    /// </summary>
    public HubSnapshot? Snapshot{get=>_snapshot;private set{if(SetProperty(ref _snapshot,value)){Raise(nameof(Server));Raise(nameof(Authentication));}}}
    public ServerStatusModel? Server=>Snapshot?.Server;
    public AuthenticationStateModel? Authentication=>Snapshot?.Authentication;
    internal string? SessionToken=>_sessionToken;
    public string ConnectionLabel{get=>_connectionLabel;private set=>SetProperty(ref _connectionLabel,value);}
    public string AuthenticationMessage{get=>_authenticationMessage;private set=>SetProperty(ref _authenticationMessage,value);}
    public bool IsSigningIn{get=>_isSigningIn;private set=>SetProperty(ref _isSigningIn,value);}
    public async Task StartAsync()
    {
        // Cancelling the previous source first stops an earlier poll loop, so calling StartAsync
        // twice does not leave two loops running.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts=new CancellationTokenSource();
        // With invalid instance config, no poll task is started at all.
        if(!_instance.IsValid){Snapshot=null;ConnectionLabel="Setup unavailable";return;}
        // The stored token is loaded before the first refresh, so that refresh can already include
        // the account data.
        _sessionToken=await _sessionStore.LoadAsync();
        ConnectionLabel="Connecting";
        // Keep the first metadata request off the critical path. The initial status refresh
        // and polling loop share this lifetime-managed background source instead of racing each other.
        _pollTask=InitialRefreshAndPollAsync(_pollCts.Token);
    }

    /// <summary>
    /// Any exception that escapes a refresh ends polling for good; only the label records it, and
    /// nothing restarts the loop short of another StartAsync.
    /// </summary>
    private async Task InitialRefreshAndPollAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RefreshAsync(cancellationToken);
            await PollLoopAsync(cancellationToken);
        }
        catch(OperationCanceledException){}
        catch{ConnectionLabel=Snapshot is null?"Connection unavailable":"Reconnecting";}
    }
    public async Task SignInWithDiscordAsync()
    {
        // Rapid double-clicks must not launch multiple browser tabs or leave multiple local
        // pollers competing. The gate remains held for the entire browser authorization flow.
        if(!await _signInGate.WaitAsync(0))return;
        _signInCts?.Cancel();
        _signInCts?.Dispose();
        _signInCts=new CancellationTokenSource();
        var cancellationToken=_signInCts.Token;
        try
        {
            IsSigningIn=true;AuthenticationMessage="Opening Discord...";var start=await _api.StartDiscordLoginAsync(cancellationToken);
            // A URL that fails the check throws here, before any browser is opened.
            if(!TryValidateDiscordAuthorizationUrl(start.AuthorizationUrl,out var authorizationUri))throw new InvalidOperationException("Rendavio returned an invalid Discord authorization URL.");
            var startInfo=new ProcessStartInfo(authorizationUri.AbsoluteUri){UseShellExecute=true};
            // Start returns null when an already running browser takes the page; it throws when the page cannot be opened.
            Process.Start(startInfo)?.Dispose();
            AuthenticationMessage="Waiting for Discord authorization...";
            // Each pass waits one second, then polls. "pending" keeps looping. "authorized" with a
            // token signs in. Any other status ends the flow with the server's message or a
            // default one.
            while(DateTimeOffset.UtcNow<start.ExpiresUtc)
            {
                await Task.Delay(TimeSpan.FromSeconds(1),cancellationToken);
                var result=await _api.PollDiscordLoginAsync(new HubAuthPollRequest(start.FlowId,start.PollToken),cancellationToken);
                if(!result.Status.Equals("pending",StringComparison.OrdinalIgnoreCase))
                {
                    if(result.Status.Equals("authorized",StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(result.SessionToken))
                    {
                        _sessionToken=result.SessionToken;
                        await _sessionStore.SaveAsync(_sessionToken);
                        AuthenticationMessage=string.Empty;
                        // The refresh uses the sign-in token, so it is cancelled by Stop as well.
                        await RefreshAsync(cancellationToken);
                        return;
                    }
                    AuthenticationMessage=string.IsNullOrWhiteSpace(result.Message)?"Sign-in was not completed.":result.Message;
                    return;
                }
            }
            // This is reached only when the expiry time passes while every poll still returned
            // "pending".
            AuthenticationMessage="Sign-in request expired.";
        }
        catch(OperationCanceledException){}
        catch(Exception exception)
        {
            // Unlike the other log lines, this one also includes the exception message.
            StartupDiagnostics.Write($"Discord sign-in failed: {exception.GetType().Name} 0x{exception.HResult:X8} {exception.Message}");
            AuthenticationMessage="Discord sign-in could not be completed. Please try again.";
        }
        finally{IsSigningIn=false;_signInGate.Release();}
    }

    /// <summary>
    /// Accepts only an absolute https URL whose host is discord.com and whose path starts with
    /// /oauth2/authorize, ignoring case. A plain http URL or any other host fails, and the out
    /// value then stays null.
    /// </summary>
    private static bool TryValidateDiscordAuthorizationUrl(string? value,out Uri authorizationUri)
    {
        authorizationUri=null!;
        if(!Uri.TryCreate(value,UriKind.Absolute,out var candidate))return false;
        if(!candidate.Scheme.Equals(Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase))return false;
        if(!candidate.Host.Equals("discord.com",StringComparison.OrdinalIgnoreCase))return false;
        if(!candidate.AbsolutePath.StartsWith("/oauth2/authorize",StringComparison.OrdinalIgnoreCase))return false;
        authorizationUri=candidate;return true;
    }
    public async Task SignOutAsync()
    {
        // A failed server logout is ignored, so signing out always clears the local token.
        try{if(!string.IsNullOrWhiteSpace(_sessionToken))await _api.LogoutAsync(_sessionToken);}
        catch{/* offline logout still clears the local session */}
        // The refresh runs with an empty token, so it builds the signed-out snapshot.
        _sessionToken=string.Empty;await _sessionStore.ClearAsync();AuthenticationMessage=string.Empty;await RefreshAsync();
    }
    public async Task RefreshAsync(CancellationToken cancellationToken=default)
    {
        try
        {
            var status=await _api.GetPublicStatusAsync(cancellationToken);
            // Public status is the canonical environment anchor because unauthenticated
            // traffic can still mismatch before any authorization header exists.
            if(status is null){Snapshot=null;ConnectionLabel="Connection unavailable";return;}
            // On a mismatch this throws the INSTANCE_MISMATCH exception that the filtered catch
            // below turns into the "Environment mismatch" label.
            EnsureMatchingInstance(status);
            HubApiMeModel? me=null;
            if(!string.IsNullOrWhiteSpace(_sessionToken))
            {
                try{me=await _api.GetMeAsync(_sessionToken,cancellationToken);}
                catch(HubUnauthorizedException)
                {
                    // An expired session clears the stored token but does not fail the refresh.
                    // The snapshot is still built, as signed out.
                    _sessionToken=string.Empty;await _sessionStore.ClearAsync();
                    AuthenticationMessage="Your session expired. Sign in again.";
                }
            }
            Snapshot=Map(status,me);
            _consecutiveFailures=0;
            ConnectionLabel=status.Server.Online ? "Connected":"Connected • server offline";
        }
        catch(OperationCanceledException){}
        catch(InvalidOperationException exception)when(exception.Message.StartsWith("INSTANCE_MISMATCH",StringComparison.Ordinal))
        {Snapshot=null;ConnectionLabel="Environment mismatch";}
        catch
        {
            _consecutiveFailures++;
            // With no snapshot yet, the first two failures still show "Connecting" and the third
            // and later show "Connection unavailable". With a snapshot, any failure shows
            // "Reconnecting".
            ConnectionLabel=Snapshot is null ? _consecutiveFailures<=2?"Connecting":"Connection unavailable" : "Reconnecting";
        }
    }
    private async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        // The delay in seconds depends on the failure count: 0 gives 3, 1 gives 2, 2 gives 3, 3
        // gives 5, and 4 or more give 8.
        try{while(!cancellationToken.IsCancellationRequested){await Task.Delay(TimeSpan.FromSeconds(_consecutiveFailures switch{1=>2,2=>3,3=>5,>0=>8,_=>3}),cancellationToken);await RefreshAsync(cancellationToken);}}
        catch(OperationCanceledException){}
    }
    public void Stop()
    {
        // The fields are set to null, so a later StartAsync or sign-in creates fresh sources. The
        // poll task is dropped without being awaited.
        try{_signInCts?.Cancel();_signInCts?.Dispose();_signInCts=null;_pollCts?.Cancel();_pollCts?.Dispose();_pollCts=null;_pollTask=null;}catch{}
    }
    private void EnsureMatchingInstance(HubApiPublicStatusModel status)
    {
        // Only the expected values are trimmed. Both names are compared ignoring case, and a
        // mismatch in either one throws.
        var expectedEnvironment=_instance.Current.Instance.Environment.Trim();
        var expectedName=_instance.Current.Instance.Name.Trim();
        if(!status.Instance.Environment.Equals(expectedEnvironment,StringComparison.OrdinalIgnoreCase)||
           !status.Instance.Name.Equals(expectedName,StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"INSTANCE_MISMATCH expected={expectedEnvironment}/{expectedName} actual={status.Instance.Environment}/{status.Instance.Name}");
        }
    }
    private HubSnapshot Map(HubApiPublicStatusModel status,HubApiMeModel? me)
    {
        // When signed out, only the availability flag and prompt come from the status. When signed
        // in, the Steam link state picks the status text.
        var auth=me is null?new AuthenticationStateModel(status.Features.AuthenticationReady,false,false,string.Empty,string.Empty,string.Empty,string.Empty,status.Features.AuthenticationReady?"Sign in with Discord":"Discord sign-in is unavailable",null):new AuthenticationStateModel(true,true,me.Account.Linked,me.Discord.DisplayName,me.Discord.Username,me.Account.SteamId,me.Account.PlayerName,me.Account.Linked?"Discord and Steam linked":"Discord connected • Steam link required",me.SessionExpiresUtc);
        CurrentDinoModel? dino=null;
        // A dino is shown only when the account reports one online. Growth goes from a percentage
        // to 0–1 and is clamped, so 75 becomes 0.75 and 130 becomes 1.
        if(me?.CurrentDino is{Online:true}current)
            dino=new CurrentDinoModel(current.Species,current.PlayerName,(float)Math.Clamp(current.GrowthPercent/100.0,0,1),current.Alive,current.PositionAvailable);
        // The checks run in order: server voice disabled first, then signed out, then whether
        // Steam is linked.
        var voiceState=!status.Features.VoiceEnabled?"Disabled on this server":me is null?"Sign in required":me.Account.Linked?"Ready for voice setup":"Steam link required";
        // When signed out, the player summary shows zero counts and "—" as the founder text.
        return new HubSnapshot(new ServerStatusModel(status.Instance.Environment,status.Instance.ServerName,status.Server.Online,status.Server.OnlinePlayers,status.Server.Message,status.GeneratedUtc),dino,
            new VoiceStateModel(status.Features.VoiceEnabled,false,voiceState,_settings.Current.InputDevice,_settings.Current.OutputDevice,_settings.Current.PushToTalkEnabled?_settings.Current.PushToTalkKey:"Off"),
            new PlayerSummaryModel(me?.Account.Runes??0,me?.Account.StoredDinos??0,me?.Account.OwnedSkins??0,me is null?"—":me.Account.Founder?"Founder":"Not Founder"),auth);
    }
}
