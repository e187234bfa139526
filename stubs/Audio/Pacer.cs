// Stand-in for the Windows audio device layer (NAudio.Wasapi / NAudio.WinMM), written for this program:
// the clock of the virtual sound card, shared by the captures and outputs.
using System.Diagnostics;
using NAudio.Wave;

namespace AudioStubs;

/// <summary>A background thread that every 10 ms hands <c>slice</c> a buffer and the number of bytes
/// (whole frames of <c>format</c>) that elapsed time owes, until stopped or <c>slice</c> returns false;
/// then runs <c>ended</c> once.</summary>
internal sealed class Pacer
{
    private readonly Thread _thread;
    private volatile bool _stop;

    public Pacer(WaveFormat format, Func<byte[], int, bool> slice, Action? ended = null)
    {
        _thread = new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            var buffer = new byte[format.BlockAlign * Math.Max(1, format.SampleRate / 10)];
            long done = 0;
            while (!_stop)
            {
                Thread.Sleep(10);
                long due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond);
                int count = (int)Math.Min(due - due % format.BlockAlign - done, buffer.Length);
                if (count <= 0) continue;
                done += count;
                if (!slice(buffer, count)) break;
            }
            ended?.Invoke();
        }) { IsBackground = true, Name = "virtual audio device" };
        _thread.Start();
    }

    public bool IsAlive => _thread.IsAlive;
    public bool Running => !_stop && _thread.IsAlive;
    public void Stop() => _stop = true;
    public void Join() { if (Thread.CurrentThread != _thread) _thread.Join(); }
}

/// <summary>An output device: reads its provider at real-time pace and drops the audio; stops when
/// the provider returns 0 bytes, as NAudio's players do.</summary>
internal sealed class Player
{
    private IWaveProvider? _source;
    private Pacer? _pacer;

    public PlaybackState State => _pacer is { Running: true } ? PlaybackState.Playing : PlaybackState.Stopped;

    public void Init(IWaveProvider source)
    {
        if (State != PlaybackState.Stopped) throw new InvalidOperationException("Can't re-initialize during playback");
        _source = source;
    }

    public void Play()
    {
        var source = _source ?? throw new InvalidOperationException("Must call Init first");
        if (State == PlaybackState.Playing) return;
        _pacer = new Pacer(source.WaveFormat, (buffer, count) => source.Read(buffer, 0, count) > 0);
    }

    public void Stop() { _pacer?.Stop(); _pacer?.Join(); }
}
