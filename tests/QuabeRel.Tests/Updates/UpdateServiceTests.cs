/*
 * Tests UpdateService, the app's update check and download, against manifests and packages that
 * HubStandIn serves from a temporary folder. The tests run in a staged player install whose
 * runtime reports 2.0.0.0. Publish rebuilds a package with UpdaterTests.WritePackage and rewrites
 * manifest.json, so each call replaces what the service sees on its next check. In the full path
 * the built updater really runs: this test assembly is started with dotnet as the app, its Program
 * entry point checks for an update and launches the updater, and the test waits for the relaunched
 * launcher. Membership in the ProcessEnvironment collection keeps these tests from running in
 * parallel with the other tests in that collection.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using QuabeRel.Models;
using QuabeRel.Services;
using QuabeRel.Tests.Launcher;
using QuabeRel.Tests.Updater;
using Xunit;

namespace QuabeRel.Tests.Updates;

/// <summary>UpdateService against a manifest and packages served by the Hub stand-in, in a staged player install running 2.0.0.</summary>
[Collection(ProcessEnvironment.Name)]
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _files = TestPaths.TempFolder("update-files");
    private readonly string _install = LauncherTests.InstallLauncher("update-install");
    private readonly HubStandIn _hub;

    public UpdateServiceTests()
    {
        // Starts with an empty Hub state, because only the served files folder matters for update
        // tests.
        _hub = HubStandIn.Start(new { }, _files);
        File.WriteAllText(Path.Combine(_install, "release-profile.json"), """{"profile":"player","autoUpdate":true}""");
        UpdaterTests.WriteRuntime(Path.Combine(_install, "Runtime", "QuabeRel.exe"), "2.0.0.0");
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new HubInstanceConfig
        {
            Instance = { Environment = "main" },
            Hub = { ApiBaseUrl = _hub.BaseUrl, UpdateManifestUrl = _hub.BaseUrl + "manifest.json" },
        }));
    }

    private string ConfigPath => Path.Combine(_install, "Config", "main.json");

    [Fact]
    public void InstallsNewerVersionThroughTheUpdaterAndRelaunches()
    {
        var data = TestPaths.TempFolder("update-data");
        var updater = Directory.CreateDirectory(Path.Combine(_install, "Updater")).FullName;
        foreach (var file in Directory.GetFiles(TestPaths.Output("QuabeRelUpdater")))
        {
            var name = Path.GetFileName(file);
            // The build output holds the host without an extension, and it is copied under the
            // .exe name that the package layout uses for the updater.
            File.Copy(file, Path.Combine(updater, name == "QuabeRelUpdater" ? "QuabeRelUpdater.exe" : name));
        }

        Publish("2.1.0");

        // The app's update path runs in its own process (Program below), which exits as the app does, so the updater's wait for it ends.
        Assert.Equal(0, LauncherTests.Run("dotnet", [typeof(Program).Assembly.Location, "--environment", "main", "--instance-config", ConfigPath], data));

        var launcherLog = Path.Combine(data, "QuabeRel", "Logs", "Main", "launcher.log");
        // The 40 s limit covers the app, the updater and the relaunched launcher, which each start
        // as separate processes.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(launcherLog) && File.ReadAllText(launcherLog).Contains("Launcher starting. Executable=QuabeRel.exe"), 40_000));
        Assert.Equal("2.1.0", FileVersionInfo.GetVersionInfo(Path.Combine(_install, "Runtime", "QuabeRel.exe")).FileVersion);
        Assert.Contains("Updater starting. Version=2.1.0", File.ReadAllText(Path.Combine(data, "QuabeRel", "Logs", "Updater", "updater.log")));
    }

    [Fact]
    public async Task RefusesTamperedPackageAndReportsFailedOrEmptyChecks()
    {
        // A fresh LocalAppData means the update cache is empty before the checks run.
        var cache = Path.Combine(ProcessEnvironment.UseFreshLocalAppData(), "QuabeRel", "Updates");
        var instance = new InstanceConfigService(["--environment", "main", "--instance-config", ConfigPath]);
        await instance.LoadAsync();
        using var update = new UpdateService(instance);

        // A manifest at the version already installed counts as no update and sets no error.
        Publish("2.0.0");
        Assert.False(await update.CheckForUpdatesAsync());
        Assert.Equal((false, ""), (update.IsUpdateAvailable, update.LastError));

        // The published hash differs from the package's real hash, so the check succeeds but the
        // download must fail verification.
        Publish("2.1.0", forceUpdate: true, sha256: new string('0', 64));
        Assert.True(await update.CheckForUpdatesAsync());
        Assert.Equal((true, "2.1.0"), (update.IsUpdateRequired, update.AvailableVersion));
        Assert.False(await update.DownloadAndLaunchUpdaterAsync());
        Assert.Equal("The downloaded update could not be verified. Try again.", update.LastError);
        // The download that failed verification is not left in the cache.
        Assert.Empty(Directory.GetFiles(cache));

        // Current is changed in place, and the next check uses the new URL.
        instance.Current.Hub.UpdateManifestUrl = _hub.BaseUrl + "missing.json";
        Assert.False(await update.CheckForUpdatesAsync());
        Assert.Equal("QuabeRel could not check for updates. Try again later.", update.LastError);

        instance.Current.Hub.UpdateManifestUrl = _hub.BaseUrl + "manifest.json";
        Publish("2.1.0");
        // Switching to a developer profile turns managed updates off without a new UpdateService:
        // there is no check, no download and no error message.
        File.WriteAllText(Path.Combine(_install, "release-profile.json"), """{"profile":"developer","autoUpdate":true}""");
        Assert.False(update.IsManagedPublicInstall);
        Assert.False(await update.CheckForUpdatesAsync());
        Assert.False(await update.DownloadAndLaunchUpdaterAsync());
        Assert.Equal("", update.LastError);
    }

    public void Dispose() => _hub.Dispose();

    /// <summary>Serves a package for version and a manifest for it (this product, channel and architecture).</summary>
    private void Publish(string version, bool forceUpdate = false, string? sha256 = null)
    {
        // The package goes into the served folder, and the manifest names it by file name alone.
        var package = UpdaterTests.WritePackage(_files, _install, version);
        File.WriteAllText(Path.Combine(_files, "manifest.json"), JsonSerializer.Serialize(new ReleaseManifest
        {
            Product = "QuabeRel", Channel = "beta", Version = version, ForceUpdate = forceUpdate,
            Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
            Package =
            {
                FileName = Path.GetFileName(package), Url = Path.GetFileName(package), SizeBytes = new FileInfo(package).Length,
                Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))),
            },
        }));
    }
}

/// <summary>
/// Entry point of this test assembly when UpdateServiceTests runs it with `dotnet`, as the launcher starts the app
/// (--environment, --instance-config): the app's update path, CheckForUpdatesAsync then DownloadAndLaunchUpdaterAsync.
/// </summary>
internal static class Program
{
    private static async Task<int> Main()
    {
        var instance = new InstanceConfigService();
        await instance.LoadAsync();
        using var update = new UpdateService(instance);
        // Because of the short-circuit, the download only runs when an update was found. The exit
        // code is 0 only when both steps succeed, which the test asserts.
        return await update.CheckForUpdatesAsync() && await update.DownloadAndLaunchUpdaterAsync() ? 0 : 1;
    }
}
