/*
 * Appends timestamped, redacted lines to a per-environment startup.log, rotating it at 2 MiB into
 * at most three numbered archives, and shows a native message box for fatal startup errors.
 * BuildSupportReport gathers build, OS and caller-supplied status together with the tails of
 * several logs into one text, redacted line by line and then again as a whole. Sanitize applies a
 * chain of four generated regexes for redaction. Writes are serialized through a static lock, and
 * each public path that touches files or the UI swallows its own exceptions.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace QuabeRel.Services;

public static partial class StartupDiagnostics
{
    private const long MaxLogBytes = 2L * 1024 * 1024;
    private const int MaxArchiveCount = 3;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    public static void Write(string message)
    {
        try
        {
            // The lock covers path resolution, rotation and the append, so two threads cannot
            // rotate and append to the same file at once. The path is resolved again from the
            // command line on every call.
            lock (Gate)
            {
                var path = ResolveLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                RotateIfNeeded(path);
                File.AppendAllText(path, $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {Sanitize(message)}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never become a second startup failure.
        }
    }

    public static void WriteException(string stage, Exception ex)
    {
        // Logs the full exception text, including stack trace and inner exceptions, and Write then
        // redacts it.
        Write($"FATAL at {stage}:{Environment.NewLine}{ex}");
    }

    public static void ShowFatal(string stage, Exception ex)
    {
        WriteException(stage, ex);
        // The dialog shows only the redacted message, while the full exception text went to the
        // log.
        var message = $"QuabeRel could not start.\n\nStage: {stage}\n\n{Sanitize(ex.Message)}\n\n" +
            $"A startup log was written to:\n{ResolveLogPath()}";
        try
        {
            MessageBox(IntPtr.Zero, message, "QuabeRel - Startup Error", 0x00000010);
        }
        catch
        {
            // Last-resort reporting must not throw from the UI thread handler.
        }
    }

    public static string BuildSupportReport(
        string environment,
        string server,
        string connection,
        string voice,
        string update)
    {
        var builder = new StringBuilder();
        var version = typeof(StartupDiagnostics).Assembly.GetName().Version;
        builder.AppendLine("QUABEREL DIAGNOSTICS");
        builder.AppendLine($"Generated: {DateTimeOffset.Now:O}");
        // Only Major.Minor.Build is reported, so the revision number is dropped.
        builder.AppendLine($"Version: {(version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}")}");
        builder.AppendLine($"OS: {RuntimeInformation.OSDescription}");
        builder.AppendLine($"Architecture: {RuntimeInformation.ProcessArchitecture}");
        builder.AppendLine($"Environment: {environment}");
        builder.AppendLine($"Server: {server}");
        builder.AppendLine($"Connection: {connection}");
        builder.AppendLine($"Voice: {voice}");
        builder.AppendLine($"Update: {update}");
        builder.AppendLine();
        builder.AppendLine("RECENT LOGS (redacted)");

        var logDirectory = ResolveEnvironmentLogDirectory();
        // Each file is read from the environment's own log directory; a missing file shows as "(no
        // log file)".
        foreach (var file in new[] { "launcher.log", "startup.log", "voice-engine.log" })
        {
            var path = Path.Combine(logDirectory, file);
            builder.AppendLine();
            builder.AppendLine($"--- {file} ---");
            builder.AppendLine(ReadLogTail(path, 80));
        }

        // The updater log is shared by all environments.
        var updaterLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuabeRel",
            "Logs",
            "Updater",
            "updater.log");
        builder.AppendLine();
        builder.AppendLine("--- updater.log ---");
        builder.AppendLine(ReadLogTail(updaterLog, 60));
        // The whole report is redacted again so that the caller-supplied status strings are
        // covered too.
        return Sanitize(builder.ToString());
    }

    private static string ResolveLogPath() => Path.Combine(ResolveEnvironmentLogDirectory(), "startup.log");

    public static string ResolveEnvironmentLogDirectory()
    {
        // Anything other than "test" maps to the Main folder.
        var environment = (ReadArgument("--environment") ?? "main").Trim().ToLowerInvariant();
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuabeRel",
            "Logs",
            environment == "test" ? "Test" : "Main");
    }

    private static string ReadLogTail(string path, int maxLines)
    {
        try
        {
            if (!File.Exists(path))
            {
                return "(no log file)";
            }

            // ReadLines streams the whole file but keeps only the last lines. At least one line is
            // requested even when maxLines is zero or negative.
            var lines = File.ReadLines(path).TakeLast(Math.Max(1, maxLines)).Select(Sanitize);
            return string.Join(Environment.NewLine, lines);
        }
        catch
        {
            return "(log unavailable)";
        }
    }

    private static void RotateIfNeeded(string path)
    {
        try
        {
            // Example with all archives present: .3 is deleted, .2 becomes .3, .1 becomes .2, and
            // the current log becomes .1, so the next append starts a fresh file.
            if (!File.Exists(path) || new FileInfo(path).Length < MaxLogBytes)
            {
                return;
            }

            var oldest = path + "." + MaxArchiveCount;
            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }

            // Moving from the highest index down keeps each archive from overwriting the next
            // before that one has moved.
            for (var index = MaxArchiveCount - 1; index >= 1; index--)
            {
                var source = path + "." + index;
                var target = path + "." + (index + 1);
                if (File.Exists(source))
                {
                    File.Move(source, target, true);
                }
            }

            File.Move(path, path + ".1", true);
        }
        catch
        {
            // A best-effort rotation failure should not prevent the current diagnostic line.
        }
    }

    private static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Bearer values and key=value secrets are replaced first, keeping their prefixes through
        // group 1. Next come three dot-separated segments of 20+, 6+ and 20+ characters, and
        // finally standalone runs of 17 to 20 digits.
        var sanitized = BearerRegex().Replace(value, "$1[REDACTED]");
        sanitized = SecretAssignmentRegex().Replace(sanitized, "$1[REDACTED]");
        sanitized = DiscordTokenRegex().Replace(sanitized, "[REDACTED_TOKEN]");
        sanitized = LongAccountIdRegex().Replace(sanitized, "[REDACTED_ID]");
        return sanitized;
    }

    private static string? ReadArgument(string name)
    {
        var args = Environment.GetCommandLineArgs();
        for (var i = 1; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    private static readonly object Gate = new();

    /// <summary>
    /// The digit lookarounds stop it from matching part of a longer number, so a 25-digit run stays
    /// untouched.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{17,20}(?!\d)")]
    private static partial Regex LongAccountIdRegex();

    [GeneratedRegex(@"(?<![A-Za-z0-9])[A-Za-z0-9_-]{20,}\.[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{20,}(?![A-Za-z0-9])")]
    private static partial Regex DiscordTokenRegex();

    /// <summary>
    /// Group 1 keeps the key, the separator and any opening quote. The value ends at whitespace, a
    /// comma, a semicolon or a quote, so "password=abc123;" becomes "password=[REDACTED];".
    /// </summary>
    [GeneratedRegex(@"(?i)(\b(?:session[_-]?token|access[_-]?token|refresh[_-]?token|poll[_-]?token|client[_-]?secret|bot[_-]?token|password|authorization)\b\s*[:=]\s*[\""']?)[^\s,;\""']+")]
    private static partial Regex SecretAssignmentRegex();

    [GeneratedRegex(@"(?i)(\bBearer\s+)[A-Za-z0-9._~+\-/]+=*")]
    private static partial Regex BearerRegex();
}
