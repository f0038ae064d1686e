using System.Diagnostics;
using System.Text.Json;
using QuabeRel.Models;
using QuabeRel.Services;
using Xunit;

namespace QuabeRel.Tests;

/// <summary>
/// stubs/HubServer run on a free 127.0.0.1 port, answering from a state file that the test writes
/// (camelCase JSON; shape in the README and stubs/HubServer/Program.cs). The server reads the file on
/// every request, so SetState changes what it answers next.
/// </summary>
internal sealed class HubStandIn : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names, the shape the state file uses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Process _process;

    private HubStandIn(Process process, string folder, string baseUrl)
    {
        _process = process;
        Folder = folder;
        BaseUrl = baseUrl;
    }

    /// <summary>The folder of the state file and instance configs.</summary>
    public string Folder { get; }

    /// <summary>http://127.0.0.1:port/</summary>
    public string BaseUrl { get; }

    public string StatePath => Path.Combine(Folder, "state.json");

    public static HubStandIn Start(object state, string? filesFolder = null)
    {
        var folder = TestPaths.TempFolder("hub");
        WriteState(Path.Combine(folder, "state.json"), state);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Port 0 lets the OS pick a free port, and the real URL is read back from the server's
        // output.
        foreach (var argument in new[] { Path.Combine(TestPaths.Output("stubs/HubServer"), "HubServer.dll"), "--urls", "http://127.0.0.1:0", "--state", Path.Combine(folder, "state.json") })
        {
            start.ArgumentList.Add(argument);
        }

        if (filesFolder is not null)
        {
            start.ArgumentList.Add("--files");
            start.ArgumentList.Add(filesFolder);
        }

        // Continuations do not run on the thread that reads the process output.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) =>
        {
            var at = e.Data?.IndexOf("Now listening on: ", StringComparison.Ordinal) ?? -1;
            // 18 is the length of "Now listening on: ". The URL always ends in exactly one slash.
            if (at >= 0) listening.TrySetResult(e.Data![(at + 18)..].Trim().TrimEnd('/') + "/");
        };
        // stderr is read and dropped so a full pipe cannot block the server.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // On timeout the whole process tree is killed before throwing.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            process.Kill(true);
            throw new TimeoutException("The Hub stand-in did not start.");
        }

        return new HubStandIn(process, folder, listening.Task.Result);
    }

    public void SetState(object state) => WriteState(StatePath, state);

    /// <summary>An InstanceConfigService loaded as the launcher starts the app: a config for this Hub, the environment argument alike.</summary>
    public async Task<InstanceConfigService> LoadInstanceAsync(Action<HubInstanceConfig>? configure = null)
    {
        var config = new HubInstanceConfig { Hub = { ApiBaseUrl = BaseUrl } };
        configure?.Invoke(config);
        // The file is named after the environment, and the same value is passed as --environment,
        // so the two always agree.
        var path = Path.Combine(Folder, config.Instance.Environment + ".json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(config));
        var instance = new InstanceConfigService(["--environment", config.Instance.Environment, "--instance-config", path]);
        await instance.LoadAsync();
        return instance;
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 15)
    {
        // This polls every 50 ms and returns at once if the condition already holds. It throws
        // only after the deadline has passed.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached in time.");
        }
    }

    public void Dispose()
    {
        // An InvalidOperationException from Kill or WaitForExit is ignored, so the handle is
        // always disposed.
        try { _process.Kill(true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
    }

    private static void WriteState(string path, object state)
    {
        // The state is written to a temp file and moved over the old one, so the server, which
        // reads on every request, never sees a partly written file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state, Json));
        File.Move(path + ".tmp", path, true);
    }
}

/// <summary>Tests that change process-wide environment (XDG_DATA_HOME = LocalApplicationData, PATH) run in this collection, alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessEnvironment
{
    public const string Name = "Process environment";

    /// <summary>Points LocalApplicationData at a new temp folder and puts stubs/ (xdg-open, explorer.exe) first on PATH.</summary>
    public static string UseFreshLocalAppData()
    {
        var folder = TestPaths.TempFolder("localappdata");
        // .NET on Linux resolves LocalApplicationData from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // The check keeps stubs/ from being prepended again on each call.
        if (!(Environment.GetEnvironmentVariable("PATH") ?? string.Empty).StartsWith(Path.Combine(TestPaths.RepoRoot, "stubs")))
        {
            Environment.SetEnvironmentVariable("PATH", TestPaths.PathWithStubs);
        }

        return folder;
    }
}
