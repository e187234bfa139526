/*
 * Records system audio through WASAPI loopback and/or a chosen microphone, each into its own WAV
 * file named from the base path plus a suffix. Start opens the sources. A failure in the silence
 * player or in loopback only sets StartWarning, but a microphone failure throws out of Start.
 * Capture callbacks on their own threads write buffers under a shared lock unless Paused is set.
 * Stop marks the recorder stopped first, so the RecordingStopped handlers only log endings that
 * came earlier, which StopNote reports. Dispose tries to delete every path in Files, so callers
 * must move or copy the recordings before disposing.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Welmetia;

/// <summary>Ses kaydı: sistem sesi (cihaz loopback) ve/veya seçili mikrofon, ayrı WAV dosyalarına.</summary>
internal sealed class AudioRecorder : IDisposable
{
    private readonly string _basePath;
    /// <summary>
    /// Guards both writers between the capture callbacks and Stop, which disposes and nulls them.
    /// </summary>
    private readonly object _lock = new();

    private WasapiLoopbackCapture? _loop;
    private WasapiCapture? _mic;
    private WaveFileWriter? _loopWriter, _micWriter;
    // Loopback yalnız cihazda ses çalarken veri üretiyor; ses olmadığında kayıt eksik kalıyordu.
    // Sessiz bir akış açık tutularak sistem sesi akışı sürekli zaman damgası alıyor.
    private WasapiOut? _silence;
    /// <summary>
    /// Set before StopRecording, so the RecordingStopped events that Stop itself causes are not
    /// reported as early endings.
    /// </summary>
    private volatile bool _stopped;
    private volatile string? _loopEnded, _micEnded;

    /// <summary>
    /// Each path is added as soon as its writer is created, before capture starts, so Dispose can
    /// delete partial files.
    /// </summary>
    public List<string> Files { get; } = new();
    /// <summary>
    /// Buffers that arrive while this is true are dropped rather than written, so the paused time
    /// is missing from the files.
    /// </summary>
    public volatile bool Paused;

    /// <summary>Başlatmada bir kaynak açılamazsa (ör. loopback) kayda eklenir, kayıt durmaz.</summary>
    public string? StartWarning { get; private set; }

    /// <summary>Kayıt boyunca bir kaynak bitmiş olabilir (cihaz çıkarıldı/devre dışı).</summary>
    public string? StopNote
    {
        get
        {
            var parts = new List<string>();
            if (_loopEnded is not null) parts.Add("Sistem sesi kaydı erken kesildi (" + _loopEnded + "); kalan kısım sessiz.");
            if (_micEnded is not null) parts.Add("Mikrofon kaydı erken kesildi (" + _micEnded + "); kalan kısım sessiz.");
            // Null when neither source ended early; with both ended, the two messages are joined
            // by a newline.
            return parts.Count == 0 ? null : string.Join("\n", parts);
        }
    }

    public AudioRecorder(string basePath) => _basePath = basePath;

    private static string Reason(StoppedEventArgs e) =>
        e.Exception is null ? "cihaz kaydı bıraktı" : "cihaz çıkarılmış ya da devre dışı kalmış olabilir: " + e.Exception.Message;

    public void Start(bool systemAudio, string? micId)
    {
        if (systemAudio)
        {
            try
            {
                _silence = new WasapiOut(AudioClientShareMode.Shared, 100);
                _silence.Init(new SilenceProvider(new WaveFormat(44100, 16, 2)));
                _silence.Play();
            }
            catch (Exception ex)
            {
                _silence?.Dispose(); _silence = null;
                StartWarning = "Sistem sesi için sessizlik çalıcısı başlatılamadı (" + ex.Message + "); sessiz anlarda ses görüntüden kayabilir.";
            }

            try
            {
                _loop = new WasapiLoopbackCapture();
                var path = _basePath + "-sistem.wav";
                // The writer takes the loopback's own format, so captured bytes are written as
                // they arrive, with no conversion.
                _loopWriter = new WaveFileWriter(path, _loop.WaveFormat);
                Files.Add(path);
                _loop.DataAvailable += (_, e) =>
                {
                    if (Paused) return;   // duraklatılmış: eklenmiş süre sayılmaz
                    // After Stop nulls the writer under the same lock, a late buffer writes
                    // nothing instead of hitting a disposed writer.
                    lock (_lock) _loopWriter?.Write(e.Buffer, 0, e.BytesRecorded);
                };
                _loop.RecordingStopped += (_, e) => { if (!_stopped) _loopEnded = Reason(e); };
                _loop.StartRecording();
            }
            catch (Exception ex)
            {
                // Without loopback the microphone below still starts; the reason goes into the warning.
                StartWarning = "Sistem sesi kaydedilemiyor (" + ex.Message + "); kayıt sistem sesi olmadan sürüyor.";
            }
        }
        // Not wrapped in try: a bad device id makes Start throw while loopback may already be
        // running, so the caller still needs Dispose.
        if (!string.IsNullOrEmpty(micId))
        {
            using var enumr = new MMDeviceEnumerator();
            var device = enumr.GetDevice(micId);
            _mic = new WasapiCapture(device);
            var path = _basePath + "-mikrofon.wav";
            _micWriter = new WaveFileWriter(path, _mic.WaveFormat);
            Files.Add(path);
            _mic.DataAvailable += (_, e) =>
            {
                if (Paused) return;
                lock (_lock) _micWriter?.Write(e.Buffer, 0, e.BytesRecorded);
            };
            _mic.RecordingStopped += (_, e) => { if (!_stopped) _micEnded = Reason(e); };
            _mic.StartRecording();
        }
    }

    public void Stop()
    {
        // Makes a repeat call a no-op, since Dispose calls Stop again.
        if (_stopped) return;
        _stopped = true;
        try { _loop?.StopRecording(); } catch { }
        try { _mic?.StopRecording(); } catch { }
        try { _silence?.Stop(); } catch { }
        // Son örnekler dosyaya yazılsın diye kısa bir bekleme.
        Thread.Sleep(150);
        lock (_lock)
        {
            // Disposing the WaveFileWriter finishes the WAV header with the final data length.
            try { _loopWriter?.Dispose(); } catch { }
            _loopWriter = null;
            try { _micWriter?.Dispose(); } catch { }
            _micWriter = null;
        }
    }
    public void Dispose()
    {
        try { Stop(); } catch { }
        try { _loop?.Dispose(); } catch { }
        try { _mic?.Dispose(); } catch { }
        try { _silence?.Dispose(); } catch { }
        foreach (var f in Files) { try { File.Delete(f); } catch { } }
    }
}
