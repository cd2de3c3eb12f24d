// Stand-in for NAudio.Wasapi's device enumeration (Windows Core Audio, COM), used off Windows.
// It knows one render device, VB-Cable's "CABLE Input", present while the setting
// PRIRIVEL_CABLE_WAV names a file; WasapiOut writes what is played into it to that file.
namespace NAudio.CoreAudioApi;

public enum DataFlow { Render }

public enum DeviceState { Active = 1 }

public enum AudioClientShareMode { Shared }

public class MMDevice
{
    internal MMDevice(string friendlyName, string wavPath)
    {
        FriendlyName = friendlyName;
        WavPath = wavPath;
    }

    public string FriendlyName { get; }

    /// <summary>The file that stands for the device's output.</summary>
    internal string WavPath { get; }
}

public class MMDeviceEnumerator
{
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        var wavPath = Environment.GetEnvironmentVariable("PRIRIVEL_CABLE_WAV");
        if (string.IsNullOrEmpty(wavPath)) return [];
        return [new MMDevice("CABLE Input (VB-Audio Virtual Cable)", wavPath)];
    }
}
