using System;
using System.IO;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Codecs;
using NAudio.Wave;

namespace Welmetia;

/// <summary>
/// Ev sahibinin PC'sindeki sesi (varsayılan oynatma aygıtının loopback'i)
/// yakalayıp μ-law @ 24 kHz mono olarak paylaşılan oturumdaki misafirlere
/// yollar. Taşıma katmanından bağımsızdır; gönderim verilen delege ile yapılır.
/// <para/>
/// Gönderim tarafındaki tampon sınırı: ağ yavaşlarsa en eski parçalar
/// atılır (gecikmiş ses, atlanan sesten kötüdür) — ses kısa süre kesilebilir
/// ama gecikme birikmez.
/// </summary>
public sealed class HostAudioStreamer : IDisposable
{
    private readonly Func<byte[], Task> _send;
    private WasapiLoopbackCapture? _capture;
    private readonly MemoryStream _pending = new();
    private readonly object _lock = new();
    private double _pos; // monoya indirilmiş giriş örneklerinin kesir konumu
    private float _last;

    /// <summary>Gönderim tamponu üst sınırı (~300 ms); aşılırsa en eski atılır.</summary>
    private const int MaxBacklogBytes = 7200;
    private readonly System.Collections.Generic.Queue<byte[]> _outQ = new();
    private int _outBytes;
    private bool _pumping;

    public HostAudioStreamer(Func<byte[], Task> send) => _send = send;

    public bool Running => _capture != null;

    public void Start()
    {
        if (_capture != null) return;
        // Yakalama doğrudan varsayılan oynatma aygıtının WASAPI loopback'inden alınır.
        var cap = new WasapiLoopbackCapture();
        cap.DataAvailable += (_, e) => OnData(cap.WaveFormat, e.Buffer, e.BytesRecorded);
        // Interpolation state is reset so a new run does not continue from the previous run's
        // position.
        _pos = 0;
        _last = 0;
        cap.StartRecording();
        _capture = cap;
    }

    public void Stop()
    {
        var cap = _capture;
        // _capture is cleared before stopping so any late OnData call or running pump sees null
        // and stops.
        _capture = null;
        if (cap == null) return;
        try { cap.StopRecording(); } catch { /* zaten durmuş olabilir */ }
        cap.Dispose();
        lock (_lock) _pending.SetLength(0);
        lock (_outQ) { _outQ.Clear(); _outBytes = 0; }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Karışık (mix) biçimdeki ham örnekleri monoya indirir, doğrusal
    /// enterpolasyonla 24 kHz'e dönüştürür ve μ-law ile kodlar.
    /// </summary>
    private void OnData(WaveFormat fmt, byte[] buffer, int count)
    {
        if (count <= 0 || _capture == null) return;
        int channels = Math.Max(1, fmt.Channels);
        int bytesPerSample = fmt.BitsPerSample / 8;
        // Extensible 32-bit data is always read as float, never as Int32.
        bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat ||
                       (fmt.Encoding == WaveFormatEncoding.Extensible && fmt.BitsPerSample == 32);
        int frameBytes = bytesPerSample * channels;
        if (frameBytes == 0) return;
        int frames = count / frameBytes;
        if (frames == 0) return;

        // Monoya indirgenmiş tek örnek dizisi (ortalama).
        var mono = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float acc = 0;
            int o = i * frameBytes;
            for (int c = 0; c < channels; c++)
            {
                int p = o + c * bytesPerSample;
                float v = bytesPerSample switch
                {
                    4 => isFloat ? BitConverter.ToSingle(buffer, p)
                                 : BitConverter.ToInt32(buffer, p) / 2147483648f,
                    3 => (((buffer[p] << 8) | (buffer[p + 1] << 16) | (buffer[p + 2] << 24)) >> 8) / 8388608f,
                    2 => BitConverter.ToInt16(buffer, p) / 32768f,
                    _ => 0f,
                };
                acc += v;
            }
            mono[i] = acc / channels;
        }

        // Doğrusal enterpolasyon ile aygıt örnekleme hızı → 24 kHz. Kesirli
        // konum dilimler arasında taşınır; önceki dilimin son örneği _last'ta tutulur.
        double step = fmt.SampleRate / (double)RemoteAudioFormat.SampleRate;
        byte[]? ready = null;
        lock (_lock)
        {
            // The loop stops before the last frame because interpolation needs mono[i + 1]. That
            // frame becomes _last, which is used when _pos falls in [-1, 0) on the next buffer.
            while (_pos < frames - 1)
            {
                int i = (int)Math.Floor(_pos);
                double f = _pos - i;
                float a = i < 0 ? _last : mono[i];
                float b = mono[i + 1];
                float v = (float)(a + (b - a) * f);
                // Averaged or float input can exceed ±1.0, so the value is clamped before the
                // short cast.
                short s = (short)Math.Clamp(v * 32767f, short.MinValue, short.MaxValue);
                _pending.WriteByte(MuLawEncoder.LinearToMuLawSample(s));
                _pos += step;
            }
            // _pos is rebased so it is measured from the start of the next buffer.
            _pos -= frames;
            _last = mono[frames - 1];

            // ~960 B (~40 ms) paketler halinde misafirlere dağıtılır.
            if (_pending.Length >= RemoteAudioFormat.ChunkBytes)
            {
                ready = _pending.ToArray();
                _pending.SetLength(0);
            }
        }
        if (ready != null) Enqueue(ready);
    }

    /// <summary>
    /// Yakalama geri çağrısı hiçbir zaman ağı beklemez: paketler üst sınırlı
    /// bir kuyruğa konur; tampon aşılırsa en eskisi ATILIR (gecikmiş ses,
    /// atlanan sesten kötüdür), tek bir gönderim döngüsü sırayla pompalar.
    /// </summary>
    private void Enqueue(byte[] chunk)
    {
        bool spawn = false;
        lock (_outQ)
        {
            _outQ.Enqueue(chunk);
            _outBytes += chunk.Length;
            // Count > 1 always keeps the newest chunk, even when that chunk alone exceeds the
            // limit.
            while (_outBytes > MaxBacklogBytes && _outQ.Count > 1)
                _outBytes -= _outQ.Dequeue().Length;
            if (!_pumping)
            {
                _pumping = true;
                spawn = true;
            }
        }
        // _pumping is set under the lock, so at most one pump runs and chunks are sent in queue
        // order.
        if (spawn) _ = Task.Run(PumpAsync);
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            byte[] chunk;
            lock (_outQ)
            {
                // The pump exits when the queue is empty or capture has stopped. Any leftovers are
                // dropped and a later Enqueue starts a new pump.
                if (_outQ.Count == 0 || _capture == null)
                {
                    _outQ.Clear();
                    _outBytes = 0;
                    _pumping = false;
                    return;
                }
                chunk = _outQ.Dequeue();
                _outBytes -= chunk.Length;
            }
            try { await _send(chunk); } catch { /* tek ağ hatası, akışı öldürmez */ }
        }
    }
}
