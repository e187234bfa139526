// Stand-in for the Windows audio device layer (NAudio.Wasapi's NAudio.CoreAudioApi), written for this
// program: one virtual sound card — a microphone "Mikrofon (sanal)" and speakers "Hoparlör (sanal)", both
// active and default for every role. Mute is a process-wide flag per endpoint; captures deliver silence.
using System.Collections;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render = 0, Capture = 1, All = 2 }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public enum Role { Console = 0, Multimedia = 1, Communications = 2 }

public enum AudioClientShareMode { Shared = 0, Exclusive = 1 }

/// <summary>One endpoint of the virtual sound card; shared by every MMDevice that wraps it.</summary>
internal sealed class Endpoint(string id, string name, DataFlow flow)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public DataFlow Flow { get; } = flow;
    public volatile bool Muted;
}

public class MMDeviceEnumerator : IDisposable
{
    private static readonly Endpoint[] Endpoints =
    {
        new("{0.0.1.00000000}.{6d3f1c2a-8b4e-4f7a-9c1d-2e5b7a9f0c13}", "Mikrofon (sanal)", DataFlow.Capture),
        new("{0.0.0.00000000}.{a4e2b7c9-1f3d-4c8e-b5a6-7d9e0f2c4b81}", "Hoparlör (sanal)", DataFlow.Render),
    };

    // Windows answers E_NOTFOUND ("Element not found") when no endpoint matches.
    private static COMException NotFound() => new("Element not found.", unchecked((int)0x80070490));

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
        new(Endpoints.Where(e => (dataFlow == DataFlow.All || e.Flow == dataFlow) && (dwStateMask & DeviceState.Active) != 0)
                     .Select(e => new MMDevice(e)).ToList());

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        new(Endpoints.FirstOrDefault(e => e.Flow == dataFlow) ?? throw NotFound());

    public MMDevice GetDevice(string id) =>
        new(Endpoints.FirstOrDefault(e => e.Id == id) ?? throw NotFound());

    public void Dispose() { }
}

public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly List<MMDevice> _devices;
    internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;
    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDevice : IDisposable
{
    private readonly Endpoint _endpoint;
    internal MMDevice(Endpoint endpoint) { _endpoint = endpoint; AudioEndpointVolume = new(endpoint); }
    public string ID => _endpoint.Id;
    public string FriendlyName => _endpoint.Name;
    public DeviceState State => DeviceState.Active;
    public AudioEndpointVolume AudioEndpointVolume { get; }
    public void Dispose() { }
}

public class AudioEndpointVolume
{
    private readonly Endpoint _endpoint;
    internal AudioEndpointVolume(Endpoint endpoint) => _endpoint = endpoint;
    public bool Mute { get => _endpoint.Muted; set => _endpoint.Muted = value; }
}

/// <summary>Shared-mode capture from an endpoint: zeroed buffers of 48 kHz stereo 32-bit float (the
/// usual WASAPI mix format, as WAVEFORMATEXTENSIBLE) at real-time pace until stopped.</summary>
public class WasapiCapture : IDisposable
{
    // Like NAudio, RecordingStopped is posted to the context the capture was created on, if any.
    private readonly SynchronizationContext? _sync = SynchronizationContext.Current;
    private AudioStubs.Pacer? _pacer;

    public WasapiCapture(MMDevice captureDevice) { }

    public WaveFormat WaveFormat { get; } = new WaveFormatExtensible(48000, 32, 2);
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_pacer is { IsAlive: true }) throw new InvalidOperationException("Previous recording still in progress");
        _pacer = new AudioStubs.Pacer(WaveFormat, (buffer, count) =>
        {
            Array.Clear(buffer, 0, count);
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
            return true;
        }, RaiseRecordingStopped);
    }

    public void StopRecording() => _pacer?.Stop();

    public void Dispose() { StopRecording(); _pacer?.Join(); }

    private void RaiseRecordingStopped()
    {
        var e = new StoppedEventArgs();
        if (_sync == null) RecordingStopped?.Invoke(this, e);
        else _sync.Post(_ => RecordingStopped?.Invoke(this, e), null);
    }
}
