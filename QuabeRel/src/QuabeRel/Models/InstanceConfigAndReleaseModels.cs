/*
 * Configuration and update-manifest shapes that carry only defaults. HubInstanceConfig groups
 * instance identity, hub client options and voice transport settings, while ReleaseManifest
 * describes one published release and its downloadable package.
 */
namespace QuabeRel.Models;

public sealed class HubInstanceConfig
{
    public HubInstanceSection Instance { get; set; } = new();
    public HubClientSection Hub { get; set; } = new();
    public VoiceTransportSection Voice { get; set; } = new();
}

public sealed class HubInstanceSection
{
    public string Name { get; set; } = "Ragtest";
    public string Environment { get; set; } = "test";
    public string DisplayName { get; set; } = "ragtest";
}

public sealed class HubClientSection
{
    /// <summary>
    /// Empty by default, so no endpoint is built in here.
    /// </summary>
    public string ApiBaseUrl { get; set; } = string.Empty;
    public bool VoiceEnabled { get; set; } = true;
    public bool MapEnabled { get; set; } = true;
    public string UpdateChannel { get; set; } = "beta";
    public string UpdateManifestUrl { get; set; } = string.Empty;
}

public sealed class VoiceTransportSection
{
    public string Provider { get; set; } = "mumble";
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// 64738 is the standard Mumble server port, matching the default Provider.
    /// </summary>
    public int Port { get; set; } = 64738;
    public string Channel { get; set; } = string.Empty;
    public string ServerTitle { get; set; } = "Rendavio Voice";
    public string Context { get; set; } = string.Empty;
    /// <summary>
    /// Relative, with Windows backslash separators; nothing here resolves it against a base
    /// directory.
    /// </summary>
    public string EngineRelativePath { get; set; } = @"Voice\RendavioVoiceEngine\RendavioVoiceEngine.exe";
}

public sealed class ReleaseManifest
{
    public int SchemaVersion { get; set; }
    public string Product { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    /// <summary>
    /// Kept as text; nothing here parses it as a timestamp.
    /// </summary>
    public string PublishedUtc { get; set; } = string.Empty;
    public int MinimumWindowsBuild { get; set; }
    public bool ForceUpdate { get; set; }
    public ReleasePackage Package { get; set; } = new();
}

public sealed class ReleasePackage
{
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// The expected SHA-256 digest as a string. SizeBytes is a long, so packages over 2 GB fit.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}

public sealed record VoiceOperationResult(bool Success, string Message);
