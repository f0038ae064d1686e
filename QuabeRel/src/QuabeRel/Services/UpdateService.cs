using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using QuabeRel.Infrastructure;
using QuabeRel.Models;

namespace QuabeRel.Services;

public sealed class UpdateService : ObservableObject, IDisposable
{
    private const string ProductName = "QuabeRel";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly InstanceConfigService _instance;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private ReleaseManifest? _manifest;
    private Uri? _manifestUri;
    private bool _isUpdateAvailable;
    private bool _isUpdateRequired;
    private bool _isBusy;
    private string _availableVersion = string.Empty;
    private string _statusLabel = "Updates not checked";
    private string _lastError = string.Empty;

    public UpdateService(InstanceConfigService instance)
    {
        _instance = instance;
    }

    public bool IsUpdateAvailable { get => _isUpdateAvailable; private set => SetProperty(ref _isUpdateAvailable, value); }

    public bool IsUpdateRequired { get => _isUpdateRequired; private set => SetProperty(ref _isUpdateRequired, value); }

    public string AvailableVersion { get => _availableVersion; private set => SetProperty(ref _availableVersion, value); }

    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    public string StatusLabel { get => _statusLabel; private set => SetProperty(ref _statusLabel, value); }

    public string LastError { get => _lastError; private set => SetProperty(ref _lastError, value); }

    /// <summary>The install holds a player release profile with auto-update, as the updater requires.</summary>
    public bool IsManagedPublicInstall
    {
        get
        {
            try
            {
                using var profile = JsonDocument.Parse(File.ReadAllText(Path.Combine(GetInstallRoot(), "release-profile.json")));
                var root = profile.RootElement;
                return root.TryGetProperty("profile", out var name) && name.ValueKind == JsonValueKind.String &&
                       string.Equals(name.GetString(), "player", StringComparison.OrdinalIgnoreCase) &&
                       root.TryGetProperty("autoUpdate", out var autoUpdate) && autoUpdate.ValueKind == JsonValueKind.True;
            }
            catch
            {
                return false;
            }
        }
    }

    public async Task<bool> CheckForUpdatesAsync()
    {
        if (IsBusy)
        {
            return false;
        }

        IsBusy = true;
        LastError = string.Empty;
        StatusLabel = "Checking for updates...";
        try
        {
            if (!IsManagedPublicInstall)
            {
                SetAvailable(null);
                StatusLabel = "Updates are managed separately";
                return false;
            }

            var hub = _instance.Current.Hub;
            var manifestUri = new Uri(hub.UpdateManifestUrl, UriKind.Absolute);
            var manifest = await _http.GetFromJsonAsync<ReleaseManifest>(manifestUri, Json)
                           ?? throw new InvalidDataException("The update manifest is empty.");
            var found = manifest.Product.Equals(ProductName, StringComparison.OrdinalIgnoreCase) &&
                        manifest.Channel.Equals(hub.UpdateChannel, StringComparison.OrdinalIgnoreCase) &&
                        manifest.Architecture.Equals(RuntimeInformation.ProcessArchitecture.ToString(), StringComparison.OrdinalIgnoreCase) &&
                        Version.TryParse(manifest.Version, out var available) &&
                        Normalize(available) > Normalize(GetRunningVersion());
            _manifestUri = manifestUri;
            SetAvailable(found ? manifest : null);
            StatusLabel = found ? $"Version {manifest.Version} available" : "QuabeRel is up to date";
            return found;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Update check failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            SetAvailable(null);
            StatusLabel = "Update check failed";
            LastError = "QuabeRel could not check for updates. Try again later.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Downloads and verifies the available package, then starts the updater; true means the app should shut down.</summary>
    public async Task<bool> DownloadAndLaunchUpdaterAsync()
    {
        var manifest = _manifest;
        if (IsBusy || manifest is null || _manifestUri is null || !IsManagedPublicInstall)
        {
            return false;
        }

        IsBusy = true;
        LastError = string.Empty;
        StatusLabel = $"Downloading version {manifest.Version}...";
        string? packagePath = null;
        try
        {
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuabeRel", "Updates");
            Directory.CreateDirectory(cache);
            packagePath = Path.Combine(cache, Path.GetFileName(manifest.Package.FileName));
            using (var response = await _http.GetAsync(new Uri(_manifestUri, manifest.Package.Url), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(packagePath);
                await response.Content.CopyToAsync(file);
            }

            StatusLabel = "Verifying the update...";
            string sha256;
            await using (var file = File.OpenRead(packagePath))
            {
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file)).ToLowerInvariant();
            }

            var size = new FileInfo(packagePath).Length;
            if (size != manifest.Package.SizeBytes || !sha256.Equals(manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("The downloaded update does not match its manifest.");
            }

            StartUpdater(packagePath, manifest.Version, sha256, size);
            StartupDiagnostics.Write($"Update {manifest.Version} verified; updater started.");
            StatusLabel = "Restarting to install the update...";
            return true;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"Update download failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            try
            {
                if (packagePath is not null) File.Delete(packagePath);
            }
            catch
            {
                // The update cache is rebuildable.
            }

            StatusLabel = "Update failed";
            LastError = ex is CryptographicException
                ? "The downloaded update could not be verified. Try again."
                : "QuabeRel could not download the update. Try again later.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    private void StartUpdater(string packagePath, string version, string sha256, long size)
    {
        // The updater replaces the install's Updater folder, so it runs from a copy outside the install.
        var root = GetInstallRoot();
        var source = Path.Combine(root, "Updater");
        var copy = Path.Combine(Path.GetTempPath(), "QuabeRelUpdater", Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(copy, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        var start = new ProcessStartInfo(Path.Combine(copy, "QuabeRelUpdater.exe")) { UseShellExecute = false, WorkingDirectory = copy };
        foreach (var argument in new[]
                 {
                     "--package", packagePath, "--install-dir", root, "--launcher", Path.Combine(root, "QuabeRel.exe"),
                     "--expected-version", version, "--sha256", sha256, "--size", size.ToString(CultureInfo.InvariantCulture),
                     "--wait-pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture)
                 })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException("The QuabeRel updater could not be started.");
    }

    private void SetAvailable(ReleaseManifest? manifest)
    {
        _manifest = manifest;
        AvailableVersion = manifest?.Version ?? string.Empty;
        IsUpdateRequired = manifest?.ForceUpdate == true;
        IsUpdateAvailable = manifest is not null;
    }

    /// <summary>The running app is the installed Runtime/QuabeRel.exe; the updater checks the same file's version.</summary>
    private Version GetRunningVersion() =>
        Version.Parse(FileVersionInfo.GetVersionInfo(Path.Combine(GetInstallRoot(), "Runtime", "QuabeRel.exe")).FileVersion
                      ?? throw new InvalidDataException("The installed QuabeRel version is unknown."));

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private string GetInstallRoot() =>
        Directory.GetParent(Path.GetDirectoryName(_instance.ConfigPath)
                            ?? throw new InvalidOperationException("QuabeRel config location is unavailable."))?.FullName
        ?? throw new InvalidOperationException("QuabeRel folder is unavailable.");
}
