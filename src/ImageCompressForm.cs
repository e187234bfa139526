/*
 * Writes reduced copies of queued image files according to a size preset and a destination choice.
 * RunAsync walks the queued paths one at a time and calls the static Compress on a worker thread.
 * It records each outcome in _notes, which the list reads back to show under each file. Compress
 * decodes, orients, scales onto a white 24-bit canvas and encodes JPEG in memory. It then either
 * writes that JPEG or copies the source unchanged when no resizing was needed and re-encoding
 * would not save space.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Welmetia;

/// <summary>
/// Resim Küçültme: eklenen resimlerin hazır ayara (uzun kenar + JPEG kalitesi) göre küçültülmüş
/// kopyalarını ekli adla yazar; orijinallere dokunulmaz.
/// </summary>
internal sealed class ImageCompressForm : Form
{
    public static readonly Color AccentOrange = Color.FromArgb(249, 115, 22);

    /// <summary>Hazır ayarlar: ad, azami uzun kenar (px), JPEG kalitesi, dosya adı eki.</summary>
    internal static readonly (string Name, int LongSide, int Quality, string Suffix)[] Presets =
    {
        ("E-posta", 1600, 75, "_eposta"),
        ("WhatsApp", 1280, 80, "_whatsapp"),
    };

    /// <summary>
    /// These extensions are accepted by the drop list. The open-file dialog filter in the
    /// constructor lists the same set by hand, so the two must be kept in step.
    /// </summary>
    private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

    private readonly FileDropList _drop;
    private readonly DarkCombo _preset = new();
    private readonly DarkCombo _target = new();
    private readonly PillButton _run = new() { Text = "Küçült", Glyph = DarkUi.GlyphResize, Primary = true };
    private readonly DarkProgress _progress = new();
    private readonly Label _status = DarkUi.MakeText("Resim ekleyin, hazır ayarı seçin ve Küçült'e basın.", Rectangle.Empty, 9.75f, UiKit.InkSoft);
    /// <summary>İşlenen her dosyanın sonucu; listede dosyanın altında gösterilir.</summary>
    private readonly Dictionary<string, string> _notes = new();

    public ImageCompressForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Resim Küçültme", new Size(640, 660));
        // Every control below is placed at an offset from the y returned here, so all rows shift
        // together with the header.
        int y = DarkUi.AddHeader(this, DarkUi.GlyphResize, AccentOrange, "Welmetia: Resim Küçültme");

        var add = new PillButton { Text = "Resim ekle…", Glyph = DarkUi.GlyphAdd, Bounds = new Rectangle(20, y, 170, 42) };
        var remove = new PillButton { Text = "Kaldır", Glyph = DarkUi.GlyphDelete, Bounds = new Rectangle(200, y, 120, 42) };
        var clear = new PillButton { Text = "Listeyi temizle", Glyph = DarkUi.GlyphBroom, Bounds = new Rectangle(330, y, 170, 42) };
        _drop = new FileDropList(Extensions, DarkUi.GlyphPhoto, AccentOrange, "Resimleri buraya sürükleyip bırakın",
            "jpg, png, bmp, gif, tif; ya da \"Resim ekle…\" düğmesini kullanın.") { Bounds = new Rectangle(20, y + 52, 600, 220) };
        // Once a file has been processed, its note replaces the folder name as the second line;
        // until then the item shows its directory. Notes are keyed by the item string, so a later
        // run overwrites the earlier note for the same file.
        _drop.List.SecondaryText = o => _notes.TryGetValue((string)o, out var note) ? note : Path.GetDirectoryName((string)o);

        // Combo items are added in Presets order so that SelectedIndex can index Presets directly
        // in RunAsync.
        foreach (var p in Presets) _preset.Items.Add($"{p.Name}  ·  uzun kenar en çok {p.LongSide} px, kalite {p.Quality}");
        _preset.SelectedIndex = 0;
        _target.Items.AddRange(new object[] { "Orijinallerin yanına", "\"Küçültülmüş\" alt klasörüne" });
        _target.SelectedIndex = 0;

        Controls.Add(DarkUi.MakeText("Hazır ayar:", new Rectangle(20, y + 286, 110, 38)));
        _preset.Bounds = new Rectangle(140, y + 286, 480, 38);
        Controls.Add(DarkUi.MakeText("Kayıt yeri:", new Rectangle(20, y + 334, 110, 38)));
        _target.Bounds = new Rectangle(140, y + 334, 480, 38);
        var info = DarkUi.InfoCard(new Rectangle(20, y + 384, 600, 56),
            "Kopyalar JPEG olarak hazır ayarın ekiyle (ör. foto_eposta.jpg) yazılır; orijinallere dokunulmaz.\n" +
            "Zaten küçük bir resim, yeniden kaydetmek küçültmüyorsa olduğu gibi kopyalanır.", 8.75f);
        _run.Bounds = new Rectangle(20, y + 452, 600, 48);
        _progress.Bounds = new Rectangle(20, y + 514, 600, 10);
        _status.Bounds = new Rectangle(20, y + 528, 600, 42);
        _status.AutoEllipsis = true;
        foreach (Control c in new Control[] { add, remove, clear, _drop, _preset, _target, info, _run, _progress, _status })
            Controls.Add(c);

        add.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Küçültülecek resimler", Multiselect = true,
                Filter = "Resimler|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff",
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) _drop.AddFiles(dlg.FileNames);
        };
        remove.Click += (_, _) => _drop.RemoveSelected();
        clear.Click += (_, _) => { _drop.List.Items.Clear(); _drop.UpdateEmpty(); };
        _run.Click += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        // Takes a snapshot of the list, so files added or removed while the run is awaiting do not
        // change what is processed.
        var files = _drop.List.Items.Cast<string>().ToList();
        if (files.Count == 0) { _status.Text = "Önce resim ekleyin."; return; }
        var preset = Presets[Math.Max(0, _preset.SelectedIndex)];
        bool subfolder = _target.SelectedIndex == 1;
        // Disabled for the whole run so a second click cannot start an overlapping run; the
        // finally block re-enables it.
        _run.Enabled = false;
        _progress.Maximum = files.Count;
        _progress.Value = 0;
        long before = 0, after = 0;
        int done = 0, copied = 0, failed = 0;
        string? firstError = null;
        try
        {
            foreach (var file in files)
            {
                string note;
                try
                {
                    // Compress and the subfolder creation run on the thread pool, but files are
                    // still handled strictly one after another because each task is awaited before
                    // the next starts. With the subfolder option, a file in some folder goes to
                    // that folder's own Küçültülmüş subfolder.
                    var r = await Task.Run(() => Compress(file, subfolder
                        ? Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(file)!, "Küçültülmüş")).FullName
                        : Path.GetDirectoryName(file)!, preset));
                    before += r.Before;
                    after += r.After;
                    if (r.Copied) copied++;
                    note = r.Copied
                        ? "Zaten küçük; olduğu gibi kopyalandı → " + Path.GetFileName(r.Path)
                        : $"→ {Path.GetFileName(r.Path)}  ({DarkUi.FormatBytes(r.Before)} → {DarkUi.FormatBytes(r.After)})";
                }
                catch (Exception ex)
                {
                    failed++;
                    // Only the first failure's message is kept for the summary; every failed file
                    // still gets its own note.
                    firstError ??= Path.GetFileName(file) + ": " + ex.Message;
                    note = "İşlenemedi: " + ex.Message;
                }
                // The form may have been closed while the worker ran; returning here avoids
                // touching disposed controls.
                if (IsDisposed) return;
                _notes[file] = note;
                _drop.List.Invalidate();
                _progress.Value = ++done;
                _status.Text = $"{done}/{files.Count} işlendi…";
            }
            // done - failed counts both re-encoded and copied images, e.g. 10 done with 2 failures
            // reports 8.
            var text = $"Tamamlandı: {done - failed} resim, toplam {DarkUi.FormatBytes(before)} → {DarkUi.FormatBytes(after)}.";
            if (copied > 0) text += $" {copied} resim zaten küçüktü, olduğu gibi kopyalandı.";
            if (failed > 0) text += $" {failed} resim işlenemedi ({firstError}).";
            _status.Text = text;
        }
        finally
        {
            if (!IsDisposed) _run.Enabled = true;
        }
    }

    /// <summary>
    /// Bir resmin hazır ayara göre küçültülmüş JPEG kopyasını folder'a yazar; orijinale dokunmaz.
    /// Uzun kenarı zaten küçük olan resim yeniden kodlama küçültmüyorsa olduğu gibi kopyalanır.
    /// </summary>
    internal static (string Path, long Before, long After, bool Copied) Compress(string source, string folder,
        (string Name, int LongSide, int Quality, string Suffix) preset)
    {
        long before = new FileInfo(source).Length;
        byte[] data;
        bool shrunk;
        // Bytes are read into memory so no handle on the original stays open.
        using (var input = new MemoryStream(File.ReadAllBytes(source)))
        using (var bmp = new Bitmap(input))
        {
            // EXIF yönü BatchProcessorForm'daki gibi piksellere uygulanır; yeni resim etiketsizdir.
            var flip = BatchProcessorForm.OrientationFlip(BatchProcessorForm.GetOrientation(bmp));
            if (flip != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(flip);
            // Scale never exceeds 1, so images are never enlarged. A 4000×3000 photo with LongSide
            // 1600 gets 1600/4000 = 0.4 and becomes 1600×1200, while an 800×600 image keeps scale
            // 1 and is only re-encoded.
            double scale = Math.Min(1d, (double)preset.LongSide / Math.Max(bmp.Width, bmp.Height));
            shrunk = scale < 1;
            // Math.Max keeps each side at least one pixel: a 10000×1 strip at scale 0.16 would
            // otherwise round its height to 0, which a Bitmap cannot have.
            int w = Math.Max(1, (int)Math.Round(bmp.Width * scale));
            int h = Math.Max(1, (int)Math.Round(bmp.Height * scale));
            // JPEG saydamlık taşımaz: resim beyaz zemine basılır.
            using var output = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(output))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Drawing onto the white canvas flattens any transparency; the high-quality modes
                // set above apply to this scaled draw.
                g.DrawImage(bmp, new Rectangle(0, 0, w, h));
            }
            var codec = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)preset.Quality);
            using var ms = new MemoryStream();
            output.Save(ms, codec, parameters);
            // The encoded bytes stay in memory so their length can be compared with the original
            // before anything is written to disk.
            data = ms.ToArray();
        }
        // foto.png with the WhatsApp preset gives the base name foto_whatsapp.
        string name = Path.GetFileNameWithoutExtension(source) + preset.Suffix;
        // Copying happens only when no downscaling was needed and the new JPEG is not smaller. A
        // downscaled image is always written as JPEG, even if it is larger than the source.
        if (!shrunk && data.Length >= before)
        {
            // The copy keeps the source extension, e.g. foto_whatsapp.png, because its bytes are
            // unchanged; its After equals Before, so the totals count no saving.
            var copy = BatchProcessorForm.UniqueTarget(folder, name, Path.GetExtension(source));
            File.Copy(source, copy);
            return (copy, before, before, true);
        }
        // Re-encoded output is always named .jpg, whatever the source format.
        var target = BatchProcessorForm.UniqueTarget(folder, name, ".jpg");
        BatchProcessorForm.WriteAtomic(target, data);
        return (target, before, data.Length, false);
    }
}
