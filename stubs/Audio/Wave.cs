// Stand-in for the Windows audio device layer (NAudio.Wasapi / NAudio.WinMM types in NAudio.Wave),
// written for this program: loopback capture of the virtual speakers (silence), and outputs that pull
// from their provider at real-time pace and discard it.
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture()
        : base(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) { }
}

public class WasapiOut : IDisposable
{
    private readonly AudioStubs.Player _player = new();
    public WasapiOut(AudioClientShareMode shareMode, int latency) { }
    public void Init(IWaveProvider waveProvider) => _player.Init(waveProvider);
    public void Play() => _player.Play();
    public void Stop() => _player.Stop();
    public void Dispose() => _player.Stop();
}

public class WaveOutEvent : IDisposable
{
    private readonly AudioStubs.Player _player = new();
    public int DesiredLatency { get; set; } = 300;
    public PlaybackState PlaybackState => _player.State;
    public void Init(IWaveProvider waveProvider) => _player.Init(waveProvider);
    public void Play() => _player.Play();
    public void Stop() => _player.Stop();
    public void Dispose() => _player.Stop();
}
