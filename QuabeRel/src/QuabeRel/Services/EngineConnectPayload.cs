/*
 * Two immutable records hold connection settings and nested audio settings, mapped to fixed
 * camelCase JSON keys through JsonPropertyName. Property initializers supply the defaults that
 * remain when a key is absent on deserialization.
 */
using System.Text.Json.Serialization;

namespace QuabeRel.Services;

internal sealed record EngineConnectPayload
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; init; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; init; } = string.Empty;

    [JsonPropertyName("audio")]
    public EngineAudioPayload Audio { get; init; } = new();
}

internal sealed record EngineAudioPayload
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
    /// Gain and volume default to 100 percent, voice enhancement and automatic mic level default
    /// on, and the noise gate defaults off with a -48 threshold.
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

    [JsonPropertyName("noiseGateThresholdDb")]
    public int NoiseGateThresholdDb { get; init; } = -48;
}
