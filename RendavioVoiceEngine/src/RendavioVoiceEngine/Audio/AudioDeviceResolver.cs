using NAudio.CoreAudioApi;

namespace RendavioVoiceEngine;

internal static class AudioDeviceResolver
{
    public static MMDevice ResolveInput(MMDeviceEnumerator enumerator, string? id, string? name)
        => Resolve(enumerator, DataFlow.Capture, id, name, "microphone");

    public static MMDevice ResolveOutput(MMDeviceEnumerator enumerator, string? id, string? name)
        => Resolve(enumerator, DataFlow.Render, id, name, "playback device");

    // By endpoint id, else by friendly name, else the default communications endpoint.
    private static MMDevice Resolve(MMDeviceEnumerator enumerator, DataFlow flow, string? id, string? name, string kind)
    {
        var devices = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).ToList();
        var selected = devices.FirstOrDefault(device => !string.IsNullOrWhiteSpace(id) && string.Equals(device.ID, id.Trim(), StringComparison.Ordinal))
            ?? devices.FirstOrDefault(device => !string.IsNullOrWhiteSpace(name) && string.Equals(device.FriendlyName, name.Trim(), StringComparison.OrdinalIgnoreCase));
        foreach (var device in devices.Where(device => !ReferenceEquals(device, selected)))
        {
            device.Dispose();
        }

        if (selected is not null)
        {
            return selected;
        }

        if (devices.Count == 0)
        {
            throw new InvalidOperationException($"No active {kind} is available.");
        }

        try
        {
            return enumerator.GetDefaultAudioEndpoint(flow, Role.Communications);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"No default {kind} is available.", ex);
        }
    }
}
