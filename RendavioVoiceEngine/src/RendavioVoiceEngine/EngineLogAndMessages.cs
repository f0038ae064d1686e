/*
 * Writes a diagnostic text log with size-based rotation and redaction of secrets, and defines the
 * JSON message records the engine exchanges. EngineLog stays inert until Configure supplies a
 * path; each Write then takes one lock, rotates the file when it has reached its size limit, and
 * appends one timestamped, redacted line. The request, response, connection, audio and spatial
 * records map to camelCase JSON names through JsonPropertyName, and their initializers supply
 * defaults for any properties the JSON omits.
 */
using MumbleSharp;
using MumbleSharp.Model;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RendavioVoiceEngine;

internal static partial class EngineLog
{
    /// <summary>
    /// Size is checked before each append, so the live file can pass 2 MiB by the length of one
    /// message.
    /// </summary>
    private const long MaxLogBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Archives are named path.1 through path.3, with path.1 the newest.
    /// </summary>
    private const int MaxArchiveCount = 3;
    /// <summary>
    /// Serializes rotation and appending across threads in this process, so two writers never
    /// rotate at once.
    /// </summary>
    private static readonly object Gate = new();
    private static string _path = string.Empty;

    public static void Configure(string path)
    {
        // A null or whitespace-only path leaves logging disabled, because Write returns early.
        _path = path?.Trim() ?? string.Empty;
    }

    public static void Write(string message)
    {
        if (string.IsNullOrWhiteSpace(_path))
        {
            return;
        }

        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                RotateIfNeeded();
                File.AppendAllText(
                    _path,
                    $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {Sanitize(message)}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch
        {
            // Diagnostics must never break or block the voice engine.
        }
    }

    private static void RotateIfNeeded()
    {
        // No rotation happens while the live file is smaller than MaxLogBytes or does not exist
        // yet.
        if (!File.Exists(_path) || new FileInfo(_path).Length < MaxLogBytes)
        {
            return;
        }

        // The oldest archive is deleted first so the shift below stays within MaxArchiveCount
        // files.
        var oldest = $"{_path}.{MaxArchiveCount}";
        if (File.Exists(oldest))
        {
            File.Delete(oldest);
        }

        // The loop runs from the highest index down so no archive is overwritten before it moves:
        // with 3 archives, .2 goes to .3, then .1 goes to .2.
        for (var index = MaxArchiveCount - 1; index >= 1; index -= 1)
        {
            var source = $"{_path}.{index}";
            if (File.Exists(source))
            {
                File.Move(source, $"{_path}.{index + 1}", overwrite: true);
            }
        }

        // The live file becomes .1, and the next append creates a fresh file.
        File.Move(_path, $"{_path}.1", overwrite: true);
    }

    private static string Sanitize(string value)
    {
        // The keyword and its separator are kept through $1, so "password=abc" becomes
        // "password=[REDACTED]" and "Bearer xyz" becomes "Bearer [REDACTED]".
        var sanitized = BearerRegex().Replace(value, "$1[REDACTED]");
        return SecretAssignmentRegex().Replace(sanitized, "$1[REDACTED]");
    }

    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?i)(\bBearer\s+)[A-Za-z0-9._~+\-/]+=*")]
    private static partial System.Text.RegularExpressions.Regex BearerRegex();

    /// <summary>
    /// An optional opening quote is captured and kept, and the value ends at whitespace, a comma, a
    /// semicolon or a quote.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?i)(\b(?:session[_-]?token|access[_-]?token|refresh[_-]?token|poll[_-]?token|password|authorization)\b\s*[:=]\s*[\""']?)[^\s,;\""']+")]
    private static partial System.Text.RegularExpressions.Regex SecretAssignmentRegex();
}

internal sealed record EngineRequest
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("command")]
    public string Command { get; init; } = string.Empty;

    /// <summary>
    /// Nullable sections deserialize to null when the JSON omits them.
    /// </summary>
    [JsonPropertyName("connect")]
    public EngineConnectOptions? Connect { get; init; }

    [JsonPropertyName("value")]
    public bool? Value { get; init; }

    [JsonPropertyName("audio")]
    public EngineAudioOptions? Audio { get; init; }

    [JsonPropertyName("spatial")]
    public EngineSpatialFrame? Spatial { get; init; }
}

internal sealed record EngineResponse
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public EngineStatus? Status { get; init; }
}

internal sealed record EngineConnectOptions
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    /// <summary>
    /// Applies 64738 as the port when the JSON omits it.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; init; } = 64738;

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; init; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; init; } = string.Empty;

    [JsonPropertyName("audio")]
    public EngineAudioOptions Audio { get; init; } = new();
}

internal sealed record EngineAudioOptions
{
    [JsonPropertyName("inputId")]
    public string InputId { get; init; } = string.Empty;

    [JsonPropertyName("inputName")]
    public string InputName { get; init; } = string.Empty;

    [JsonPropertyName("outputId")]
    public string OutputId { get; init; } = string.Empty;

    [JsonPropertyName("outputName")]
    public string OutputName { get; init; } = string.Empty;

    /// <summary>
    /// Both percentages default to 100 when omitted, and nothing in these records clamps them.
    /// </summary>
    [JsonPropertyName("inputGainPercent")]
    public int InputGainPercent { get; init; } = 100;

    [JsonPropertyName("outputVolumePercent")]
    public int OutputVolumePercent { get; init; } = 100;

    [JsonPropertyName("voiceEnhancementEnabled")]
    public bool VoiceEnhancementEnabled { get; init; } = true;

    [JsonPropertyName("automaticMicLevelEnabled")]
    public bool AutomaticMicLevelEnabled { get; init; } = true;

    [JsonPropertyName("noiseGateEnabled")]
    public bool NoiseGateEnabled { get; init; }

    /// <summary>
    /// The gate is off by default, and -48 dB is the threshold used once it is enabled.
    /// </summary>
    [JsonPropertyName("noiseGateThresholdDb")]
    public int NoiseGateThresholdDb { get; init; } = -48;
}

internal sealed record EngineSpatialFrame
{
    [JsonPropertyName("listenerActive")]
    public bool ListenerActive { get; init; }

    [JsonPropertyName("frameSequence")]
    public uint FrameSequence { get; init; }

    [JsonPropertyName("sourceUnixMs")]
    public long SourceUnixMs { get; init; }

    /// <summary>
    /// Defaults to an empty array when omitted, so readers of a frame without speakers get a list
    /// they can enumerate.
    /// </summary>
    [JsonPropertyName("speakers")]
    public IReadOnlyList<EngineSpatialSpeaker> Speakers { get; init; } =
        Array.Empty<EngineSpatialSpeaker>();
}
