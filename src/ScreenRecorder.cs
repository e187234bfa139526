using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Welmetia;

/// <summary>
/// Ekran/pencere kaydedici. Videoyu ffmpeg'e ham bgr24 kareler olarak akıtır (sıkıştırma ffmpeg'de yapılır).
/// Kare sayısını yakalama süresinden bağımsız tutan zamanlayıcı sayesinde video gerçek zamanlı oynar.
/// Ses (sistem sesi loopback ve/veya mikrofon) seçiliyse ayrı dosyalara kaydedilip sonunda görüntüyle
/// birleştirilir; GIF seçildiyse durdurma sonrası aynı görüntüden GIF üretilir.
/// </summary>
public sealed class ScreenRecorder
{
    /// <summary>PATH üzerindeki ffmpeg'i bulur; yoksa null.</summary>
    public static string? FindFfmpeg()
    {
        try
        {
            var psi = new ProcessStartInfo("where", "ffmpeg")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            if (p == null) return null;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(2000);
            // where prints every match, one per line. Trim removes the '\r' of CRLF, and the first
            // existing path wins.
            var first = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            return first != null && File.Exists(first) ? first : null;
        }
        catch { return null; }
    }

    /// <summary>Etkin mikrofonlar (cihaz kimliği, görünen ad).</summary>
    public static List<(string Id, string Name)> ListMicrophones()
    {
        var list = new List<(string Id, string Name)>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                // A device whose properties throw is skipped rather than ending the listing.
                try { list.Add((device.ID, device.FriendlyName)); } catch { }
            }
        }
        catch { }
        return list;
    }

    /// <summary>Kaydedicinin ne kaydedeceğine dair tercihler. GIF seçilirse ses kapalı.</summary>
    public sealed record Options(bool ShowCursor, bool SystemAudio, string? MicDeviceId, bool Gif = false);

    private Process? _ffmpeg;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private AudioRecorder? _audio;
    private string? _ffmpegPath;
    private string? _finalOutput;
    private string? _videoPath;       // sesli/GIF kayıtta ara görüntü MP4'ü
    private string? _gifOutput;       // null değilse stop sonrası GIF'e çevrilir
    private volatile bool _paused;
    private volatile bool _fatal;
    private TailBuffer? _errTail;     // ffmpeg hata çıktısının son parçası (çökme nedeni)
    private long _framesWritten;      // ffmpeg'e gerçekten yazılan kare sayısı (ses eşzamanlaması için)

    /// <summary>Duraklatma/devam: açıkken kare yazılmaz, zamanlayıcı saati durur (donan video yok).</summary>
    public void SetPaused(bool paused)
    {
        _paused = paused;
        if (_audio != null) _audio.Paused = paused;
    }
    public bool IsPaused => _paused;
    public bool IsRecording => _ffmpeg != null && !IsStopping;
    /// <summary>Durdurma sürüyor (ffmpeg kapanışı, birleştirme, GIF).</summary>
    public bool IsStopping { get; private set; }
    public event Action<string>? Error; // bilgi/uyarı (kayıt devam eder)
    /// <summary>Seçilen pencere kayıt sırasında kapatıldı → kayıt normal bitirilir.</summary>
    public event Action? SourceEnded;
    /// <summary>Kayıt döngüsü beklenmedik şekilde durdu (ör. ffmpeg çöktü).</summary>
    public event Action<string>? Fatal;
    private Task<string?>? _stopTask;

    /// <summary>ffmpeg'in yazdığı en son stderr parçası (çökme teşhisi için).</summary>
    public string LastFfmpegError => _errTail?.LastLines(4) ?? "";

    /// <summary>
    /// Ekran/sanal masaüstü alanını yakalayıp MP4 olarak kaydetmeye başlar.
    /// bounds Windows ekran koordinatları (Screen.Bounds), çok monitör dahil.
    /// </summary>
    public void Start(string ffmpegPath, string outputPath, Rectangle bounds, int fps, Options opts)
    {
        var size = EvenSize(bounds.Size);
        // The captured area shrinks with the rounded size, so the copied pixels match the frame
        // size exactly.
        var area = new Rectangle(bounds.Location, size); // boyut yuvarlandıysa alanı da buna uy
        StartCore(ffmpegPath, outputPath, size, fps, opts, () => new ScreenSource(area, opts.ShowCursor));
    }

    /// <summary>
    /// Tek pencere kaydı. Pencere boyutu değişirse içerik ölçeklenip siyah zemine ortalanır
    /// (kare boyutu sabit kalsın diye); kapanırsa kayıt normal biter.
    /// </summary>
    public void StartWindow(string ffmpegPath, string outputPath, nint hwnd, int fps, Options opts)
    {
        var b = WindowCapture.VisibleBounds(hwnd);
        // Each side is at least 64 before rounding. This size is fixed for the whole recording,
        // and later window resizes are scaled into it by WindowSource.
        var size = EvenSize(new Size(Math.Max(64, b.Width), Math.Max(64, b.Height)));
        StartCore(ffmpegPath, outputPath, size, fps, opts, () => new WindowSource(hwnd, opts.ShowCursor));
    }

    /// <summary>
    /// libx264 with yuv420p needs even dimensions. Clearing the low bit rounds down (1367 becomes
    /// 1366), and each side is at least 2.
    /// </summary>
    private static Size EvenSize(Size s) => new(Math.Max(2, s.Width & ~1), Math.Max(2, s.Height & ~1));

    private void StartCore(string ffmpegPath, string outputPath, Size size, int fps, Options opts,
        Func<IFrameSource> sourceFactory)
    {
        // Start is ignored while a recording or its stop is in progress, because _ffmpeg is only
        // cleared at the end of StopCoreAsync.
        if (_ffmpeg != null) return;

        // Önceki oturumlardan kalmış, bir günden eski geçici dosyaları temizle.
        CleanupStaleTemp();

        _ffmpegPath = ffmpegPath;
        _finalOutput = outputPath;
        _paused = false;
        _fatal = false;
        _framesWritten = 0;
        _fps = fps;
        _gifOutput = opts.Gif ? outputPath : null;
        bool wantAudio = !opts.Gif && (opts.SystemAudio || !string.IsNullOrEmpty(opts.MicDeviceId));
        // Sesli/GIF kayıtta görüntü önce geçici MP4'e yazılır (sonra birleştirilir/GIF'e çevrilir).
        _videoPath = (wantAudio || opts.Gif)
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!,
                Path.GetFileNameWithoutExtension(outputPath) + ".goruntu.mp4")
            : outputPath;
        // Yüksek kare hızında CPU yetişsin diye daha hızlı preset.
        var preset = fps > 30 ? "superfast" : "veryfast";
        // Frames arrive on stdin ("-i -"). "-r" makes each written frame last 1/fps, which is why
        // CaptureLoop paces by duplicating frames. "-loglevel error" keeps stderr to errors only.
        var args = $"-y -hide_banner -nostats -loglevel error -f rawvideo -pix_fmt bgr24 -s {size.Width}x{size.Height} -r {fps} -i - " +
                   $"-c:v libx264 -pix_fmt yuv420p -preset {preset} -crf 23 \"{_videoPath}\"";

        var psi = new ProcessStartInfo(ffmpegPath, args)
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        var ff = new Process { StartInfo = psi };
        ff.Start();
        _ffmpeg = ff;

        // ffmpeg'in stderr'ını arka planda oku — dolarsa ffmpeg bloklanıp kayıt donar.
        // Son kısmı hata mesajlarında göstermek için tutulur.
        var errTail = new TailBuffer(2048);
        _errTail = errTail;
        _ = Task.Run(async () =>
        {
            var buf = new char[512];
            try
            {
                int n;
                while ((n = await ff.StandardError.ReadAsync(buf, 0, buf.Length)) > 0)
                    errTail.Append(buf, n);
            }
            catch { }
        });

        string? audioWarn = null;
        if (wantAudio)
        {
            try
            {
                // The "WelmetiaKayit-" prefix is the one CleanupStaleTemp searches for.
                _audio = new AudioRecorder(Path.Combine(Path.GetTempPath(), "WelmetiaKayit-" + Guid.NewGuid().ToString("N")));
                _audio.Start(opts.SystemAudio, opts.MicDeviceId);
                // Başlatma uyarısı varsa kullanıcıya ilet.
                if (_audio.StartWarning != null) audioWarn = _audio.StartWarning;
            }
            catch (Exception ex)
            {
                // Ses alınamazsa görüntü kaydı yine de çalışsın.
                _audio?.Dispose();
                _audio = null;
                audioWarn = "Ses kaydı başlatılamadı, yalnızca görüntü kaydediliyor: " + ex.Message;
            }
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loopTask = Task.Run(() => CaptureLoop(ff, size, fps, sourceFactory, ct));

        if (audioWarn != null) Error?.Invoke(audioWarn);
    }

    private int _fps;

    /// <summary>
    /// Kare yakalama süresi kare aralığını aşarsa sabit aralıklı yazım hızlandırılmış video üretirdi.
    /// Çözüm: saat her turda o ana kadar gereken toplam kare sayısını hesaplar ve eksiği kadar
    /// son kareyi yazar; böylece video gerçek zamanlı kalır. ffmpeg'e yazılan sayı _framesWritten.
    /// </summary>
    private async Task CaptureLoop(Process ff, Size size, int fps, Func<IFrameSource> sourceFactory, CancellationToken ct)
    {
        try
        {
            using var source = sourceFactory();
            var rowBytes = size.Width * 3;
            // Tightly packed bgr24 frame sized to match the "-s WxH" given to ffmpeg. For example,
            // 1280x720 gives 3840 bytes per row and 2,764,800 per frame. Format24bppRgb keeps
            // bytes in B,G,R order, which matches bgr24.
            var frameBuffer = new byte[rowBytes * size.Height];
            using var bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
            var stdin = ff.StandardInput.BaseStream;
            // A 1 ms timer period makes the short Task.Delay waits closer to their requested
            // length. PeriodScope undoes it on every exit from the loop.
            try { timeBeginPeriod(1); } catch { } // winmm yoksa (Mono) varsayılan çözünürlükle devam
            using var _ = new PeriodScope();
            var clock = Stopwatch.StartNew();
            long written = 0;
            while (!ct.IsCancellationRequested)
            {
                if (_paused)
                {
                    // Paused time is left out of Elapsed. Otherwise the target would jump after
                    // resume, and the loop would pour up to fps copies of one frame per turn until
                    // it caught up.
                    if (clock.IsRunning) clock.Stop(); // saat dursun: devamda video tam gerçek zamanlı kalır
                    await Task.Delay(60, ct);
                    continue;
                }
                if (!clock.IsRunning) clock.Start();

                FrameState state;
                try { state = source.Render(bmp); }
                catch (OperationCanceledException) { throw; } // durdurma sinyali, "atlanan kare" değil
                catch { state = FrameState.Skipped; }
                // A closed window ends the loop without Fatal. SourceEnded is raised on the loop's
                // thread.
                if (state == FrameState.Ended) { SourceEnded?.Invoke(); return; } // hedef pencere kapandı
                // On Skipped, frameBuffer still holds the previous frame and that is repeated.
                // Before the first drawn frame it is all zeros, which is black.
                if (state == FrameState.Drawn)
                {
                    // Kilit kare başına yalnız bir kez; satırlar stride'sız tampona kopyalanır.
                    var data = bmp.LockBits(new Rectangle(0, 0, size.Width, size.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    try
                    {
                        // GDI+ pads each row to a multiple of 4 bytes. At width 1366 a row has
                        // 4098 pixel bytes but a stride of 4100. Copying row by row drops the
                        // padding, because rawvideo expects exactly Width*3 bytes per row.
                        for (int y = 0; y < size.Height; y++)
                            Marshal.Copy(data.Scan0 + y * data.Stride, frameBuffer, y * rowBytes, rowBytes);
                    }
                    finally { bmp.UnlockBits(data); }
                }

                // Hedef: şu ana kadar gereken toplam kare. Eksikse aynı kareyi tekrar yaz.
                long target = (long)(clock.Elapsed.TotalSeconds * fps) + 1;
                // Geride kalındıysa bile en fazla bir saniyelik kare çoğaltılır.
                long toWrite = Math.Clamp(target - written, 1, fps);
                // Pacing example at 30 fps. After 1.0 s, target is 31 frames. If 25 were written,
                // 6 copies of the current frame go out. Each turn writes at least one frame and at
                // most fps frames, so a long stall is only partly made up.
                for (long i = 0; i < toWrite; i++)
                {
                    await stdin.WriteAsync(frameBuffer, ct);
                    written++;
                    // MuxAsync reads this from the stop path on another thread. Interlocked keeps
                    // the 64-bit value whole.
                    Interlocked.Exchange(ref _framesWritten, written);
                }

                // How far the video runs ahead of the wall clock. For example, 31 frames at 30 fps
                // is about 1033 ms of video; at 1000 ms elapsed the loop sleeps 33 ms. When the
                // loop is behind, the value is negative and there is no sleep.
                var aheadMs = (int)(written * 1000.0 / fps - clock.Elapsed.TotalSeconds * 1000.0);
                if (aheadMs > 0) await Task.Delay(aheadMs, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Dışarıdan durdurma dışında çıkılan döngü (ffmpeg kapandı, stdin yazma hatası...):
            // ffmpeg çıkmışsa çıkış kodu da eklenerek Fatal bildirilir.
            _fatal = true;
            string msg;
            bool exited = false;
            int code = 0;
            // HasExited and ExitCode can throw, for example on an already disposed process.
            try { exited = ff.HasExited; if (exited) code = ff.ExitCode; } catch { }
            msg = exited ? $"ffmpeg beklenmedik şekilde kapandı (kod {code})." : "Kayıt durdu: " + ex.Message;
            var tail = LastFfmpegError;
            if (tail.Length > 0) msg += "\nffmpeg: " + tail;
            Fatal?.Invoke(msg);
        }
    }

    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>Zamanlayıcı çözünürlüğünü kayıt bitince geri bırakır.</summary>
    private sealed class PeriodScope : IDisposable
    {
        public void Dispose() { try { timeEndPeriod(1); } catch { } }
    }

    /// <summary>Durdurma — idempotent: paralel çağrılar aynı işlemi paylaşır.</summary>
    public Task<string?> StopAsync()
    {
        if (_stopTask != null) return _stopTask;
        var ffmpeg = _ffmpeg;
        if (ffmpeg == null) return Task.FromResult<string?>(null);
        IsStopping = true; // hemen: IsRecording artık false → yanlışlıkla tekrar kaydetmeyi önler
        var task = StopCoreAsync(ffmpeg);
        // Durdurma sürerken gelen çağrılar aynı görevi alır; tamamlandıysa saklanmaz.
        _stopTask = task.IsCompleted ? null : task;
        return task;
    }

    private async Task<string?> StopCoreAsync(Process ffmpeg)
    {
        string? err = null;
        // _audio is taken and cleared first, so SetPaused during the stop does not touch a
        // recorder being shut down.
        var audio = _audio; _audio = null;
        try
        {
            _cts?.Cancel();
            // Döngü bitmeden stdin kapatılmaz; döngü hiç bitmezse 10 sn sonra devam et.
            var loopTask = _loopTask;
            // The audio stop runs alongside the wait for the loop and ffmpeg.
            var audioStop = audio != null ? Task.Run(audio.Stop) : Task.CompletedTask;
            bool loopDone = loopTask == null || await CompletesWithin(loopTask, 10_000);
            // Closing stdin is the end-of-input signal that lets ffmpeg finish the MP4. It runs on
            // its own task with a 2 s cap because Close may block while flushing to a stuck
            // process.
            await CompletesWithin(Task.Run(() => { try { ffmpeg.StandardInput.BaseStream.Close(); } catch { } }), 2000);
            bool exited;
            // The wait is shorter when the capture loop never ended, since ffmpeg is then likely
            // not reading.
            try { exited = await Task.Run(() => ffmpeg.WaitForExit(loopDone ? 10_000 : 3000)); }
            catch { exited = true; }
            if (!exited)
            {
                try { ffmpeg.Kill(entireProcessTree: true); } catch { }
                try { await Task.Run(() => ffmpeg.WaitForExit(3000)); } catch { }
                err = "ffmpeg yanıt vermediği için zorla kapatıldı; video dosyası eksik olabilir ya da açılmayabilir.";
            }
            if (!loopDone && loopTask != null) await CompletesWithin(loopTask, 3000);
            // Birleştirmeden önce ses kaydı bitmiş olmalı.
            await CompletesWithin(audioStop, 5_000);
            // The kill message is kept so it can be merged with the mux or GIF result. The check
            // below avoids adding it twice when err did not change.
            var killNote = err;
            if (audio != null)
                err = await MuxAsync(audio);
            else if (_gifOutput != null)
                err = await MakeGifAsync();
            else if (_videoPath != null && _finalOutput != null &&
                     !string.Equals(Path.GetFullPath(_videoPath), Path.GetFullPath(_finalOutput), StringComparison.OrdinalIgnoreCase))
            {
                // Ses istenmiş ama başlatılamamıştı: geçici görüntüyü hedef ada taşı.
                try
                {
                    if (File.Exists(_videoPath)) File.Move(_videoPath, _finalOutput, overwrite: true);
                    else err = "Görüntü dosyası oluşmadı.";
                }
                catch (Exception ex)
                {
                    err = "Video geçici dosyada kaldı: " + _videoPath + " (" + ex.Message + ")";
                }
            }
            if (killNote != null && err != killNote)
                err = err == null ? killNote : killNote + "\n" + err;
        }
        catch (Exception ex) { err = "Kayıt sonlandırılırken hata oluştu: " + ex.Message; }
        finally
        {
            // Kaynaklar her durumda boşalır; durum en sonda sıfırlanır.
            try { audio?.Dispose(); } catch { }
            try { ffmpeg.Dispose(); } catch { }
            _ffmpeg = null;
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            _loopTask = null;
            IsStopping = false;
            _stopTask = null;
        }
        return err;
    }

    private static async Task<bool> CompletesWithin(Task task, int milliseconds)
    {
        if (task.IsCompleted) return true;
        // On timeout the task keeps running; only the wait is abandoned.
        return await Task.WhenAny(task, Task.Delay(milliseconds)) == task;
    }

    /// <summary>
    /// Kayıt sonunda palet tekniğiyle GIF üretir (renk bantlaşmasını azaltır), geçici videoyu siler.
    /// </summary>
    private async Task<string?> MakeGifAsync()
    {
        var video = _videoPath!;
        var output = _gifOutput!;
        if (!File.Exists(video)) return "Görüntü dosyası oluşmadı.";
        // The frame rate is cut to 12 and the width capped at 960 with aspect kept (1920x1080
        // becomes 960x540). split feeds one copy to palettegen and one to paletteuse in a single
        // pass. -loop 0 makes the GIF repeat forever.
        var args = $"-y -hide_banner -nostdin -i \"{video}\" " +
                   $"-vf \"fps=12,scale='min(960,iw)':-1:flags=lanczos,split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=4\" " +
                   $"-loop 0 \"{output}\"";
        try
        {
            using var p = new Process { StartInfo = new ProcessStartInfo(_ffmpegPath!, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true } };
            p.Start();
            // stderr is read before waiting for exit, so a full pipe cannot block ffmpeg.
            var errTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            var err = await errTask;
            if (p.ExitCode == 0 && File.Exists(output))
            {
                try { File.Delete(video); } catch { }
                return null;
            }
            return "GIF oluşturulamadı; kayıt MP4 olarak duruyor: " + video + " " + LastLines(err, 2);
        }
        catch (Exception ex) { return "GIF oluşturulamadı: " + ex.Message; }
    }

    private static string LastLines(string text, int count)
    {
        var lines = text.Split('\n', '\r').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var tail = string.Join(" | ", lines.Skip(Math.Max(0, lines.Count - count)));
        // Keeps the last count non-empty lines joined with " | ", cut to the final 400 characters.
        return tail.Length > 400 ? tail[^400..] : tail;
    }

    /// <summary>
    /// Video MP4'ü ses dosyalarıyla tek geçişle birleştirir (sistem sesi ve/veya mikrofon).
    /// Ses yoksa ya da birleştirme başarısızsa video sessiz olarak kaydedilir.
    /// </summary>
    private async Task<string?> MuxAsync(AudioRecorder audio)
    {
        var video = _videoPath!;
        var output = _finalOutput!;
        var notes = new List<string>();
        if (audio.StopNote != null) notes.Add(audio.StopNote);
        try
        {
            if (!File.Exists(video)) return Join(notes, "Görüntü dosyası oluşmadı.");
            // Boş ya da neredeyse boş ses dosyalarını atla.
            var audioFiles = audio.Files.Where(f => File.Exists(f) && new FileInfo(f).Length > 4096).ToList();
            if (audioFiles.Count == 0)
            {
                File.Move(video, output, overwrite: true);
                return Join(notes, "Ses alınamadı; video sessiz kaydedildi.");
            }

            // Input 0 is the video and audio files are inputs 1 and 2, matching [1:a] and [2:a] in
            // the filter.
            var inputs = $"-i \"{video}\" " + string.Join(" ", audioFiles.Select(f => $"-i \"{f}\""));
            // Ses erken biterse sessizlikle uzatılır; iki kaynak varsa karıştırılır.
            var filter = audioFiles.Count == 1
                ? "[1:a]apad[a]"
                : "[1:a]apad[a1];[2:a]apad[a2];[a1][a2]amix=inputs=2:duration=longest:normalize=0[a]";

            long frames = Interlocked.Read(ref _framesWritten);
            // Normal durdurmada süre yazılan kare sayısından hesaplanır; çökmede en kısa akışa göre kesilir.
            var trim = !_fatal && frames > 0 && _fps > 0
                ? "-t " + ((double)frames / _fps).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                : "-shortest";
            // The video stream is copied without re-encoding; only audio is encoded to AAC.
            var args = $"-y -hide_banner -nostdin {inputs} -filter_complex \"{filter}\" -map 0:v -map \"[a]\" -c:v copy -c:a aac -b:a 160k {trim} \"{output}\"";
            using var p = new Process { StartInfo = new ProcessStartInfo(_ffmpegPath!, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true } };
            p.Start();
            var errTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            var err = await errTask;
            if (p.ExitCode == 0 && File.Exists(output))
            {
                try { File.Delete(video); } catch { }
                return Join(notes, null);
            }
            // Sesli birleştirme başarısız; en azından ham video kurtarılsın.
            File.Move(video, output, overwrite: true);
            return Join(notes, "Ses videoya eklenemedi; video sessiz kaydedildi. " + LastLines(err, 2));
        }
        catch (Exception ex)
        {
            try { if (File.Exists(video)) File.Move(video, output, overwrite: true); } catch { }
            return Join(notes, "Ses videoya eklenemedi: " + ex.Message);
        }
    }

    private static string? Join(List<string> notes, string? extra)
    {
        if (!string.IsNullOrEmpty(extra)) notes.Add(extra);
        // Returns null when there is nothing to report.
        return notes.Count == 0 ? null : string.Join("\n", notes);
    }

    private static void CleanupStaleTemp()
    {
        try
        {
            // Only files directly in the temp folder, matching the prefix and unwritten for over a
            // day, are removed.
            var cutoff = DateTime.UtcNow.AddDays(-1);
            foreach (var f in Directory.EnumerateFiles(Path.GetTempPath(), "WelmetiaKayit-*"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// ffmpeg'in stderr'ını tüketen ama yalnızca son kısmını tutan halka tampon: hata nedenini
    /// (çözünürlük uyuşmazlığı, codec hatası...) Fatal mesajında göstermek için.
    /// </summary>
    private sealed class TailBuffer
    {
        private readonly char[] _buf;
        private readonly object _lock = new();
        private int _pos;
        private bool _full;
        public TailBuffer(int size) => _buf = new char[size];

        public void Append(char[] data, int count)
        {
            lock (_lock)
            {
                for (int i = 0; i < count; i++)
                {
                    _buf[_pos++] = data[i];
                    // _pos wraps to 0 and from then on the oldest characters are overwritten.
                    if (_pos == _buf.Length) { _pos = 0; _full = true; }
                }
            }
        }

        public override string ToString()
        {
            lock (_lock)
            {
                // Once wrapped, the oldest part runs from _pos to the end and is placed before the
                // start of the buffer. The text may begin mid-line.
                return _full ? new string(_buf, _pos, _buf.Length - _pos) + new string(_buf, 0, _pos)
                             : new string(_buf, 0, _pos);
            }
        }

        public string LastLines(int count) => ScreenRecorder.LastLines(ToString(), count);
    }

    private enum FrameState
    {
        Drawn = 0,
        Skipped = 1,
        Ended = 2,
    }

    private interface IFrameSource : IDisposable
    {
        FrameState Render(Bitmap target);
    }

    /// <summary>Ekran alanından kare yakalar.</summary>
    private sealed class ScreenSource : IFrameSource
    {
        private readonly Rectangle _area;
        private readonly CursorOverlay? _cursor;

        public ScreenSource(Rectangle area, bool showCursor)
        {
            _area = area;
            _cursor = showCursor ? new CursorOverlay(false) : null;
        }

        public FrameState Render(Bitmap target)
        {
            using var g = Graphics.FromImage(target);
            g.CopyFromScreen(_area.Location, Point.Empty, _area.Size);
            _cursor?.Draw(g, _area.Location, 1.0, Point.Empty);
            return FrameState.Drawn;
        }

        public void Dispose() { }
    }

    /// <summary>Tek pencereden kare yakalar; boyut farklıysa ölçekleyip siyah zemine ortalar.</summary>
    private sealed class WindowSource : IFrameSource
    {
        private readonly nint _hwnd;
        private readonly WindowGrabber _grabber;
        private readonly CursorOverlay? _cursor;

        public WindowSource(nint hwnd, bool showCursor)
        {
            _hwnd = hwnd;
            _grabber = new WindowGrabber(hwnd);
            _cursor = showCursor ? new CursorOverlay(true) : null;
        }

        public FrameState Render(Bitmap target)
        {
            if (!WindowCapture.IsAlive(_hwnd)) return FrameState.Ended;
            var shot = _grabber.Grab();
            if (shot == null) return FrameState.Skipped;
            var bounds = WindowCapture.VisibleBounds(_hwnd);
            using var g = Graphics.FromImage(target);
            if (shot.Width == target.Width && shot.Height == target.Height)
            {
                g.DrawImageUnscaled(shot, 0, 0);
                _cursor?.Draw(g, bounds.Location, 1.0, Point.Empty);
            }
            else
            {
                g.Clear(Color.Black);
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                // Example: a 1600x1000 shot into 1280x720 gives scale min(0.8, 0.72) = 0.72. That
                // yields 1152x720 at offset (64, 0).
                double scale = Math.Min((double)target.Width / shot.Width, (double)target.Height / shot.Height);
                int w = Math.Max(1, (int)(shot.Width * scale));
                int h = Math.Max(1, (int)(shot.Height * scale));
                var offset = new Point((target.Width - w) / 2, (target.Height - h) / 2);
                g.DrawImage(shot, new Rectangle(offset.X, offset.Y, w, h));
                _cursor?.Draw(g, bounds.Location, scale, offset);
            }
            return FrameState.Drawn;
        }

        public void Dispose() => _grabber.Dispose();
    }

    /// <summary>İmleci ve fare tıklamalarını (basılıyken dolu halka, bırakınca genişleyen halka) kareye çizer.</summary>
    private sealed class CursorOverlay
    {
        private const int VK_LBUTTON = 0x01;
        private const int VK_RBUTTON = 0x02;
        private const int CURSOR_SHOWING = 0x01;
        private const int DI_NORMAL = 0x03;
        private const int ClickFadeMs = 400;

        private Point _clickPos;
        private bool _wasDown;
        private readonly bool _physical;
        /// <summary>
        /// Far enough in the past that no fade ring shows before the first release, since
        /// TickCount64 is never negative.
        /// </summary>
        private long _clickAt = -10000;

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point p);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
        [DllImport("user32.dll")] private static extern bool GetIconInfo(nint hIcon, out ICONINFO info);
        [DllImport("user32.dll")] private static extern bool DrawIconEx(nint hdc, int x, int y, nint hIcon, int cx, int cy, int step, nint brush, int flags);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);

        public CursorOverlay(bool physical) => _physical = physical;

        /// <summary>An unreadable cursor only leaves the cursor out of this frame.</summary>
        public void Draw(Graphics g, Point origin, double scale, Point offset)
        {
            try { DrawCore(g, origin, scale, offset); } catch { }
        }

        private void DrawCore(Graphics g, Point origin, double scale, Point offset)
        {
            // Example: cursor (500,300), origin (100,100), scale 0.72, offset (64,0) maps to (352,
            // 144).
            PointF Map(Point p) => new((float)((p.X - origin.X) * scale + offset.X), (float)((p.Y - origin.Y) * scale + offset.Y));

            Point pos;
            if (!(_physical ? WindowCapture.GetPhysicalCursorPos(out pos) : GetCursorPos(out pos))) return;
            var at = Map(pos);
            // The high bit of GetAsyncKeyState means the button is down right now.
            bool down = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0 || (GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0;
            long now = Environment.TickCount64;
            // A release edge starts the fading ring at the release position.
            if (_wasDown && !down)
            {
                _clickAt = now;
                _clickPos = pos;
            }
            _wasDown = down;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The radius follows the scale but never drops below 0.6 of it. For example, a scale
            // of 0.5 still gives 13.2.
            float radius = (float)(22.0 * Math.Max(0.6, scale));
            if (down)
            {
                using var fill = new SolidBrush(Color.FromArgb(90, 250, 204, 21));
                using var ring = new Pen(Color.FromArgb(220, 250, 204, 21), 2.5f);
                g.FillEllipse(fill, at.X - radius, at.Y - radius, radius * 2, radius * 2);
                g.DrawEllipse(ring, at.X - radius, at.Y - radius, radius * 2, radius * 2);
            }
            else if (now - _clickAt < ClickFadeMs)
            {
                // t runs from 0 to 1 over 400 ms. The ring grows to twice the radius while alpha
                // falls from 220 to 0. At 200 ms, r is 1.5x and alpha is 110.
                double t = (now - _clickAt) / (double)ClickFadeMs;
                var center = Map(_clickPos);
                float r = radius * (float)(1.0 + t);
                using var ring = new Pen(Color.FromArgb((int)(220 * (1.0 - t)), 250, 204, 21), 2.5f);
                g.DrawEllipse(ring, center.X - r, center.Y - r, r * 2, r * 2);
            }

            // GetCursorInfo requires cbSize to be set.
            var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref info) || (info.flags & CURSOR_SHOWING) == 0 || info.hCursor == IntPtr.Zero) return;

            int hotX = 0, hotY = 0;
            if (GetIconInfo(info.hCursor, out var icon))
            {
                hotX = icon.xHotspot;
                hotY = icon.yHotspot;
                // GetIconInfo creates these bitmaps for the caller. Without deleting them, every
                // frame would leak two GDI objects.
                if (icon.hbmMask != IntPtr.Zero) DeleteObject(icon.hbmMask);
                if (icon.hbmColor != IntPtr.Zero) DeleteObject(icon.hbmColor);
            }

            // The HDC locks the Graphics until release, so all managed drawing is done before this
            // point. The hotspot is subtracted so the cursor's active point lands on the mapped
            // position.
            var hdc = g.GetHdc();
            try { DrawIconEx(hdc, (int)at.X - hotX, (int)at.Y - hotY, info.hCursor, 0, 0, 0, IntPtr.Zero, DI_NORMAL); }
            finally { g.ReleaseHdc(hdc); }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public nint hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public nint hbmMask;
            public nint hbmColor;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
