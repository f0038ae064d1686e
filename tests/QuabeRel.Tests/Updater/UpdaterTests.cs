/*
 * Runs the built QuabeRelUpdater as a separate process against a fresh launcher install and a data
 * folder, and reads its results from the install and from the logs under that folder. Each test
 * instance gets its own install and data folders. The constructor marks the files a package would
 * replace with "old", so the assertions can tell replaced files from untouched ones. RunUpdater
 * passes the package's real size and, unless told otherwise, its real SHA-256, so each refusal
 * case depends on one changed argument or archive entry. WritePackage and WriteRuntime are
 * internal so the update service tests can build the same packages.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using QuabeRel.Tests.Launcher;
using Xunit;

namespace QuabeRel.Tests.Updater;

/// <summary>The built updater (002) run as a process against an installed player client and packages in the update cache.</summary>
public sealed class UpdaterTests
{
    /// <summary>
    /// Used as the runtime's FileVersion, in the package file name and as --expected-version, so
    /// the installed runtime can be checked against it.
    /// </summary>
    private const string Version = "2.4.6";
    private const string PlayerProfile = """{"profile":"player","autoUpdate":true}""";
    private readonly string _install = LauncherTests.InstallLauncher("updater");
    private readonly string _data = TestPaths.TempFolder("updater-data");

    public UpdaterTests()
    {
        File.WriteAllText(Path.Combine(_install, "Runtime", "QuabeRel.exe"), "old");
        File.WriteAllText(Path.Combine(_install, "Config", "main.json"), "old");
        // The install reads as a player build with auto update on, and every package carries the
        // same profile.
        File.WriteAllText(Path.Combine(_install, "release-profile.json"), PlayerProfile);
    }

    /// <summary>
    /// The updater accepts packages only from this folder, as the last refusal case shows.
    /// </summary>
    private string Cache => Path.Combine(_data, "QuabeRel", "Updates");
    private string ManagedEntries => Path.Combine(_install, ".rendavio-managed-entries.json");
    private string UpdaterLog => File.ReadAllText(Path.Combine(_data, "QuabeRel", "Logs", "Updater", "updater.log"));

    [Fact]
    public void InstallsVerifiedPackageAndRelaunchesLauncher()
    {
        File.WriteAllText(Path.Combine(_install, "THIRD_PARTY_NOTICES.md"), "old");
        // THIRD_PARTY_NOTICES.md is listed as managed but no package contains it, so a successful
        // install has to delete it as obsolete.
        File.WriteAllText(ManagedEntries, """["Config","QuabeRel.exe","THIRD_PARTY_NOTICES.md"]""");
        var package = WritePackage(Cache);

        Assert.Equal(0, RunUpdater(package));

        Assert.Equal("new", File.ReadAllText(Path.Combine(_install, "Config", "main.json")));
        Assert.Equal(Version, FileVersionInfo.GetVersionInfo(Path.Combine(_install, "Runtime", "QuabeRel.exe")).FileVersion);
        Assert.False(File.Exists(Path.Combine(_install, "THIRD_PARTY_NOTICES.md")));
        // The managed list is rewritten to the package's root entries. Both sides are ordered
        // because the order in the file is not part of the check.
        Assert.Equal(new[] { "Config", "QuabeRel.exe", "release-profile.json", "Runtime", "Updater", "Voice" }.Order(),
            JsonSerializer.Deserialize<string[]>(File.ReadAllText(ManagedEntries))!.Order());
        // A successful install removes the package from the cache.
        Assert.False(File.Exists(package));
        Assert.Contains("Backing up all replaced or obsolete managed entries.", UpdaterLog);
        // stubs/explorer.exe started the installed launcher, which logs under the same LocalAppData.
        var launcherLog = Path.Combine(_data, "QuabeRel", "Logs", "Main", "launcher.log");
        // Waits up to 10 s because the relaunched launcher runs by itself after the updater has
        // exited.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(launcherLog) && File.ReadAllText(launcherLog).Contains("Launcher starting. Executable=QuabeRel.exe"), 10_000));
    }

    [Fact]
    public void RefusesTamperedUnsafeOrMisplacedPackages()
    {
        var tampered = WritePackage(Cache);
        // The hash of the untouched package is passed below, so the altered file keeps its size
        // but no longer matches that hash.
        var sha256 = Sha256(tampered);
        var bytes = File.ReadAllBytes(tampered);
        bytes[^1] ^= 1;
        File.WriteAllBytes(tampered, bytes);
        Assert.Equal(1, RunUpdater(tampered, sha256));
        Assert.Contains("Downloaded update package hash changed before installation.", UpdaterLog);

        Assert.Equal(1, RunUpdater(WritePackage(Cache, extraEntry: "evil.txt")));
        Assert.Contains("The update archive contains an unexpected root entry.", UpdaterLog);

        Assert.Equal(1, RunUpdater(WritePackage(Cache, extraEntry: "Runtime/../../escape.txt")));
        Assert.Contains("The update archive contains an unsafe path.", UpdaterLog);

        Assert.Equal(1, RunUpdater(WritePackage(TestPaths.TempFolder("elsewhere"))));
        Assert.Contains("The update package is outside the QuabeRel update cache.", UpdaterLog);

        Assert.Equal("old", File.ReadAllText(Path.Combine(_install, "Config", "main.json")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(_install, "Runtime", "QuabeRel.exe")));
        // No refusal touches the old files or writes the managed entries file.
        Assert.False(File.Exists(ManagedEntries));
    }

    /// <summary>
    /// _data is handed to the process so that its logs and its update cache land under that folder.
    /// </summary>
    private int RunUpdater(string package, string? sha256 = null) => LauncherTests.Run(
        Path.Combine(TestPaths.Output("QuabeRelUpdater"), "QuabeRelUpdater"),
        ["--package", package, "--install-dir", _install, "--launcher", Path.Combine(_install, "QuabeRel.exe"),
         "--expected-version", Version, "--sha256", sha256 ?? Sha256(package),
         "--size", new FileInfo(package).Length.ToString(), "--wait-pid", "0"],
        _data);

    /// <summary>
    /// Uppercase hex, the form passed as --sha256 and written into manifests.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private string WritePackage(string folder, string? extraEntry = null) => WritePackage(folder, _install, Version, extraEntry);

    /// <summary>A player package: the launcher of install, a Runtime/QuabeRel.exe assembly with FileVersion version, and the required entries.</summary>
    internal static string WritePackage(string folder, string install, string version, string? extraEntry = null)
    {
        var content = TestPaths.TempFolder("package");
        // Together with the files written below, every package has the root entries Config, Voice,
        // Updater, release-profile.json, QuabeRel.exe and Runtime, which is the set the success
        // test expects in the managed list.
        foreach (var name in new[] { "Config/main.json", "Voice/RendavioVoiceEngine/RendavioVoiceEngine.exe", "Updater/QuabeRelUpdater.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(content, name))!);
            File.WriteAllText(Path.Combine(content, name), "new");
        }

        File.WriteAllText(Path.Combine(content, "release-profile.json"), PlayerProfile);
        // Copies the launcher that is already installed, so the relaunch after an update starts a
        // working launcher.
        File.Copy(Path.Combine(install, "QuabeRel.exe"), Path.Combine(content, "QuabeRel.exe"));
        Directory.CreateDirectory(Path.Combine(content, "Runtime"));
        WriteRuntime(Path.Combine(content, "Runtime", "QuabeRel.exe"), version);

        Directory.CreateDirectory(folder);
        // The random suffix keeps several packages of one version apart in one cache, because
        // CreateFromDirectory fails when the file already exists.
        var package = Path.Combine(folder, $"QuabeRel-{version}-{Guid.NewGuid():N}.zip");
        ZipFile.CreateFromDirectory(content, package);
        if (extraEntry is not null)
        {
            using var archive = ZipFile.Open(package, ZipArchiveMode.Update);
            // The entry is added after zipping as an empty entry, so the archive can hold names
            // that no folder could, such as one containing '..'.
            archive.CreateEntry(extraEntry);
        }

        return package;
    }

    /// <summary>A small managed assembly carrying the file version, as Runtime/QuabeRel.exe.</summary>
    internal static void WriteRuntime(string path, string version)
    {
        // Builds an assembly with no types whose only content is the AssemblyFileVersion
        // attribute, which FileVersionInfo then reports as FileVersion.
        var runtime = new PersistedAssemblyBuilder(new AssemblyName("QuabeRel"), typeof(object).Assembly,
            [new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [version])]);
        runtime.DefineDynamicModule("QuabeRel");
        runtime.Save(path);
    }
}
