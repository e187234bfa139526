using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Welmetia;

/// <summary>
/// Toplu Dosya/Resim İşlemci.
/// Sekme 1 "Resim İşlemci" — klasördeki resimleri aynı anda küçült + biçim değiştir.
/// Sekme 2 "Toplu Yeniden Adlandırma" — şablonlu toplu ad değiştirme (önizleme + uygula + geri al).
/// </summary>
public sealed class BatchProcessorForm : Form
{
    private readonly DarkTabs _tabs;

    // Sekme 1 — Resim İşlemci
    private readonly TextBox _imgFolder;
    private readonly DarkNumber _maxWidth;
    private readonly DarkCombo _format;
    private readonly DarkNumber _quality;
    private readonly DarkCheck _overwrite;
    private readonly DarkProgress _imgProgress;
    private readonly Label _imgStatus;
    private readonly PillButton _imgRun;

    // Sekme 2 — Toplu Yeniden Adlandırma
    private readonly TextBox _renameFolder;
    private readonly TextBox _pattern;
    private readonly DarkNumber _startNum;
    private readonly DarkNumber _digits;
    private readonly DarkListBox _renamePreview;
    private readonly PillButton _renameApply;
    private readonly PillButton _renameUndo;
    private readonly System.Windows.Forms.Timer _previewTimer;

    private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

    private CancellationTokenSource? _imgCts;
    private bool _closeAfterJob;

    private const int ExifOrientation = 274;

    // -----------------------------------------------------------------------

    public BatchProcessorForm()
    {
        _tabs = new DarkTabs();

        _imgFolder = FolderText("İşlenecek resimlerin bulunduğu klasörü seçin…");
        _maxWidth = new DarkNumber(100, 10000, 1600);
        _format = new DarkCombo();
        _quality = new DarkNumber(10, 100, 85);
        _overwrite = new DarkCheck { Text = "Orijinallerin üzerine yaz (önerilmez)" };
        _imgProgress = new DarkProgress();
        _imgStatus = DarkUi.MakeText("Hazır.", Rectangle.Empty, 9.75f, UiKit.InkSoft);
        _imgRun = new PillButton { Text = "İşle", Glyph = "\uE768", Primary = true };

        _renameFolder = FolderText("Yeniden adlandırılacak dosyaların bulunduğu klasörü seçin…");
        _pattern = new TextBox { BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 11F), Text = "dosya_{num}" };
        _startNum = new DarkNumber(0, 999999, 1);
        _digits = new DarkNumber(1, 6, 3);
        _renamePreview = new DarkListBox(UiKit.Field, 38) { ItemGlyph = "\uE8AC" };
        _renameApply = new PillButton { Text = "Yeniden adlandır", Glyph = "\uE8AC", Primary = true };
        _renameUndo = new PillButton { Text = "Son yeniden adlandırmayı geri al", Glyph = "\uE7A7" };

        _previewTimer = new System.Windows.Forms.Timer { Interval = 300 };

        DarkUi.PrepareForm(this, "Welmetia: Toplu Dosya/Resim İşlemci", new Size(780, 660));
        int y = DarkUi.AddHeader(this, "\uE91B", DarkUi.Green, "Welmetia: Toplu Dosya/Resim İşlemci");

        _format.Items.AddRange(new object[] { "Aynı kalsın", "JPEG", "PNG" });
        _format.SelectedIndex = 0;

        var pageBounds = new Rectangle(20, y + 44, 740, 512);

        BuildImageTab(_tabs.Add(this, "Resim İşlemci", "\uE91B", new Rectangle(20, y, 250, 44), pageBounds));
        BuildRenameTab(_tabs.Add(this, "Toplu Yeniden Adlandırma", "\uE8AC", new Rectangle(276, y, 300, 44), pageBounds));
        _tabs.Select(0);

        // While a job runs, closing is always refused. If the user confirms, the job is cancelled
        // and the close is issued again when the job ends.
        FormClosing += (_, e) =>
        {
            if (_imgCts is null) return;

            e.Cancel = true;
            if (_imgCts.IsCancellationRequested) return; // zaten durduruluyor

            if (MessageBox.Show(this,
                    "Resim işleme sürüyor. İşlem durdurulup pencere kapatılsın mı?\n(O an işlenen resim tamamlanır; daha önce işlenenler olduğu gibi kalır.)",
                    "Welmetia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _closeAfterJob = true;
                _imgCts.Cancel();
                _imgStatus.Text = "Durduruluyor…";
            }
        };
    }

    private static TextBox FolderText(string placeholder) => new TextBox
    {
        BorderStyle = BorderStyle.None,
        BackColor = UiKit.Field,
        ForeColor = UiKit.Ink,
        Font = new Font("Segoe UI", 10F),
        ReadOnly = true,
        PlaceholderText = placeholder,
    };

    private static void RowLabel(Control page, string glyph, string text, int y)
    {
        page.Controls.Add(DarkUi.IconBadge(glyph, new Rectangle(18, y, 44, 44)));
        page.Controls.Add(DarkUi.MakeText(text, new Rectangle(74, y, 160, 44), 10.5F));
    }

    private PillButton FolderPicker(Control page, TextBox target, string description, int y, Action? after = null)
    {
        RowLabel(page, "\uE8B7", "Klasör:", y);
        page.Controls.Add(new FieldBox(target, 12) { Bounds = new Rectangle(236, y + 2, 330, 40) });
        var pick = new PillButton { Text = "Klasör seç…", Glyph = "\uE8B7", Bounds = new Rectangle(576, y + 2, 146, 40) };
        pick.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { Description = description };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                target.Text = dialog.SelectedPath;
                after?.Invoke();
            }
        };
        page.Controls.Add(pick);
        return pick;
    }

    // ----- Sekme 1: Resim İşlemci ------------------------------------------

    private void BuildImageTab(RoundedPanel page)
    {
        FolderPicker(page, _imgFolder, "İşlenecek resimlerin bulunduğu klasörü seçin", 20);

        RowLabel(page, "\uE740", "Azami genişlik (px):", 76);
        _maxWidth.Bounds = new Rectangle(236, 78, 200, 40);
        page.Controls.Add(_maxWidth);
        page.Controls.Add(DarkUi.InfoCard(new Rectangle(448, 74, 274, 48),
            "Orijinal oran korunur. Yalnızca bu değerden\ngeniş resimler küçültülür.", 8.75f));

        RowLabel(page, "\uE8A5", "Format:", 132);
        _format.Bounds = new Rectangle(236, 134, 200, 40);
        page.Controls.Add(_format);
        page.Controls.Add(DarkUi.InfoCard(new Rectangle(448, 130, 274, 48),
            "\"Aynı kalsın\": her resim kendi biçiminde kalır.\nOkunan türler: jpg, png, bmp, gif, tif/tiff.", 8.75f));

        RowLabel(page, "\uE713", "JPEG kalitesi:", 188);
        _quality.Bounds = new Rectangle(236, 190, 200, 40);
        page.Controls.Add(_quality);
        page.Controls.Add(DarkUi.InfoCard(new Rectangle(448, 186, 274, 48),
            "10–100 arası. Yüksek değer daha kaliteli\nama daha büyük dosya üretir.", 8.75f));

        _overwrite.Bounds = new Rectangle(236, 246, 486, 24);
        page.Controls.Add(_overwrite);
        page.Controls.Add(DarkUi.MakeText("İşaretlenirse resimler kendi klasörlerinde güncellenir; bu işlem geri alınamaz.",
            new Rectangle(266, 270, 456, 22), 8.75f, UiKit.InkSoft));
        page.Controls.Add(DarkUi.InfoCard(new Rectangle(18, 304, 704, 56),
            "Not: Üzerine yaz seçili değilse sonuçlar, seçtiğiniz klasörün içindeki \"İşlenmiş\" alt klasörüne\nkaydedilir. Üzerine yazmada format değişirse eski dosya Geri Dönüşüm Kutusu'na gönderilir.", 9.25f));

        _imgRun.Bounds = new Rectangle(18, 372, 704, 50);
        page.Controls.Add(_imgRun);

        var status = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(18, 436, 704, 62) };
        _imgProgress.Bounds = new Rectangle(16, 14, 672, 10);
        _imgStatus.Bounds = new Rectangle(16, 30, 672, 24);
        status.Controls.Add(_imgProgress);
        status.Controls.Add(_imgStatus);
        page.Controls.Add(status);

        _imgRun.Click += async (_, _) => await RunImageBatchAsync();
    }

    private async Task RunImageBatchAsync()
    {
        if (_imgCts is not null) return;

        string folder = _imgFolder.Text;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "Önce bir klasör seçin.", "Welmetia");
            return;
        }

        // Only the top level is scanned, so the "İşlenmiş" output folder is never picked up as
        // input. The extension match ignores case.
        var files = Directory.GetFiles(folder).Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        if (files.Count == 0)
        {
            MessageBox.Show(this, "Klasörde desteklenen bir resim bulunamadı (jpg, png, bmp, gif, tif/tiff).", "Welmetia");
            return;
        }

        // All control values are read here on the UI thread, because the background task must not
        // touch controls.
        bool overwrite = _overwrite.Checked;
        string? outFolder = null;
        if (!overwrite)
        {
            outFolder = Path.Combine(folder, "İşlenmiş");
            try { Directory.CreateDirectory(outFolder); }
            catch (Exception ex) { MessageBox.Show(this, "Çıktı klasörü oluşturulamadı: " + ex.Message, "Welmetia"); return; }
        }

        int maxWidth = _maxWidth.Value;
        int quality = _quality.Value;
        string formatChoice = _format.SelectedItem?.ToString() ?? "Aynı kalsın";

        var cts = new CancellationTokenSource();
        _imgCts = cts;
        _imgRun.Enabled = false;
        _imgProgress.Value = 0;
        _imgProgress.Maximum = files.Count;

        int done = 0, failed = 0, skipped = 0, copied = 0, skippedMulti = 0;
        var toRecycle = new List<string>();
        string? firstError = null;

        try
        {
            await Task.Run(() =>
            {
                foreach (var file in files)
                {
                    // Cancellation is checked only between files, so the image in progress is
                    // always finished.
                    if (cts.IsCancellationRequested) break;

                    try
                    {
                        var result = ProcessOneImage(file, overwrite ? folder : outFolder!, overwrite,
                                                     maxWidth, quality, formatChoice, out string? recycleOriginal);
                        if (result == ImgResult.Skipped) skipped++;
                        else if (result == ImgResult.Copied) copied++;
                        else if (result == ImgResult.SkippedMulti) skippedMulti++;

                        if (recycleOriginal is not null) toRecycle.Add(recycleOriginal);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        firstError ??= Path.GetFileName(file) + ": " + ex.Message;
                    }

                    // The count is copied so the posted update shows this step's value, not a
                    // later one.
                    int finished = ++done;
                    PostToUi(() =>
                    {
                        _imgProgress.Value = Math.Min(finished, _imgProgress.Maximum);
                        _imgStatus.Text = $"{finished}/{files.Count} işlendi…";
                    });
                }
            });

            // Eski dosyaları (üzerine yazarak format değiştirenler) topluca geri dönüşüm kutusuna gönder.
            int notRecycled = 0;
            // All originals go to the Recycle Bin in one call, joined with NUL characters. Any
            // that still exist afterwards are counted as not deleted.
            if (toRecycle.Count > 0 && !IsDisposed)
            {
                DiskToolsForm.ShellRecycle(string.Join("\0", toRecycle), Handle);
                notRecycled = toRecycle.Count(File.Exists);
            }

            // The form may have been closed while awaiting, and from here on only UI work remains.
            if (IsDisposed) return;

            // Sonuç mesajı
            var parts = new List<string>();
            // Example: 10 done, 1 failed, 2 skipped, 3 copied and 0 multi-frame gives 4 written.
            int written = done - failed - skipped - copied - skippedMulti;
            parts.Add($"{written} resim işlendi");
            if (skipped > 0) parts.Add($"{skipped} resim değişiklik gerekmediği için atlandı");
            if (skippedMulti > 0) parts.Add($"{skippedMulti} resim animasyonlu/çok sayfalı, atlandı");
            if (copied > 0) parts.Add($"{copied} resim değişiklik gerekmediği için olduğu gibi kopyalandı");
            if (failed > 0) parts.Add($"{failed} resim işlenemedi");
            if (notRecycled > 0) parts.Add($"{notRecycled} eski dosya silinmedi (iptal edildi ya da erişilemedi)");

            string head = cts.IsCancellationRequested ? $"Durduruldu ({done}/{files.Count}): " : "Tamamlandı: ";
            _imgStatus.Text = head + string.Join(", ", parts) + ".";

            // Pencere kapatma istenerek durduruysa hata uyarısı üretmeden kapansın (çift onay olmasın).
            if (!_closeAfterJob)
            {
                string msg = head + string.Join(", ", parts) + ".";
                if (firstError is not null) msg += "\n\nİlk hata: " + firstError;
                // The output folder is named only when at least one file did not fail.
                if (!overwrite && done > failed) msg += "\n\nİşlenmiş resimler şuraya kaydedildi:\n" + outFolder;

                // In overwrite mode with no failures, only the status line reports the result.
                if (failed > 0 || !overwrite)
                    MessageBox.Show(this, msg, "Welmetia");
            }
        }
        finally
        {
            // Clearing _imgCts lets FormClosing pass through. Close is posted so this handler
            // finishes before the form closes.
            _imgCts = null;
            cts.Dispose();
            if (!IsDisposed)
            {
                _imgRun.Enabled = true;
                if (_closeAfterJob) PostToUi(Close);
            }
        }
    }

    private void PostToUi(Action action)
    {
        // The form can be torn down between this check and BeginInvoke, so those exceptions are
        // swallowed.
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private enum ImgResult { Saved, Skipped, Copied, SkippedMulti }

    private enum OutFormat { Jpeg, Png, Gif, Bmp, Tiff }

    /// <summary>
    /// ".png" is the only listed extension that reaches the default arm.
    /// </summary>
    private static OutFormat FormatOfExtension(string ext) => ext switch
    {
        ".jpg" or ".jpeg" => OutFormat.Jpeg,
        ".gif" => OutFormat.Gif,
        ".bmp" => OutFormat.Bmp,
        ".tif" or ".tiff" => OutFormat.Tiff,
        _ => OutFormat.Png,
    };

    private static bool IsMultiFrame(Image img)
    {
        try
        {
            foreach (Guid id in img.FrameDimensionsList)
                if (img.GetFrameCount(new FrameDimension(id)) > 1) return true;
        }
        catch { }
        return false;
    }

    private static ImgResult ProcessOneImage(string sourcePath, string destFolder, bool overwrite, int maxWidth, int quality,
                                             string formatChoice, out string? recycleOriginal)
    {
        recycleOriginal = null;
        var sourceFormat = FormatOfExtension(Path.GetExtension(sourcePath).ToLowerInvariant());
        // Any choice other than "JPEG" or "PNG" keeps the format, including the fallback value.
        // These strings must match the combo items.
        bool keepFormat = formatChoice != "JPEG" && formatChoice != "PNG";
        var targetFormat = formatChoice switch
        {
            "JPEG" => OutFormat.Jpeg,
            "PNG" => OutFormat.Png,
            _ => sourceFormat,
        };
        bool toJpeg = targetFormat == OutFormat.Jpeg;
        bool fromJpeg = sourceFormat == OutFormat.Jpeg;
        bool sameFormat = targetFormat == sourceFormat;
        // The same format keeps the original extension spelling, such as ".jpeg" or ".TIF".
        string ext = sameFormat ? Path.GetExtension(sourcePath) : toJpeg ? ".jpg" : ".png";
        string baseName = Path.GetFileNameWithoutExtension(sourcePath);
        // When overwriting in the same format, the source path itself is the target. Otherwise a
        // free name is chosen, in the source folder when overwriting, so the original remains
        // until it is recycled.
        string target = overwrite && sameFormat ? sourcePath : UniqueTarget(destFolder, baseName, ext);

        byte[] data;
        // The bytes are read into memory so that no handle on the source file stays open while the
        // Bitmap lives. That lets WriteAtomic replace the same path when overwriting.
        using (var input = new MemoryStream(File.ReadAllBytes(sourcePath)))
        using (var bmp = new Bitmap(input))
        {
            int orientation = GetOrientation(bmp);
            // Orientations 5–8 include a quarter turn, so the displayed width is the stored
            // height. Example: a 4000×3000 image with orientation 6 is 3000 wide on screen; with
            // maxWidth 1600, scale is 0.5333 and the output is 1600×2133.
            bool swapped = orientation >= 5 && orientation <= 8;
            int width = swapped ? bmp.Height : bmp.Width;
            int height = swapped ? bmp.Width : bmp.Height;
            // Scale is capped at 1, so images are only ever shrunk.
            double scale = Math.Min(1d, (double)maxWidth / width);

            // Within 0.1% of full size counts as no resize. If the format is also unchanged there
            // is nothing to encode: overwrite mode skips the file, otherwise the original bytes
            // are copied with their metadata as they are.
            if (scale >= 0.999 && sameFormat)
            {
                if (overwrite) return ImgResult.Skipped;
                File.Copy(sourcePath, target, false);
                return ImgResult.Copied;
            }

            // Multi-frame files are checked only when keeping the format, and only after the copy
            // shortcut, so an unresized animated GIF is still copied whole.
            if (keepFormat && IsMultiFrame(bmp)) return ImgResult.SkippedMulti;

            // The property items are read from the source so they can be put on the resized or
            // flattened bitmap, which starts without them.
            PropertyItem[] props;
            try { props = bmp.PropertyItems; }
            catch { props = Array.Empty<PropertyItem>(); }

            // Pixels are turned upright here, and ApplyExif then sets the tag to 1, so the result
            // looks the same whether or not a viewer honours the tag.
            var flip = OrientationFlip(orientation);
            if (flip != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(flip);

            // After RotateFlip, bmp has the displayed dimensions. Math.Max keeps at least 1 px for
            // very narrow images.
            int newWidth = Math.Max(1, (int)Math.Round(width * scale));
            int newHeight = Math.Max(1, (int)Math.Round(height * scale));
            Bitmap? resized = null;
            Bitmap? flattened = null;
            try
            {
                Image output = bmp;
                if (scale < 0.999)
                {
                    resized = new Bitmap(newWidth, newHeight);
                    try { resized.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution); } catch { }
                    using (var g = Graphics.FromImage(resized))
                    using (var attrs = new ImageAttributes())
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // Mirroring the edges at draw time stops bicubic sampling from blending a
                        // dark or transparent fringe into the border pixels.
                        attrs.SetWrapMode(WrapMode.TileFlipXY);
                        g.DrawImage(bmp, new Rectangle(0, 0, newWidth, newHeight), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attrs);
                    }
                    output = resized;
                }

                // JPEG saydamlık taşımaz: saydam ya da paletli resimler beyaz zemine basılır.
                if (toJpeg && (Image.IsAlphaPixelFormat(output.PixelFormat) || (output.PixelFormat & PixelFormat.Indexed) != 0))
                {
                    flattened = new Bitmap(output.Width, output.Height, PixelFormat.Format24bppRgb);
                    try { flattened.SetResolution(output.HorizontalResolution, output.VerticalResolution); } catch { }
                    using (var g = Graphics.FromImage(flattened))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(output, new Rectangle(0, 0, output.Width, output.Height));
                    }
                    output = flattened;
                }

                // All tags are copied only onto a new bitmap made from a JPEG source. When output
                // is bmp itself, it already carries its tags. From other sources only the
                // orientation tag is written.
                if (toJpeg)
                    ApplyExif(props, output, output != bmp && fromJpeg);

                using (var ms = new MemoryStream())
                {
                    switch (targetFormat)
                    {
                        case OutFormat.Jpeg:
                            var codec = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                            using (var parameters = new EncoderParameters(1))
                            {
                                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 10, 100));
                                output.Save(ms, codec, parameters);
                            }
                            break;
                        case OutFormat.Gif:
                            output.Save(ms, ImageFormat.Gif);
                            break;
                        case OutFormat.Bmp:
                            output.Save(ms, ImageFormat.Bmp);
                            break;
                        case OutFormat.Tiff:
                            output.Save(ms, ImageFormat.Tiff);
                            break;
                        default:
                            output.Save(ms, ImageFormat.Png);
                            break;
                    }
                    // Encoding finishes in memory before anything is written, so a failed encode
                    // leaves the target untouched.
                    data = ms.ToArray();
                }
            }
            finally
            {
                flattened?.Dispose();
                resized?.Dispose();
            }
        }

        WriteAtomic(target, data);
        // The original is recycled only when the output landed on a different path, compared
        // case-insensitively on full paths.
        if (overwrite && !string.Equals(Path.GetFullPath(target), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
            recycleOriginal = sourcePath;
        return ImgResult.Saved;
    }

    internal static string UniqueTarget(string folder, string baseName, string ext)
    {
        // Example: if "foto.jpg" exists, "foto_1.jpg" and then "foto_2.jpg" are tried. Folders
        // with those names count as taken too.
        string path = Path.Combine(folder, baseName + ext);
        int n = 1;
        while (File.Exists(path) || Directory.Exists(path))
        {
            path = Path.Combine(folder, $"{baseName}_{n}{ext}");
            n++;
        }
        return path;
    }

    /// <summary>Önce aynı klasörde geçici dosyaya yazar, sonra hedefin yerine koyar.</summary>
    internal static void WriteAtomic(string destPath, byte[] data)
    {
        // The temporary file sits in the target's own folder so the final replace or move stays on
        // one volume. CreateNew with a GUID never overwrites an existing file.
        string tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(destPath))!, $"~welmetia_{Guid.NewGuid():N}.tmp");
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(data, 0, data.Length);
                // Flush(true) pushes the data to disk before the target is swapped.
                fs.Flush(true);
            }

            if (File.Exists(destPath))
            {
                try { File.Replace(tmp, destPath, null, true); }
                catch (IOException) { File.Move(tmp, destPath, true); }
            }
            else
            {
                File.Move(tmp, destPath, false);
            }
        }
        catch
        {
            // Any failure removes the temporary file and rethrows, so the caller counts the image
            // as failed.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    internal static int GetOrientation(Image img)
    {
        try
        {
            // A missing, short or out-of-range orientation value is treated as 1, meaning no
            // rotation.
            if (!img.PropertyIdList.Contains(ExifOrientation)) return 1;
            byte[]? value = img.GetPropertyItem(ExifOrientation)?.Value;
            if (value is null || value.Length < 2) return 1;
            int orientation = BitConverter.ToUInt16(value, 0);
            return orientation >= 1 && orientation <= 8 ? orientation : 1;
        }
        catch
        {
            return 1;
        }
    }

    internal static RotateFlipType OrientationFlip(int orientation) => orientation switch
    {
        2 => RotateFlipType.RotateNoneFlipX,
        3 => RotateFlipType.Rotate180FlipNone,
        4 => RotateFlipType.Rotate180FlipX,
        5 => RotateFlipType.Rotate90FlipX,
        6 => RotateFlipType.Rotate90FlipNone,
        7 => RotateFlipType.Rotate270FlipX,
        8 => RotateFlipType.Rotate270FlipNone,
        _ => RotateFlipType.RotateNoneFlipNone,
    };

    /// <summary>EXIF bilgisini yeni resme taşır; yön etiketi "normal" yapılır, boyut/küçük resim etiketleri atılır.</summary>
    private static void ApplyExif(PropertyItem[] props, Image target, bool copyAll)
    {
        // These are the size and thumbnail tags the summary mentions. They would be wrong once the
        // pixels change.
        static bool Stale(int id) =>
            id == 256 || id == 257 || id == 513 || id == 514 ||
            (id >= 20480 && id <= 24575) || id == 40962 || id == 40963;

        try
        {
            // The target may be bmp itself, still holding the source's size and thumbnail tags, so
            // those are stripped before writing.
            foreach (int id in target.PropertyIdList)
            {
                if (Stale(id))
                {
                    try { target.RemovePropertyItem(id); } catch { }
                }
            }

            foreach (var prop in props)
            {
                // Each tag fails on its own, so one bad tag never stops the others or the image.
                try
                {
                    if (prop.Id == ExifOrientation)
                    {
                        // The orientation is rewritten as a single SHORT with value 1, because the
                        // pixels are already upright.
                        prop.Type = 3;
                        prop.Len = 2;
                        prop.Value = new byte[] { 1, 0 };
                        target.SetPropertyItem(prop);
                    }
                    else if (copyAll && !Stale(prop.Id))
                    {
                        target.SetPropertyItem(prop);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    // ----- Sekme 2: Toplu Yeniden Adlandırma ---------------------------------

    private static readonly string[] RenameTokens = { "{num}", "{name}", "{date}", "{ext}" };

    /// <summary>Doğal sıralama — dosya1, dosya2, …, dosya10 (düz sözlük sırasıyla 1,10,2 olurdu).</summary>
    private sealed class NaturalComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            // If the native comparison throws, an ordinal case-insensitive comparison is used, so
            // sorting never fails.
            try { return StrCmpLogicalW(x, y); }
            catch { return string.Compare(x, y, StringComparison.OrdinalIgnoreCase); }
        }
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);

    private void BuildRenameTab(RoundedPanel page)
    {
        FolderPicker(page, _renameFolder, "Yeniden adlandırılacak dosyaların bulunduğu klasörü seçin", 20, UpdateRenamePreview);

        RowLabel(page, "\uE8AC", "Şablon:", 76);
        page.Controls.Add(new FieldBox(_pattern, 12) { Bounds = new Rectangle(236, 78, 200, 40) });
        page.Controls.Add(DarkUi.InfoCard(new Rectangle(448, 74, 274, 48),
            "{num} sıra no, {name} eski ad, {date} tarih (yyyy-MM-dd),\n{ext} uzantı. Uzantı her zaman korunur.", 8.5f));

        RowLabel(page, "\uE8CB", "Başlangıç no:", 132);
        _startNum.Bounds = new Rectangle(236, 134, 140, 40);
        page.Controls.Add(_startNum);
        page.Controls.Add(DarkUi.MakeText("Hane:", new Rectangle(388, 134, 52, 40), 10.5F));
        _digits.Bounds = new Rectangle(442, 134, 110, 40);
        page.Controls.Add(_digits);

        var preview = new PillButton { Text = "Önizle", Glyph = "\uE72C", Bounds = new Rectangle(564, 134, 158, 40) };
        page.Controls.Add(preview);

        var panel = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(18, 190, 704, 232) };
        _renamePreview.Bounds = new Rectangle(8, 8, 688, 216);
        panel.Controls.Add(_renamePreview);
        page.Controls.Add(panel);
        _renamePreview.Items.Add("Bir klasör seçin; yeni adlar burada önizlenir.");

        _renameApply.Bounds = new Rectangle(18, 436, 410, 50);
        page.Controls.Add(_renameApply);
        _renameUndo.Bounds = new Rectangle(438, 436, 284, 50);
        page.Controls.Add(_renameUndo);
        UpdateUndoButton();

        preview.Click += (_, _) => UpdateRenamePreview();
        _renameApply.Click += (_, _) => ApplyRename();
        _renameUndo.Click += (_, _) => UndoLastRename();

        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); UpdateRenamePreview(); };
        _pattern.TextChanged += (_, _) => SchedulePreview();
        _startNum.ValueChanged += (_, _) => SchedulePreview();
        _digits.ValueChanged += (_, _) => SchedulePreview();
        // Typing in the number boxes also schedules a preview, matching what Peek reads.
        foreach (var inner in _startNum.Controls.OfType<TextBox>().Concat(_digits.Controls.OfType<TextBox>()))
            inner.TextChanged += (_, _) => SchedulePreview();
        FormClosed += (_, _) => _previewTimer.Dispose();
    }

    /// <summary>Kullanıcının yazdığı başlangıç no/hane değeri — geçersizse gösterilen değer.</summary>
    private static int Peek(DarkNumber n)
    {
        var inner = n.Controls.OfType<TextBox>().FirstOrDefault();
        if (inner is not null && int.TryParse(inner.Text, out int v)) return Math.Clamp(v, n.Minimum, n.Maximum);
        return n.Value;
    }

    /// <summary>Yazarken her tuşta klasörü taramayalım diye önizleme kısa gecikmeyle yenilenir.</summary>
    private void SchedulePreview()
    {
        // Restarting the timer means the preview runs once, 300 ms after the last change.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    /// <summary>Planlanan yeniden adlandırmanın tamamı. Error dolu ise ÇALIŞTIRILMAZ; Note yalnızca bilgilendirmedir.</summary>
    private sealed record RenamePlan(List<(string Old, string New)> Items, int Hidden, int Unchanged, string? Error, string? Note);

    /// <summary>Klasör + şablon + başlangıç/hane değerlerinden tüm planı kurar. Değiştirme yapmaz.</summary>
    private RenamePlan BuildRenamePlan()
    {
        var items = new List<(string Old, string New)>();
        string folder = _renameFolder.Text;
        // No folder gives an empty plan with no error, which the preview shows as "no files".
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new RenamePlan(items, 0, 0, null, null);

        string? note = null;
        string raw = string.IsNullOrWhiteSpace(_pattern.Text) ? "dosya_{num}" : _pattern.Text.Trim();
        // Without {num} or {name}, every file would get the same name, so a counter is appended.
        if (!raw.Contains("{num}") && !raw.Contains("{name}"))
        {
            raw += "_{num}"; // her şey çakışır; sıra hanesi zorunlu
            note = "Şablonda {num} ya da {name} yoktu; sonuna otomatik \"_{num}\" eklendi (" + raw + ").";
        }

        // Only the literal part of the template is checked. Known tokens are removed first, so any
        // brace that is left marks an unknown tag.
        string probe = raw;
        foreach (var tok in RenameTokens) probe = probe.Replace(tok, "");
        if (probe.Contains("..") || probe.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || probe.Contains('/') || probe.Contains('\\') || probe.Contains('{') || probe.Contains('}'))
            return new RenamePlan(items, 0, 0, "Şablonda dosya adında kullanılamayan karakter ya da bilinmeyen bir {…} etiketi var (kullanılabilenler: {num} {name} {date} {ext}).", note);

        // Peek reads what is typed in the number boxes before they commit a value, so the preview
        // and the applied plan match the screen.
        int start = Peek(_startNum), digits = Peek(_digits);
        int hidden = 0, unchanged = 0;

        var files = new List<string>();
        foreach (var fullPath in Directory.GetFiles(folder))
        {
            string fileName = Path.GetFileName(fullPath);
            FileAttributes attr;
            // A file whose attributes cannot be read is counted with the hidden files and never
            // renamed.
            try { attr = File.GetAttributes(fullPath); }
            catch { hidden++; continue; } // okunamayanı yeniden adlandırma

            bool hiddenOrSystem = (attr & (FileAttributes.Hidden | FileAttributes.System)) != 0;
            bool isDesktopIni = fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);
            bool isThumbsDb = fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase);
            bool isLeftoverTemp = fileName.StartsWith("~welmetia_tmp_", StringComparison.OrdinalIgnoreCase);
            if (hiddenOrSystem || isDesktopIni || isThumbsDb || isLeftoverTemp) { hidden++; continue; }

            files.Add(fileName);
        }
        // This sort order decides which file gets which number.
        files.Sort(new NaturalComparer()); // dosya1, dosya2, …, dosya10 (düz sözlük sırasıyla 1,10,2 olurdu)

        // Both sets ignore case, as Windows file names do.
        var existing = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int next = start;

        foreach (var fileName in files)
        {
            string ext = Path.GetExtension(fileName);
            string date;
            // The date is the local last-write date. If it cannot be read, the literal "tarihsiz"
            // is used.
            try { date = File.GetLastWriteTime(Path.Combine(folder, fileName)).ToString("yyyy-MM-dd"); }
            catch { date = "tarihsiz"; }

            // Digits only set a minimum width. With 3 digits, 7 becomes "007" and 1234 stays
            // "1234". {ext} is inserted without its dot, and the real extension is always
            // appended. For example, "foto_{num}" on "x.JPG" gives "foto_007.JPG".
            string newName = raw
                .Replace("{num}", next.ToString(new string('0', digits)))
                .Replace("{name}", Path.GetFileNameWithoutExtension(fileName))
                .Replace("{date}", date)
                .Replace("{ext}", ext.TrimStart('.')) + ext;
            next++;

            // A name ending in a dot, or one whose stem is empty or only spaces, rejects the whole
            // plan rather than skipping that one file.
            if (newName.TrimEnd().EndsWith('.') || Path.GetFileNameWithoutExtension(newName).Trim().Length == 0)
                return new RenamePlan(new List<(string Old, string New)>(), hidden, 0, "Geçersiz yeni ad: " + newName, note);

            if (!used.Add(newName))
                return new RenamePlan(new List<(string Old, string New)>(), hidden, 0, "Aynı yeni ad iki kez çıkıyor: " + newName + " (şablona {num} ekleyin)", note);

            // The ordinal comparison means a case-only change such as "A.JPG" → "a.JPG" is still
            // renamed, through the temporary name. The used set, however, treats those two
            // spellings as the same name.
            if (string.Equals(fileName, newName, StringComparison.Ordinal)) { unchanged++; continue; }

            string newPath = Path.Combine(folder, newName);
            // A target that is some listed file's current name is allowed, because phase one moves
            // that file out of the way. Any other existing entry blocks the plan, including hidden
            // files and folders. Collisions between planned names are already caught by used,
            // since every visible file's final name passes through it.
            if (!existing.Contains(newName) && (File.Exists(newPath) || Directory.Exists(newPath)))
                return new RenamePlan(new List<(string Old, string New)>(), hidden, 0, "Hedef ad klasörde zaten var: " + newName, note);

            items.Add((fileName, newName));
        }

        return new RenamePlan(items, hidden, unchanged, null, note);
    }

    private void UpdateRenamePreview()
    {
        if (IsDisposed) return;

        _renamePreview.BeginUpdate();
        try
        {
            _renamePreview.Items.Clear();

            RenamePlan plan;
            try { plan = BuildRenamePlan(); }
            catch (Exception ex) { _renamePreview.Items.Add("Klasör okunamadı: " + ex.Message); return; }

            if (plan.Note is not null)
                _renamePreview.Items.Add("Not: " + plan.Note);

            if (plan.Error is not null)
            {
                _renamePreview.Items.Add("Uygulanamaz: " + plan.Error);
                return;
            }

            if (plan.Items.Count == 0)
            {
                _renamePreview.Items.Add(plan.Unchanged > 0 ? "(tüm dosyalar zaten bu adlarda)"
                                                            : "(klasörde dosya yok ya da klasör seçilmedi)");
                return;
            }

            if (plan.Hidden > 0) _renamePreview.Items.Add($"({plan.Hidden} gizli/sistem dosyası atlanacak)");

            foreach (var (old, @new) in plan.Items)
                _renamePreview.Items.Add(old + "   →   " + @new);
        }
        finally { _renamePreview.EndUpdate(); }
    }

    private static string PreviewLines(IEnumerable<(string Old, string New)> items, int count)
    {
        // Example: 25 items show ten lines plus "… ve 15 dosya daha".
        string list = string.Join("\n", items.Take(10).Select(i => "  " + i.Old + "  →  " + i.New));
        if (count > 10) list += $"\n  … ve {count - 10} dosya daha";
        return list;
    }

    private void ApplyRename()
    {
        string folder = _renameFolder.Text;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "Önce bir klasör seçin.", "Welmetia");
            return;
        }

        RenamePlan plan;
        // The plan is rebuilt from the folder as it is at click time, not taken from the preview,
        // so files changed since the preview are accounted for.
        try { plan = BuildRenamePlan(); }
        catch (Exception ex) { MessageBox.Show(this, "Klasör okunamadı: " + ex.Message, "Welmetia"); return; }

        UpdateRenamePreview();

        if (plan.Error is not null)
        {
            MessageBox.Show(this, (plan.Note is not null ? plan.Note + "\n\n" : "") + plan.Error + "\n\nHiçbir dosya değiştirilmedi.", "Welmetia");
            return;
        }
        if (plan.Items.Count == 0)
        {
            MessageBox.Show(this, plan.Unchanged > 0 ? "Tüm dosyalar zaten bu adlarda." : "Yeniden adlandırılacak dosya yok.", "Welmetia");
            return;
        }

        string confirm = $"{plan.Items.Count} dosya yeniden adlandırılacak:\n\n" + PreviewLines(plan.Items, plan.Items.Count);
        if (plan.Note is not null) confirm = plan.Note + "\n\n" + confirm;
        if (plan.Hidden > 0) confirm += $"\n\n{plan.Hidden} gizli/sistem dosyası atlanacak.";
        if (MessageBox.Show(this, confirm + "\n\nOnaylıyor musunuz?", "Welmetia", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

        string? error = ExecuteRenames(folder, plan.Items, out int count, out List<string> stuck);
        string msg;
        if (error is null)
        {
            msg = $"Yeniden adlandırma tamamlandı: {count} dosya.";
            if (plan.Unchanged > 0) msg += $"\n{plan.Unchanged} dosya zaten doğru adda.";
            if (plan.Hidden > 0) msg += $"\n{plan.Hidden} gizli/sistem dosyası atlandı.";
            // The undo record is written only after a complete success and replaces any earlier
            // record, so only the latest rename can be undone. If saving fails, the rename stands
            // and the undo hint is left out.
            if (SaveUndo(folder, plan.Items)) msg += "\n\n\"Son yeniden adlandırmayı geri al\" ile eski adlara döndürebilirsiniz.";
        }
        else
        {
            msg = "Yeniden adlandırma yapılamadı: " + error;
            msg += stuck.Count == 0
                ? "\n\nTüm dosyalar eski adlarına geri döndürüldü; hiçbir değişiklik yapılmadı."
                : $"\n\n{stuck.Count} dosya eski adına döndürülemedi:\n" + string.Join("\n", stuck.Take(10));
        }

        UpdateRenamePreview();
        UpdateUndoButton();
        MessageBox.Show(this, msg, "Welmetia");
    }

    private static string? ExecuteRenames(string folder, List<(string Old, string New)> items, out int count, out List<string> stuck)
    {
        count = 0;
        stuck = new List<string>();
        var moved = new List<(string Old, string Tmp, string New, bool InPlace)>();
        string? error = null;

        // Phase one moves every file to a unique temporary name. This frees all old names, so
        // swaps and chains such as a→b, b→c work in phase two without any name being taken twice.
        foreach (var (fileName, newName) in items)
        {
            string old = Path.Combine(folder, fileName);
            // The "~welmetia_tmp_" prefix is the one BuildRenamePlan filters out, so a leftover
            // temporary file is never numbered by a later plan.
            string tmp = Path.Combine(folder, "~welmetia_tmp_" + Guid.NewGuid().ToString("N") + Path.GetExtension(fileName));
            try
            {
                File.Move(old, tmp, false);
                // InPlace false means the file currently sits at Tmp. Rollback uses this flag to
                // decide which path to move from.
                moved.Add((old, tmp, Path.Combine(folder, newName), false));
            }
            catch (Exception ex)
            {
                error = fileName + ": " + ex.Message;
                break;
            }
        }

        if (error is null)
        {
            // Üçüncü bir ara kopyaya gerek kalmadan, geçici addan hedefe atlanır; dosya içeriğine dokunulmaz.
            for (int i = 0; i < moved.Count; i++)
            {
                var (old, tmp, @new, _) = moved[i];
                // InPlace becomes true only after the move succeeds, so a failed move leaves the
                // entry pointing at the temporary file.
                try { File.Move(tmp, @new, false); moved[i] = (old, tmp, @new, true); }
                catch (Exception ex) { error = $"{Path.GetFileName(old)} → {Path.GetFileName(@new)}: {ex.Message}"; break; }
            }

            if (error is null)
            {
                count = moved.Count;
                return null;
            }
        }

        // Rollback runs in two passes. First every file that already reached its new name goes
        // back to its temporary name, and only then does anything return to an old name. A new
        // name can be another file's old name (a→b with b→a), so every new name has to be vacated
        // before the old names are reused.
        for (int i = moved.Count - 1; i >= 0; i--)
        {
            var (old, tmp, @new, inPlace) = moved[i];
            if (!inPlace) continue;
            try { File.Move(@new, tmp, false); moved[i] = (old, tmp, @new, false); } catch { }
        }

        for (int i = moved.Count - 1; i >= 0; i--)
        {
            var (old, tmp, @new, inPlace) = moved[i];
            string current = inPlace ? @new : tmp;
            try { File.Move(current, old, false); }
            catch
            {
                // If a file still at its temporary name cannot return to its old name, it is sent
                // on to its planned new name instead of staying under the tool's temporary prefix.
                // Either way it is reported with the name it has now.
                if (!inPlace) { try { File.Move(tmp, @new, false); current = @new; } catch { } }
                stuck.Add(Path.GetFileName(old) + " (şu an: " + Path.GetFileName(current) + ")");
            }
        }
        // An empty stuck list together with a non-null error means everything was restored to the
        // old names.
        return error;
    }

    // --- Son yeniden adlandırmayı geri alma ---------------------------------

    public sealed class RenameUndoPair { public string Old { get; set; } = ""; public string New { get; set; } = ""; }
    public sealed class RenameUndoRecord
    {
        public string Folder { get; set; } = "";
        public DateTime When { get; set; }
        public List<RenameUndoPair> Items { get; set; } = new();
    }

    private static string UndoPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welmetia", "son-yeniden-adlandirma.json");

    private static RenameUndoRecord? LoadUndo()
    {
        var record = AtomicFile.LoadJson<RenameUndoRecord>(UndoPath);
        // A record with no items or no folder counts as absent, which disables the undo button.
        return record is null || record.Items.Count == 0 || string.IsNullOrEmpty(record.Folder) ? null : record;
    }

    private static bool SaveUndo(string folder, List<(string Old, string New)> items)
    {
        try
        {
            var record = new RenameUndoRecord
            {
                Folder = Path.GetFullPath(folder),
                When = DateTime.Now,
                Items = items.Select(i => new RenameUndoPair { Old = i.Old, New = i.New }).ToList(),
            };
            AtomicFile.WriteAllText(UndoPath, JsonSerializer.Serialize(record));
            return true;
        }
        catch { return false; }
    }

    private static void DeleteUndo()
    {
        // The .bak and .tmp files next to the record are removed too, so no copy of the finished
        // record stays beside it.
        foreach (string p in new[] { UndoPath, UndoPath + ".bak", UndoPath + ".tmp" })
            try { if (File.Exists(p)) File.Delete(p); } catch { }
    }

    private void UpdateUndoButton()
    {
        _renameUndo.Enabled = LoadUndo() is not null;
    }

    private void UndoLastRename()
    {
        var record = LoadUndo();
        // The button is refreshed here because the record may have disappeared since it was last
        // enabled.
        if (record is null) { MessageBox.Show(this, "Geri alınacak bir yeniden adlandırma yok.", "Welmetia"); UpdateUndoButton(); return; }

        string folder = record.Folder;
        if (!Directory.Exists(folder)) { MessageBox.Show(this, "Son yeniden adlandırmanın yapıldığı klasör artık yok:\n" + folder + "\n\nGeri alma yapılmadı.", "Welmetia"); return; }

        // Old names that are also among the new names are exempt from the occupied check, because
        // the temporary-name phase moves those files aside first.
        var newNames = new HashSet<string>(record.Items.Select(i => i.New), StringComparer.OrdinalIgnoreCase);

        var missingNew = record.Items.Where(i => !File.Exists(Path.Combine(folder, i.New))).Select(i => i.New).ToList();
        if (missingNew.Count > 0)
        {
            MessageBox.Show(this, $"{missingNew.Count} dosya artık yeni adında bulunamadı (taşınmış, silinmiş ya da yeniden adlandırılmış olabilir):\n" + string.Join("\n", missingNew.Take(10)) + (missingNew.Count > 10 ? "\n…" : "") + "\n\nGeri alma yapılmadı.", "Welmetia");
            return;
        }

        var occupied = record.Items.Where(i => !newNames.Contains(i.Old) && (File.Exists(Path.Combine(folder, i.Old)) || Directory.Exists(Path.Combine(folder, i.Old)))).Select(i => i.Old).ToList();
        if (occupied.Count > 0)
        {
            MessageBox.Show(this, $"{occupied.Count} eski adı artık başka bir dosya kullanıyor:\n" + string.Join("\n", occupied.Take(10)) + (occupied.Count > 10 ? "\n…" : "") + "\n\nGeri alma yapılmadı.", "Welmetia");
            return;
        }

        // Swapping Old and New makes the same two-phase rename run backwards.
        var items = record.Items.Select(i => (Old: i.New, New: i.Old)).ToList();

        string msg = $"{record.When:dd.MM.yyyy HH:mm} tarihli yeniden adlandırma geri alınacak ({items.Count} dosya):\n{folder}\n\n" + PreviewLines(items, items.Count) + "\n\nOnaylıyor musunuz?";
        if (MessageBox.Show(this, msg, "Welmetia", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

        string? error = ExecuteRenames(folder, items, out int count, out List<string> stuck);
        string result;
        if (error is null)
        {
            // The record is removed only after a full success, so a failed undo can be tried
            // again.
            DeleteUndo();
            result = $"Geri alındı: {count} dosya eski adına döndü.";
        }
        else
        {
            result = "Geri alınamadı: " + error;
            result += stuck.Count == 0
                ? "\n\nDosyalar yeniden adlandırılmış halleriyle bırakıldı; hiçbir değişiklik yapılmadı."
                : $"\n\n{stuck.Count} dosya beklenen adda değil:\n" + string.Join("\n", stuck.Take(10));
        }

        UpdateUndoButton();
        UpdateRenamePreview();
        MessageBox.Show(this, result, "Welmetia");
    }
}
