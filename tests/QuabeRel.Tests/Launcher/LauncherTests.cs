/*
 * Runs the built launcher as a child process from a temp install folder and checks which runtime
 * command it starts and how it fails. Runtime/QuabeRel.exe is a shell script that writes its
 * arguments, one per line, to QuabeRel.exe.args beside itself and exits with the chosen code. Each
 * run gets XDG_DATA_HOME pointed at a temp data folder, and the launcher's log is read from there.
 * The field initializers give every test its own install and data folders.
 */
using System.Diagnostics;
using Xunit;

namespace QuabeRel.Tests.Launcher;

/// <summary>The built launcher (003) run as a process from an install folder; its runtime is a script recording its arguments.</summary>
public sealed class LauncherTests
{
    private readonly string _install = InstallLauncher("launcher");
    private readonly string _data = TestPaths.TempFolder("launcher-data");

    [Fact]
    public void StartsRuntimeForTheEnvironmentOfItsName()
    {
        var runtime = WriteRuntime(exitCode: 0);
        File.WriteAllText(Path.Combine(_install, "Config", "main.json"), "{}");
        File.WriteAllText(Path.Combine(_install, "Config", "test.json"), "{}");
        // The copy named QuabeRelTest.exe must choose environment test from its file name alone,
        // since both runs pass no arguments.
        File.Copy(Path.Combine(_install, "QuabeRel.exe"), Path.Combine(_install, "QuabeRelTest.exe"));

        foreach (var (name, environment) in new[] { ("QuabeRel.exe", "main"), ("QuabeRelTest.exe", "test") })
        {
            Assert.Equal(0, Run(Path.Combine(_install, name), [], _data));
            Assert.Equal(["--environment", environment, "--instance-config", Path.Combine(_install, "Config", environment + ".json")],
                File.ReadAllLines(runtime + ".args"));
        }
    }

    [Fact]
    public void FailedStartExitsOneWithStartupError()
    {
        var launcher = Path.Combine(_install, "QuabeRel.exe");
        // Log rereads the file at each call, so every check sees the latest run.
        string Log() => File.ReadAllText(Path.Combine(_data, "QuabeRel", "Logs", "Main", "launcher.log"));

        // No runtime file exists yet, so the missing runtime is reported.
        Assert.Equal(1, Run(launcher, [], _data));
        Assert.Contains("STARTUP ERROR: System.IO.FileNotFoundException: QuabeRel runtime is missing.", Log());

        // With the runtime present but no Config/main.json, the missing config is reported.
        WriteRuntime(exitCode: 3);
        Assert.Equal(1, Run(launcher, [], _data));
        Assert.Contains("STARTUP ERROR: System.IO.FileNotFoundException: QuabeRel MAIN config is missing.", Log());

        // With both present the script runs and exits 3, and the launcher reports the early exit
        // and itself exits 1.
        File.WriteAllText(Path.Combine(_install, "Config", "main.json"), "{}");
        Assert.Equal(1, Run(launcher, [], _data));
        Assert.Contains("STARTUP ERROR: System.InvalidOperationException: QuabeRel runtime exited during startup with code 3.", Log());
    }

    /// <summary>A folder holding the built launcher as QuabeRel.exe, with empty Runtime and Config folders.</summary>
    internal static string InstallLauncher(string name)
    {
        var install = TestPaths.TempFolder(name);
        foreach (var file in Directory.GetFiles(TestPaths.Output("QuabeRelLauncher")))
        {
            var fileName = Path.GetFileName(file);
            // The launcher file built without an extension is copied as QuabeRel.exe, the name the
            // tests start and the one the main environment comes from.
            File.Copy(file, Path.Combine(install, fileName == "QuabeRel" ? "QuabeRel.exe" : fileName));
        }

        Directory.CreateDirectory(Path.Combine(install, "Runtime"));
        Directory.CreateDirectory(Path.Combine(install, "Config"));
        return install;
    }

    /// <summary>Runs a program with LocalApplicationData (XDG_DATA_HOME) at dataHome and stubs/ on PATH.</summary>
    internal static int Run(string program, string[] arguments, string dataHome)
    {
        var startInfo = new ProcessStartInfo(program, arguments);
        startInfo.Environment["XDG_DATA_HOME"] = dataHome;
        startInfo.Environment["PATH"] = TestPaths.PathWithStubs;
        using var process = Process.Start(startInfo)!;
        // On timeout the whole process tree is killed, so no runtime child outlives the test.
        if (!process.WaitForExit(30_000))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"{program} did not exit within 30 s.");
        }

        return process.ExitCode;
    }

    private string WriteRuntime(int exitCode)
    {
        var runtime = Path.Combine(_install, "Runtime", "QuabeRel.exe");
        // printf '%s\n' "$@" writes each argument on its own line to "$0.args", the script's own
        // path plus .args.
        File.WriteAllText(runtime, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\nexit {exitCode}\n");
        // Outside Windows the script needs the execute bit for the launcher to start it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(runtime, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return runtime;
    }
}
