namespace QuabeRel.Tests;

/// <summary>Where the repository and the programs built beside their csproj are.</summary>
internal static class TestPaths
{
    public static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>Debug or Release, as this test assembly was built (bin/&lt;Configuration&gt;/net10.0).</summary>
    public static string Configuration { get; } =
        new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    /// <summary>The build output folder of a program, e.g. Output("QuabeRelUpdater").</summary>
    public static string Output(string projectFolder) =>
        Path.Combine(RepoRoot, projectFolder, "bin", Configuration, "net10.0");

    public static string TempFolder(string name)
    {
        // Eight GUID hex digits keep parallel tests and repeated runs apart. Nothing here deletes
        // the folders.
        var path = Path.Combine(Path.GetTempPath(), "quaberel-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>PATH with stubs/ first, so the shell stand-ins (explorer.exe, xdg-open) are found.</summary>
    public static string PathWithStubs =>
        Path.Combine(RepoRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The search walks up from the test output to the first folder holding .ci, and throws if
        // it reaches the root without one.
        while (directory is not null && !Directory.Exists(Path.Combine(directory.FullName, ".ci")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("Repository root (.ci) not found.");
    }
}
