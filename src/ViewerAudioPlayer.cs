using NAudio.Codecs;
using NAudio.Wave;

namespace Welmetia;

/// <summary>
/// Uzak bilgisayarın sesini çalar: μ-law 24 kHz mono parçaları 16 bit PCM'e çözüp tampona koyar.
/// Gecikme birikmesin diye tampon ~300 ms'yi aşınca eski ses atılır. Aygıt hataları yutulur.
/// </summary>
internal sealed class ViewerAudioPlayer : IDisposable
{
    private static readonly TimeSpan MaxLatency = TimeSpan.FromMilliseconds(300);   // HostAudioStreamer'ın gönderim sınırı kadar
    private readonly object _lock = new();
    private readonly BufferedWaveProvider _buffer = new(new WaveFormat(RemoteAudioFormat.SampleRate, 16, 1))
    {
        BufferDuration = TimeSpan.FromSeconds(2),
        DiscardOnBufferOverflow = true,
    };
    private WaveOutEvent? _out;
    private bool _failed, _disposed;

    /// <summary>Called on the receive thread.</summary>
    public void Add(byte[] mulaw)
    {
        var pcm = new byte[mulaw.Length * 2];
        for (int i = 0; i < mulaw.Length; i++)
        {
            short s = MuLawDecoder.MuLawToLinearSample(mulaw[i]);
            pcm[2 * i] = (byte)s;
            pcm[2 * i + 1] = (byte)(s >> 8);
        }
        lock (_lock)
        {
            if (_disposed) return;
            if (_buffer.BufferedDuration > MaxLatency) _buffer.ClearBuffer();
            _buffer.AddSamples(pcm, 0, pcm.Length);
            if (_out != null || _failed) return;
            try
            {
                _out = new WaveOutEvent { DesiredLatency = 100 };
                _out.Init(_buffer);
                _out.Play();
            }
            catch
            {
                // Ses aygıtı yok ya da açılamadı: ses çalınmaz, oturum sürer.
                _failed = true;
                try { _out?.Dispose(); } catch { }
                _out = null;
            }
        }
    }

    public void Reset()
    {
        lock (_lock) _buffer.ClearBuffer();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            try { _out?.Stop(); _out?.Dispose(); } catch { }
            _out = null;
        }
    }
}
