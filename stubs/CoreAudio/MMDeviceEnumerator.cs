// Stand-in for the Windows audio endpoints (WASAPI, NAudio.Wasapi 2.2.1), compiled instead of that
// package on non-Windows builds, where the endpoints do not exist. Only the members the callers use.
//
// Devices come from the folder named by the environment variable QUABEREL_AUDIO_DEVICES:
//   input-<name>.wav   a microphone: WasapiCapture streams the file in real time, in its own format, looping.
//   output-<name>.wav  a playback device (an empty file declares it): WasapiOut writes what it plays there.
// <name> is the FriendlyName, the file name is the ID. Every device is Active; the default endpoint of a
// flow (any Role) is its first file in ordinal name order. A missing or empty folder means no devices,
// and GetDefaultAudioEndpoint/GetDevice then throw COMException E_NOTFOUND like Windows does.
using System.Collections;
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All
}

public enum Role
{
    Console,
    Multimedia,
    Communications
}

[Flags]
public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8,
    All = 15
}

public enum AudioClientShareMode
{
    Shared,
    Exclusive
}

public sealed class MMDeviceEnumerator : IDisposable
{
    private const string FolderVariable = "QUABEREL_AUDIO_DEVICES";

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        => new((dwStateMask & DeviceState.Active) == 0 ? [] : Endpoints(dataFlow));

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Endpoints(dataFlow).Count > 0;

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        => Endpoints(dataFlow).FirstOrDefault() ?? throw NotFound();

    public MMDevice GetDevice(string id)
        => Endpoints(DataFlow.All).FirstOrDefault(device => device.ID == id) ?? throw NotFound();

    public void Dispose()
    {
    }

    private static COMException NotFound() => new("Element not found. (0x80070490)", unchecked((int)0x80070490));

    private static List<MMDevice> Endpoints(DataFlow dataFlow)
    {
        string? folder = Environment.GetEnvironmentVariable(FolderVariable);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return [];
        }
        List<MMDevice> devices = [];
        foreach (string path in Directory.GetFiles(folder, "*.wav").Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (dataFlow != DataFlow.Render && name.StartsWith("input-", StringComparison.Ordinal))
            {
                devices.Add(new MMDevice(path, name["input-".Length..], DataFlow.Capture));
            }
            else if (dataFlow != DataFlow.Capture && name.StartsWith("output-", StringComparison.Ordinal))
            {
                devices.Add(new MMDevice(path, name["output-".Length..], DataFlow.Render));
            }
        }
        return devices;
    }
}

public sealed class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly List<MMDevice> _devices;

    internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;

    public int Count => _devices.Count;
    public MMDevice this[int index] => _devices[index];
    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MMDevice : IDisposable
{
    internal MMDevice(string path, string friendlyName, DataFlow dataFlow)
    {
        FilePath = path;
        FriendlyName = friendlyName;
        DataFlow = dataFlow;
    }

    internal string FilePath { get; }
    public string ID => Path.GetFileName(FilePath);
    public string FriendlyName { get; }
    public DataFlow DataFlow { get; }
    public DeviceState State => DeviceState.Active;

    public override string ToString() => FriendlyName;

    public void Dispose()
    {
    }
}
