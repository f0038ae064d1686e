/*
 * Replaces an installed application folder with the contents of a downloaded zip package, then
 * relaunches it. The run goes in order: parse and check the arguments, confirm the target folder
 * is an installed player build that allows auto-update, wait for its processes to exit, verify the
 * package's size and SHA-256, and validate and extract the archive into a temporary staging
 * folder. Next it backs up every entry it is about to replace, swaps in the new entries and
 * re-checks the version, restoring the backup if any install step throws. The top-level allow-list
 * and the hidden manifest of installed entries are shared by several checks and by the next run.
 * Any failure is logged, shown in a dialog and returned as exit code 1.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace QuabeRelUpdater;

internal static class Program
{
    /// <summary>
    /// Log file under the user's local application data folder; the array passed to Path.Combine is
    /// built with a collection expression.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        [Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuabeRel", "Logs", "Updater", "updater.log"]);

    private sealed record UpdateOptions(
        string PackagePath,
        string InstallDirectory,
        string LauncherPath,
        string ExpectedVersion,
        string ExpectedSha256,
        long ExpectedSize,
        int WaitPid)
    {
        /// <summary>
        /// Each option is read from a "--name value" pair, then checked in the order wait-pid,
        /// size, version, hash.
        /// </summary>
        public static UpdateOptions Parse(string[] args)
        {
            string Require(string name)
            {
                // The loop stops one short of the end, so a flag given as the last argument, with
                // no value after it, counts as missing. The first match wins and flag names ignore
                // case.
                for (var i = 0; i < args.Length - 1; i++)
                    if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                        return args[i + 1];
                throw new ArgumentException($"Missing required updater argument: {name}");
            }
            var package = Path.GetFullPath(Require("--package"));
            var installDir = Path.GetFullPath(Require("--install-dir"));
            var launcher = Path.GetFullPath(Require("--launcher"));
            var expectedVersion = Require("--expected-version").Trim();
            // The hash is lowercased before checking, so a value given in upper-case hex is
            // accepted.
            var expectedSha256 = Require("--sha256").Trim().ToLowerInvariant();
            var expectedSizeRaw = Require("--size");
            // A wait-pid of 0 is allowed and means there is no specific process to wait for; only
            // the by-name scan runs.
            if (!int.TryParse(Require("--wait-pid"), out var waitPid) || waitPid < 0)
                throw new ArgumentException("Invalid --wait-pid value.");
            if (!long.TryParse(expectedSizeRaw, out var expectedSize) || expectedSize <= 0)
                throw new ArgumentException("Invalid --size value.");
            if (string.IsNullOrWhiteSpace(expectedVersion))
                throw new ArgumentException("Expected version cannot be empty.");
            // The hash must be exactly 64 hex characters, which is the 32-byte SHA-256 digest
            // compared later.
            if (expectedSha256.Length != 64 || expectedSha256.Any(static c => !Uri.IsHexDigit(c)))
                throw new ArgumentException("Invalid --sha256 value.");
            return new UpdateOptions(package, installDir, launcher, expectedVersion, expectedSha256, expectedSize, waitPid);
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);
    /// <summary>
    /// Steps run strictly in order: the package is deleted, best effort, only after the new
    /// launcher has started, so a failed run leaves the download in place.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var options = UpdateOptions.Parse(args);
            ValidateInvocation(options);
            Log($"Updater starting. Version={options.ExpectedVersion} InstallDir={options.InstallDirectory}");
            // Files cannot be replaced while the application or its voice engine still runs from
            // the install folder, so the update waits for them first, for up to 25 seconds.
            WaitForRendavioProcesses(options.InstallDirectory, options.WaitPid, TimeSpan.FromSeconds(25));
            ApplyUpdate(options);
            LaunchNormally(options.LauncherPath);
            try { File.Delete(options.PackagePath); } catch { }
            Log("Update completed successfully.");
            return 0;
        }
        catch (Exception ex)
        {
            Log("UPDATE FAILED: " + ex);
            ShowError("QuabeRel could not finish the update.\n\n" +
                      ex.Message + "\n\nYour previous installation was restored when possible.\n\nLog:\n" + LogPath);
            return 1;
        }
    }

    /// <summary>
    /// Allow-list of top-level names, compared without case. Archive entries, staged entries and
    /// manifest entries must all appear in it, so the updater never deletes or writes any other
    /// top-level name.
    /// </summary>
    private static readonly HashSet<string> PublicPackageEntries = new(StringComparer.OrdinalIgnoreCase)
    {
        "QuabeRel.exe",
        "Runtime",
        "Voice",
        "Config",
        "Updater",
        "release-profile.json",
        "THIRD_PARTY_NOTICES.md"
    };
    /// <summary>
    /// Hidden JSON array of the top-level entries the last update installed. The next run reads it,
    /// so entries that a newer package no longer ships are removed as well.
    /// </summary>
    private const string ManagedManifestName = ".rendavio-managed-entries.json";

    private static void ApplyUpdate(UpdateOptions options)
    {
        if (!File.Exists(options.PackagePath)) throw new FileNotFoundException("The downloaded update package is missing.", options.PackagePath);
        // Hash, validate and extract through one handle that shuts out writers, so the files installed are the bytes verified.
        using var package = new FileStream(options.PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size and hash check runs on the same open stream that validation and extraction read
        // later.
        VerifyDownloadedPackage(options, package);
        if (!Directory.Exists(options.InstallDirectory)) throw new DirectoryNotFoundException("QuabeRel install directory was not found.");
        // A fresh folder name for each run keeps staging and backup apart from any earlier run's
        // leftovers.
        var temp = Path.Combine(Path.GetTempPath(), "QuabeRelUpdate", Guid.NewGuid().ToString("N"));
        var staging = Path.Combine(temp, "staging");
        var backup = Path.Combine(temp, "backup");
        Directory.CreateDirectory(staging); Directory.CreateDirectory(backup);
        var preserveRecoveryFiles = false;
        try
        {
            Log("Validating update archive."); ValidateArchive(package, staging);
            Log("Extracting update package."); ZipFile.ExtractToDirectory(package, staging, true);
            ValidatePackage(staging, options.ExpectedVersion);
            // Only the top-level names of the extracted tree are collected; the Cast drops
            // nullability after empty names are filtered out.
            var packageEntries = Directory.EnumerateFileSystemEntries(staging).Select(Path.GetFileName).Where(name => !string.IsNullOrWhiteSpace(name)).Cast<string>().ToArray();
            if (packageEntries.Length == 0 || packageEntries.Any(static name => !PublicPackageEntries.Contains(name)))
                throw new InvalidDataException("The update contains unexpected application files.");
            // A bad manifest throws here, before any backup or delete, so the install is left
            // untouched.
            var previousManagedEntries = LoadPreviouslyManagedEntries(options.InstallDirectory);
            // The replace set is the union of the new package's entries, the previously installed
            // ones and the manifest itself. An entry from the old manifest that is missing from
            // the package is backed up and deleted but not reinstalled.
            var entriesToReplace = new HashSet<string>(packageEntries, StringComparer.OrdinalIgnoreCase);
            entriesToReplace.UnionWith(previousManagedEntries);
            entriesToReplace.Add(ManagedManifestName);
            // Include legacy diagnostics/files only when present; current public installs normally lack
            // them. Unexpected unknown entries are deliberately preserved.
            foreach (var legacy in new[] { "QuabeRelTest.exe", "README.txt", "Updates" })
                if (File.Exists(Path.Combine(options.InstallDirectory, legacy)) || Directory.Exists(Path.Combine(options.InstallDirectory, legacy)))
                    entriesToReplace.Add(legacy);

            Log("Backing up all replaced or obsolete managed entries.");
            // Only entries that exist are copied, so the rollback below can tell from the backup
            // which entries to restore.
            foreach (var name in entriesToReplace)
            {
                var source = Path.Combine(options.InstallDirectory, name);
                var backupTarget = Path.Combine(backup, name);
                if (Directory.Exists(source) || File.Exists(source))
                    CopyEntry(source, backupTarget);
            }

            try
            {
                foreach (var name in entriesToReplace)
                    DeleteEntry(Path.Combine(options.InstallDirectory, name));
                Log("Installing new application entries.");
                foreach (var name in packageEntries)
                    CopyEntry(Path.Combine(staging, name), Path.Combine(options.InstallDirectory, name));
                // The version is checked again on the installed copy, so a bad copy still triggers
                // the rollback below.
                ValidateInstalledVersion(options.InstallDirectory, options.ExpectedVersion);
                ApplyCleanPublicLayout(options.InstallDirectory);
                // The manifest is written last, so it only lists the new entries once everything
                // before it has succeeded.
                WriteManagedEntries(options.InstallDirectory, packageEntries);
            }
            catch (Exception ex)
            {
                Log("Install failed; restoring all previously managed entries.");
                // Partly installed new entries are cleared first, so the restore copies into empty
                // paths and never merges old and new files.
                foreach (var name in entriesToReplace)
                {
                    try { DeleteEntry(Path.Combine(options.InstallDirectory, name)); } catch { }
                }
                var restoreFailures = new List<string>();
                foreach (var name in entriesToReplace)
                {
                    var backupPath = Path.Combine(backup, name);
                    // An entry that had no backup did not exist before the update, so it stays
                    // deleted.
                    if (!Directory.Exists(backupPath) && !File.Exists(backupPath)) continue;
                    try { CopyEntry(backupPath, Path.Combine(options.InstallDirectory, name)); }
                    catch (Exception restoreEx) { restoreFailures.Add($"{name}: {restoreEx.Message}"); }
                }
                if (restoreFailures.Count > 0)
                {
                    preserveRecoveryFiles = true;
                    Log("Rollback incomplete; backup retained at " + backup + ": " + string.Join(" | ", restoreFailures));
                    // The temporary folder is kept only in this case, so the user can recover the
                    // backup by hand.
                    throw new IOException("The update failed and automatic rollback was incomplete. Recovery files: " + backup, ex);
                }
                // The rollback worked, so the original install error is rethrown unchanged.
                throw;
            }
        }
        finally { if (!preserveRecoveryFiles) { try { Directory.Delete(temp, true); } catch { } } }
    }

    /// <summary>
    /// Returns an empty array when no manifest exists. Each name must be a bare, non-empty file
    /// name on the allow-list, and must not be "." or ".." or the manifest itself. Malformed JSON
    /// becomes InvalidDataException, while IO errors pass through unchanged.
    /// </summary>
    private static string[] LoadPreviouslyManagedEntries(string installDirectory)
    {
        var manifestPath = Path.Combine(installDirectory, ManagedManifestName);
        if (!File.Exists(manifestPath)) return Array.Empty<string>();
        try
        {
            // A manifest holding the JSON literal null deserializes to null and is rejected here.
            var entries = JsonSerializer.Deserialize<string[]>(File.ReadAllText(manifestPath)) ?? throw new InvalidDataException("Managed application manifest is empty.");
            if (entries.Any(static name => string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name is "." or "..") ||
                entries.Any(name => name.Equals(ManagedManifestName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Managed application manifest contains unsafe entries.");
            if (entries.Any(name => !PublicPackageEntries.Contains(name)))
                throw new InvalidDataException("Managed application manifest contains unsafe entries.");
            return entries;
        }
        catch (JsonException ex) { throw new InvalidDataException("Managed application manifest is invalid.", ex); }
    }

    private static void WriteManagedEntries(string installDirectory, string[] entries)
    {
        var manifestPath = Path.Combine(installDirectory, ManagedManifestName);
        var tempPath = manifestPath + ".tmp";
        try
        {
            // The entries are written to a side file and then moved over the manifest, so the
            // manifest is replaced as a whole. The sorting keeps the file order the same no matter
            // what order the directory listing returned.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(entries.OrderBy(static x => x).ToArray()));
            File.Move(tempPath, manifestPath, true);
            File.SetAttributes(manifestPath, File.GetAttributes(manifestPath) | FileAttributes.Hidden);
        }
        finally { try { File.Delete(tempPath); } catch { } }
    }

    /// <summary>
    /// Confirms that the launcher path is the install folder's own launcher, that the install has
    /// its launcher, runtime and profile, and that the package lies inside the per-user update
    /// cache.
    /// </summary>
    private static void ValidateInvocation(UpdateOptions options)
    {
        var launcher = Path.GetFullPath(Path.Combine(options.InstallDirectory, "QuabeRel.exe"));
        if (!launcher.Equals(options.LauncherPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The updater launch target is invalid.");
        var profilePath = Path.Combine(options.InstallDirectory, "release-profile.json");
        var runtime = Path.Combine(options.InstallDirectory, "Runtime", "QuabeRel.exe");
        // An exception thrown from here on is caught in Main, which ends the run before any file
        // is changed.
        if (!File.Exists(launcher) || !File.Exists(runtime) || !File.Exists(profilePath)) throw new InvalidDataException("The selected folder is not an installed QuabeRel player client.");
        using (var profileDocument = JsonDocument.Parse(File.ReadAllText(profilePath)))
        {
            var root = profileDocument.RootElement;
            var isPlayer = root.TryGetProperty("profile", out var profile) && profile.ValueKind == JsonValueKind.String && string.Equals(profile.GetString(), "player", StringComparison.OrdinalIgnoreCase);
            // Only a JSON boolean true counts; a string "true" or a missing key blocks the update.
            var updatesAllowed = root.TryGetProperty("autoUpdate", out var autoUpdate) && autoUpdate.ValueKind == JsonValueKind.True;
            if (!isPlayer || !updatesAllowed) throw new InvalidDataException("The installed QuabeRel profile does not allow player auto-update.");
        }
        var acceptedCache = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuabeRel", "Updates"));
        if (!IsPathInside(options.PackagePath, acceptedCache)) throw new InvalidDataException("The update package is outside the QuabeRel update cache.");
    }

    /// <summary>
    /// Checks entries from the archive's directory, before anything is extracted: each entry's root
    /// must be on the allow-list, file paths must be unique ignoring case, and each path must
    /// resolve inside the staging folder. The total declared uncompressed size is capped at 3 GiB.
    /// </summary>
    private static void ValidateArchive(Stream package, string stagingRoot)
    {
        // The trailing separator makes the prefix test strict, so a sibling folder such as
        // "stagingX" does not count as inside "staging".
        var staging = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        const long maxExpandedBytes = 3L * 1024 * 1024 * 1024;
        long declared = 0;
        using var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
        if (archive.Entries.Count == 0) throw new InvalidDataException("The update archive is empty.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var normalized = entry.FullName.Replace('\\', '/');
            var topLevel = normalized.Split('/', 2)[0];
            if (!PublicPackageEntries.Contains(topLevel))
                throw new InvalidDataException("The update archive contains an unexpected root entry.");
            // Directory entries end in '/' and are skipped by the duplicate test. For example
            // "Config/main.json" and "config\MAIN.json" normalize to the same key and are
            // rejected.
            if (!normalized.EndsWith('/') && !paths.Add(normalized))
                throw new InvalidDataException("The update archive has duplicate file paths.");
            // A name such as "Runtime/../../x" resolves above the staging folder and fails this
            // test, even though its root name is allowed.
            var target = Path.GetFullPath(Path.Combine(stagingRoot, entry.FullName));
            if (!target.StartsWith(staging, StringComparison.OrdinalIgnoreCase) &&
                !target.Equals(staging.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update archive contains an unsafe path.");
            // The sum uses checked arithmetic, so a sum that overflows throws OverflowException
            // and never wraps to a small number.
            declared = checked(declared + entry.Length);
            if (declared > maxExpandedBytes)
                throw new InvalidDataException("The update archive expands beyond the allowed size.");
        }
    }

    private static bool IsPathInside(string candidatePath, string parentPath)
    {
        // For example, with a parent of C:\Cache\Updates the prefix becomes C:\Cache\Updates\, so
        // C:\Cache\UpdatesOld\p.zip is outside, and so is the parent folder itself.
        var parent = Path.GetFullPath(parentPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(candidatePath).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    private static void VerifyDownloadedPackage(UpdateOptions options, Stream package)
    {
        // The cheap length check runs before hashing. The hash then reads from the stream's
        // current position, which is the start of the newly opened file.
        if (package.Length != options.ExpectedSize) throw new InvalidDataException("Downloaded update package size changed before installation.");
        var actual = SHA256.HashData(package);
        var expected = Convert.FromHexString(options.ExpectedSha256);
        // Both arrays are 32 bytes here; the comparison takes the same time wherever the bytes
        // differ.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected)) throw new CryptographicException("Downloaded update package hash changed before installation.");
    }

    /// <summary>
    /// Requires six specific files in the staged tree, rejects staged test artifacts, and applies
    /// the same player and auto-update profile rule as the installed copy before checking the
    /// runtime's version.
    /// </summary>
    private static void ValidatePackage(string staging, string expectedVersion)
    {
        foreach (var name in new[]
        {
            "QuabeRel.exe", Path.Combine("Runtime", "QuabeRel.exe"),
            Path.Combine("Config", "main.json"), Path.Combine("Voice", "RendavioVoiceEngine", "RendavioVoiceEngine.exe"),
            Path.Combine("Updater", "QuabeRelUpdater.exe"), "release-profile.json"
        })
            if (!File.Exists(Path.Combine(staging, name))) throw new InvalidDataException($"Update package is incomplete: {name}");
        if (File.Exists(Path.Combine(staging, "QuabeRelTest.exe")) || File.Exists(Path.Combine(staging, "Config", "test.json")))
            throw new InvalidDataException("The update package is not a public player build.");
        using var profileDocument = JsonDocument.Parse(File.ReadAllText(Path.Combine(staging, "release-profile.json")));
        var root = profileDocument.RootElement;
        var isPlayer = root.TryGetProperty("profile", out var profile) && profile.ValueKind == JsonValueKind.String && string.Equals(profile.GetString(), "player", StringComparison.OrdinalIgnoreCase);
        var updatesAllowed = root.TryGetProperty("autoUpdate", out var autoUpdate) && autoUpdate.ValueKind == JsonValueKind.True;
        if (!isPlayer || !updatesAllowed)
            throw new InvalidDataException("The update package release profile is invalid.");
        ValidateInstalledVersion(staging, expectedVersion);
    }

    private static void ValidateInstalledVersion(string root, string expectedVersion)
    {
        var runtime = Path.Combine(root, "Runtime", "QuabeRel.exe");
        if (!File.Exists(runtime)) throw new InvalidDataException("QuabeRel runtime is missing after update.");
        var installed = FileVersionInfo.GetVersionInfo(runtime).FileVersion ?? string.Empty;
        if (!installed.StartsWith(expectedVersion + ".", StringComparison.Ordinal) && !installed.Equals(expectedVersion, StringComparison.Ordinal))
            throw new InvalidDataException($"Update package version mismatch. Expected {expectedVersion}, found {installed}.");
    }

    /// <summary>
    /// Polls every 250 ms until the deadline. Each pass builds a fresh list of live matches: the
    /// given process ID, and processes with either executable name whose image lies inside the
    /// install folder. It returns as soon as a pass finds none and throws TimeoutException
    /// otherwise.
    /// </summary>
    private static void WaitForRendavioProcesses(string installDirectory, int waitPid, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var running = new List<Process>();
            try
            {
                if (waitPid > 0)
                {
                    try
                    {
                        // The given ID is waited on whatever its path; GetProcessById throws
                        // ArgumentException when no such process is running.
                        var owner = Process.GetProcessById(waitPid);
                        if (!owner.HasExited) running.Add(owner); else owner.Dispose();
                    }
                    catch (ArgumentException) { /* already gone */ }
                }
                foreach (var name in new[] { "QuabeRel", "RendavioVoiceEngine" })
                    foreach (var process in Process.GetProcessesByName(name))
                    {
                        // The updater's own process is skipped, in case it matches one of the
                        // names.
                        if (process.Id == Environment.ProcessId) { process.Dispose(); continue; }
                        if (ProcessBelongsToInstall(process, installDirectory)) running.Add(process);
                        else process.Dispose();
                    }
                if (running.Count == 0) return;
            }
            finally { foreach (var process in running) process.Dispose(); }
            Thread.Sleep(250);
        }
        throw new TimeoutException("QuabeRel or its voice engine did not close in time. Close QuabeRel and try the update again.");
    }

    private static bool ProcessBelongsToInstall(Process process, string installDirectory)
    {
        try
        {
            // Reading MainModule can throw for processes this one cannot inspect; those count as
            // not belonging, so they are not waited on.
            var module = process.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(module)) return false;
            var parent = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(module).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Handles either kind of entry: a directory is copied recursively, and a file is copied over
    /// any existing file after its parent folder is created.
    /// </summary>
    private static void CopyEntry(string source, string destination)
    {
        if (Directory.Exists(source)) { CopyDirectory(source, destination); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, true);
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // Directories are created in a separate pass first, so empty folders are copied too.
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, dir));
            Directory.CreateDirectory(target);
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// A path that does not exist is left alone, so callers can delete entries that may be absent.
    /// </summary>
    private static void DeleteEntry(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Sets the hidden attribute on the support folders and files, and removes the Updates folder
    /// and README.txt. Each step swallows its own errors, so a failure here never triggers the
    /// rollback.
    /// </summary>
    private static void ApplyCleanPublicLayout(string installDirectory)
    {
        foreach (var name in new[] { "Runtime", "Voice", "Config", "Updater" })
        {
            var path = Path.Combine(installDirectory, name);
            if (Directory.Exists(path))
            {
                try
                {
                    var attributes = File.GetAttributes(path);
                    File.SetAttributes(path, attributes | FileAttributes.Hidden);
                }
                catch { /* best-effort cosmetic cleanup */ }
            }
        }
        foreach (var file in new[] { "release-profile.json", "THIRD_PARTY_NOTICES.md" })
        {
            var path = Path.Combine(installDirectory, file);
            if (File.Exists(path))
            {
                try
                {
                    var attributes = File.GetAttributes(path);
                    File.SetAttributes(path, attributes | FileAttributes.Hidden);
                }
                catch { /* best-effort cosmetic cleanup */ }
            }
        }
        try
        {
            var updates = Path.Combine(installDirectory, "Updates");
            if (Directory.Exists(updates)) Directory.Delete(updates, true);
        }
        catch { /* cache is rebuildable */ }
        try
        {
            var readme = Path.Combine(installDirectory, "README.txt");
            if (File.Exists(readme)) File.Delete(readme);
        }
        catch { /* legacy diagnostic file only */ }
    }

    private static void LaunchNormally(string launcherPath)
    {
        if (!File.Exists(launcherPath)) throw new FileNotFoundException("Updated QuabeRel launcher is missing.", launcherPath);
        // Relaunch through the shell so the launcher starts non-elevated and without update data.
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = Quote(launcherPath), UseShellExecute = false, CreateNoWindow = true });
    }
    /// <summary>
    /// Wraps the value in double quotes, with backslash-escaped inner quotes, so a path with spaces
    /// reaches the shell as one argument.
    /// </summary>
    private static string Quote(string value) => '"' + value.Replace("\"", "\\\"") + '"';

    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Rotation runs before each append, so the file passes 2 MiB by at most one message.
            RotateLog();
            // Each line carries a local timestamp with its UTC offset.
            File.AppendAllText(LogPath, $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { /* logging must never break the update */ }
    }

    private static void RotateLog()
    {
        try
        {
            // For example, a log at 2 MiB or more is shifted this way: .2 becomes .3, .1 becomes
            // .2, and the live file becomes .1. The next append then starts a new file, and the
            // old .3 is overwritten.
            if (!File.Exists(LogPath) || new FileInfo(LogPath).Length < 2 * 1024 * 1024) return;
            for (var i = 3; i >= 1; i--)
            {
                var source = i == 1 ? LogPath : LogPath + "." + (i - 1);
                var target = LogPath + "." + i;
                if (File.Exists(source)) File.Move(source, target, true);
            }
        }
        catch { /* rotation is best effort */ }
    }

    private static void ShowError(string message)
    {
        // A zero window handle gives the dialog no owner window. Failures to show it are ignored,
        // so Main still returns its exit code.
        try { _ = MessageBox(0, message, "QuabeRel Update", 0x00000010); }
        catch { }
    }
}
