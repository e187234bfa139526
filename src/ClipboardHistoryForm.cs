/*
 * Shows the clipboard history from ClipboardHistoryStore in a searchable, filterable list and
 * previews the selected entry's text or image along with its type, size and copy time. The
 * constructor builds a fixed-coordinate layout and wires search, filter, sort, list and button
 * events. Reload rebuilds the list from the store using Matches and the sort flag, then restores
 * the selection and calls UpdatePreview. Store changes reach the form through the static Changed
 * event, which is marshalled onto the UI thread and unsubscribed when the form closes.
 */
namespace Welmetia;

/// <summary>
/// Clipboard history manager: lists previously copied items (text, links, images), lets you
/// search / filter / preview them and put one back on the clipboard.
/// </summary>
public sealed class ClipboardHistoryForm : Form
{
    private readonly TextBox _search;
    private readonly DarkCombo _filter;
    private readonly PillButton _sortBtn, _optionsBtn;
    private readonly ClipList _list;
    private readonly Label _empty;
    private readonly Label _sizePill;
    private readonly RoundedPanel _sizePillBox;
    private readonly PictureBox _imagePreview;
    private readonly TextBox _textPreview;
    private readonly Label _noSelection, _typeValue, _sizeValue, _timeValue;
    private readonly PillButton _deleteBtn, _copyBtn, _clearBtn, _pinBtn;
    private readonly Label _toast;
    /// <summary>
    /// Clears the toast text 2200 ms after the last copy attempt; CopyEntry restarts it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _toastTimer;
    private readonly ToolTip _tips;
    /// <summary>
    /// When true, the store's order is shown as-is; when false, Reload reverses it.
    /// </summary>
    private bool _newestFirst = true;

    public ClipboardHistoryForm()
    {
        _search = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
            Font = new Font("Segoe UI", 11F), PlaceholderText = "Pano geçmişinde ara…",
        };
        _filter = new DarkCombo();
        _sortBtn = new PillButton { Glyph = "\uE8CB" };
        _optionsBtn = new PillButton { Glyph = "\uE713" };
        _list = new ClipList();
        _empty = DarkUi.MakeText("", Rectangle.Empty, 10F, UiKit.InkSoft, ContentAlignment.MiddleCenter);
        _sizePill = DarkUi.MakeText("", Rectangle.Empty, 9.5F, UiKit.Ink, ContentAlignment.MiddleCenter);
        _sizePillBox = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 13 };
        _imagePreview = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiKit.PanelFill, Visible = false };
        _textPreview = new TextBox
        {
            Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = UiKit.PanelFill,
            ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 10F), ScrollBars = ScrollBars.Vertical,
            WordWrap = true, Visible = false,
        };
        _noSelection = DarkUi.MakeText("Bir öğe seçin.", Rectangle.Empty, 10F, UiKit.InkSoft, ContentAlignment.MiddleCenter);
        _typeValue = DarkUi.MakeText("–", Rectangle.Empty, 10.5F, UiKit.Ink, ContentAlignment.MiddleRight);
        _sizeValue = DarkUi.MakeText("–", Rectangle.Empty, 10.5F, UiKit.Ink, ContentAlignment.MiddleRight);
        _timeValue = DarkUi.MakeText("–", Rectangle.Empty, 10.5F, UiKit.Ink, ContentAlignment.MiddleRight);
        _deleteBtn = new PillButton { Text = "Sil", Glyph = "\uE74D" };
        _copyBtn = new PillButton { Text = "Panoya kopyala", Glyph = "\uE8C8", Primary = true };
        _clearBtn = new PillButton { Text = "Hepsini temizle", Glyph = "\uEA99", Danger = true };
        _pinBtn = new PillButton { Text = "Sabitle", Glyph = ClipList.GlyphPin };
        _toast = DarkUi.MakeText("", Rectangle.Empty, 9.5F, UiKit.AccentCyan, ContentAlignment.MiddleCenter);
        _toastTimer = new System.Windows.Forms.Timer { Interval = 2200 };
        _tips = new ToolTip();

        DarkUi.PrepareForm(this, "Welmetia: Pano Geçmişi", new Size(940, 660));
        // AddHeader returns the y coordinate where content starts, and every top-row control below
        // is positioned relative to it.
        var header = DarkUi.AddHeader(this, "\uE77F", Color.FromArgb(37, 99, 235), "Pano Geçmişi");

        var searchBox = new FieldBox(_search, 44) { Bounds = new Rectangle(20, header, 330, 40) };
        searchBox.Controls.Add(Glyphs.MakeLabel("\uE721", new Rectangle(10, 0, 28, 40), 13F));
        Controls.Add(searchBox);
        // The order of these items matters: Matches maps index 1, 2 and 3 to Text, Link and Image,
        // and any other index means no kind filter.
        _filter.Items.AddRange(new object[] { "Tümü", "Metin", "Bağlantı", "Resim" });
        _filter.SelectedIndex = 0;
        _filter.Bounds = new Rectangle(360, header, 120, 40);
        Controls.Add(_filter);
        _sortBtn.Bounds = new Rectangle(490, header, 40, 40);
        _tips.SetToolTip(_sortBtn, "Sıralama: en yeni üstte (değiştirmek için tıklayın)");
        Controls.Add(_sortBtn);
        _optionsBtn.Bounds = new Rectangle(540, header, 40, 40);
        _tips.SetToolTip(_optionsBtn, "Pano geçmişi ayarları: yok sayılacak uygulamalar, otomatik temizleme");
        Controls.Add(_optionsBtn);

        // The list starts 52 px below the header, which leaves a 12 px gap under the 40 px search
        // row.
        _list.Bounds = new Rectangle(16, header + 52, 568, 444);
        Controls.Add(_list);
        _empty.Bounds = new Rectangle(40, header + 160, 520, 80);
        Controls.Add(_empty);
        // The empty-state label overlaps the list, so it is brought to the front to paint on top
        // of it.
        _empty.BringToFront();

        var rightTop = new RoundedPanel
        {
            Fill = UiKit.PanelFill, BorderColor = UiKit.SurfaceLine, Radius = 12,
            Bounds = new Rectangle(596, header, 324, 322),
        };
        rightTop.Controls.Add(DarkUi.MakeText("Seçilen içerik", new Rectangle(16, 8, 180, 36), 11F, null, ContentAlignment.MiddleLeft));
        _sizePillBox.Bounds = new Rectangle(224, 13, 84, 26);
        _sizePill.Bounds = new Rectangle(0, 0, 84, 26);
        _sizePillBox.Controls.Add(_sizePill);
        rightTop.Controls.Add(_sizePillBox);
        rightTop.Controls.Add(new Panel { Bounds = new Rectangle(1, 50, 322, 1), BackColor = UiKit.SurfaceLine });
        // The image preview, text preview and no-selection label share one rectangle, and
        // UpdatePreview keeps at most one of them visible.
        var previewRect = new Rectangle(14, 62, 296, 246);
        _imagePreview.Bounds = previewRect;
        _textPreview.Bounds = previewRect;
        _noSelection.Bounds = previewRect;
        rightTop.Controls.Add(_imagePreview);
        rightTop.Controls.Add(_textPreview);
        rightTop.Controls.Add(_noSelection);
        DarkUi.DarkScrollbars(_textPreview);
        Controls.Add(rightTop);

        // Placed at header + 334, which is 12 px below rightTop (top at header, height 322).
        var rightBottom = new RoundedPanel
        {
            Fill = UiKit.PanelFill, BorderColor = UiKit.SurfaceLine, Radius = 12,
            Bounds = new Rectangle(596, header + 334, 324, 162),
        };
        rightBottom.Controls.Add(Glyphs.MakeLabel("\uE946", new Rectangle(14, 16, 34, 34), 17F));
        rightBottom.Controls.Add(DarkUi.MakeText("Tür:", new Rectangle(58, 16, 130, 34), 10.5F, UiKit.InkSoft, ContentAlignment.MiddleLeft));
        rightBottom.Controls.Add(DarkUi.MakeText("Boyut:", new Rectangle(58, 60, 130, 34), 10.5F, UiKit.InkSoft, ContentAlignment.MiddleLeft));
        rightBottom.Controls.Add(DarkUi.MakeText("Kopyalanma zamanı:", new Rectangle(58, 104, 150, 34), 10.5F, UiKit.InkSoft, ContentAlignment.MiddleLeft));
        _typeValue.Bounds = new Rectangle(150, 16, 158, 34);
        _sizeValue.Bounds = new Rectangle(150, 60, 158, 34);
        _timeValue.Bounds = new Rectangle(190, 104, 118, 34);
        rightBottom.Controls.Add(_typeValue);
        rightBottom.Controls.Add(_sizeValue);
        rightBottom.Controls.Add(_timeValue);
        Controls.Add(rightBottom);

        // divider above the button bar
        Controls.Add(new Panel { Bounds = new Rectangle(0, 592, ClientSize.Width, 1), BackColor = UiKit.SurfaceLine });
        _deleteBtn.Bounds = new Rectangle(20, 604, 130, 42);
        _copyBtn.Bounds = new Rectangle(160, 604, 210, 42);
        _pinBtn.Bounds = new Rectangle(380, 604, 190, 42);
        _toast.Bounds = new Rectangle(576, 604, 140, 42);
        _clearBtn.Bounds = new Rectangle(720, 604, 200, 42);
        Controls.Add(_deleteBtn);
        Controls.Add(_copyBtn);
        Controls.Add(_pinBtn);
        Controls.Add(_toast);
        Controls.Add(_clearBtn);

        // Every search keystroke and filter change rebuilds the whole list.
        _search.TextChanged += (_, _) => Reload();
        _filter.SelectedIndexChanged += (_, _) => Reload();
        // Toggling the sort flips the flag, updates the tooltip to describe the new order, and
        // then rebuilds the list.
        _sortBtn.Click += (_, _) =>
        {
            _newestFirst = !_newestFirst;
            _tips.SetToolTip(_sortBtn, _newestFirst ? "Sıralama: en yeni üstte (değiştirmek için tıklayın)"
                                                    : "Sıralama: en eski üstte (değiştirmek için tıklayın)");
            Reload();
        };
        _optionsBtn.Click += (_, _) => { using var dlg = new ClipboardOptionsDialog(); dlg.ShowDialog(this); };
        _list.SelectedIndexChanged += (_, _) => UpdatePreview();
        _list.CopyRequested += CopyEntry;
        // Double-click, Enter, the copy button and CopyRequested all go through CopyEntry, so they
        // share the same toast feedback.
        _list.DoubleClick += (_, _) => { if (_list.SelectedItem is ClipboardHistoryEntry entry) CopyEntry(entry); };
        _list.KeyDown += (_, e) =>
        {
            if (_list.SelectedItem is not ClipboardHistoryEntry entry) return;
            // Delete, the delete button, pin and clear only call into the store and never call
            // Reload here, so the list is refreshed when the store raises Changed.
            if (e.KeyCode == Keys.Delete) ClipboardHistoryStore.Remove(entry);
            else if (e.KeyCode == Keys.Enter) CopyEntry(entry);
        };
        _copyBtn.Click += (_, _) => { if (_list.SelectedItem is ClipboardHistoryEntry entry) CopyEntry(entry); };
        _deleteBtn.Click += (_, _) => { if (_list.SelectedItem is ClipboardHistoryEntry entry) ClipboardHistoryStore.Remove(entry); };
        _pinBtn.Click += (_, _) => { if (_list.SelectedItem is ClipboardHistoryEntry entry) ClipboardHistoryStore.TogglePin(entry); };
        _clearBtn.Click += (_, _) =>
        {
            // Returns before asking when the store is already empty, so no confirmation appears
            // for nothing.
            if (ClipboardHistoryStore.Entries.Count == 0) return;
            if (MessageBox.Show(this, "Pano geçmişi ve şu an panoda olan içerik silinsin mi? (Sabitlenen öğeler korunur.)",
                    "Welmetia", MessageBoxButtons.YesNo) == DialogResult.Yes)
                ClipboardHistoryStore.Clear();
        };
        _toastTimer.Tick += (_, _) => { _toast.Text = ""; _toastTimer.Stop(); };
        ClipboardHistoryStore.Changed += OnStoreChanged;
        // The Changed event belongs to the store type rather than to this form, so it must be
        // unsubscribed here or the store would keep calling OnStoreChanged on the closed form.
        FormClosed += (_, _) =>
        {
            ClipboardHistoryStore.Changed -= OnStoreChanged;
            _toastTimer.Dispose();
            _imagePreview.Image?.Dispose();
        };
        Reload();
    }

    /// <summary>
    /// Shows whether ApplyToClipboard succeeded, then restarts the timer so a second copy within
    /// 2.2 s extends the toast instead of letting the earlier countdown hide it.
    /// </summary>
    private void CopyEntry(ClipboardHistoryEntry e)
    {
        _toast.Text = ClipboardHistoryStore.ApplyToClipboard(e) ? "Panoya kopyalandı." : "Kopyalanamadı.";
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>
    /// The store may raise Changed off the UI thread; BeginInvoke queues Reload onto the form's
    /// thread without blocking the caller.
    /// </summary>
    private void OnStoreChanged()
    {
        if (InvokeRequired) BeginInvoke(new Action(Reload)); else Reload();
    }

    /// <summary>
    /// Checks the kind filter first, then the trimmed search text. For example, with the filter on
    /// index 2 and the query " abc ", only Link entries whose text contains "abc" in any case pass.
    /// </summary>
    private bool Matches(ClipboardHistoryEntry e)
    {
        var kind = ClipList.KindOf(e);
        bool okKind = _filter.SelectedIndex switch
        {
            1 => kind == ClipKind.Text,
            2 => kind == ClipKind.Link,
            3 => kind == ClipKind.Image,
            _ => true,
        };
        if (!okKind) return false;
        var q = _search.Text.Trim();
        // A blank or whitespace-only query matches every entry that passes the kind filter.
        if (q.Length == 0) return true;
        // Image entries have no searchable text, so they never match a non-empty query.
        return !e.IsImage && e.Text.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Captures the current selection before clearing, because clearing the items drops it.
    /// </summary>
    private void Reload()
    {
        var selectedEntry = _list.SelectedItem as ClipboardHistoryEntry;
        var entries = ClipboardHistoryStore.Entries.Where(Matches);
        if (!_newestFirst) entries = entries.Reverse();
        // BeginUpdate/EndUpdate stop the list from redrawing once for each added item.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var entry in entries) _list.Items.Add(entry);
        _list.EndUpdate();
        // Keeps the previous selection if it survived the filter, otherwise selects the first row;
        // with no rows nothing is selected and the preview shows its empty state.
        if (selectedEntry != null && _list.Items.Contains(selectedEntry)) _list.SelectedItem = selectedEntry;
        else if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        // Tells apart an empty store from a filter that excludes everything, so the user sees why
        // the list is blank; the label is hidden when there is no message.
        if (ClipboardHistoryStore.Entries.Count == 0)
            _empty.Text = "Henüz kopyalanan bir şey yok.\nBir metin veya resim kopyaladığınızda burada görünür.";
        else if (_list.Items.Count == 0) _empty.Text = "Aramanızla eşleşen öğe yok.";
        else _empty.Text = "";
        _empty.Visible = _empty.Text.Length > 0;
        bool any = _list.SelectedItem != null;
        _deleteBtn.Enabled = any;
        _copyBtn.Enabled = any;
        // Clear-all depends on the store's total count, not on the filtered list, so it stays
        // enabled even when the search hides every row.
        _clearBtn.Enabled = ClipboardHistoryStore.Entries.Count > 0;
        UpdatePreview();
    }

    /// <summary>
    /// Runs on every selection change and after every Reload. It first sets the button states and
    /// the pin label for the selection, then fills either the empty state or the preview and detail
    /// fields.
    /// </summary>
    private void UpdatePreview()
    {
        var selected = _list.SelectedItem as ClipboardHistoryEntry;
        _deleteBtn.Enabled = selected != null;
        _copyBtn.Enabled = selected != null;
        _pinBtn.Enabled = selected != null;
        // The pin button switches its text and glyph between pin and unpin according to the
        // store's pin state for the selected entry.
        bool pinned = selected != null && ClipboardHistoryStore.IsPinned(selected);
        _pinBtn.Text = pinned ? "Sabitlemeyi kaldır" : "Sabitle";
        _pinBtn.Glyph = pinned ? ClipList.GlyphUnpin : ClipList.GlyphPin;
        if (selected == null)
        {
            _imagePreview.Visible = false;
            _textPreview.Visible = false;
            _noSelection.Visible = true;
            _sizePillBox.Visible = false;
            // "–" is the placeholder shown in all three detail fields when nothing is selected.
            _typeValue.Text = _sizeValue.Text = _timeValue.Text = "–";
            return;
        }
        _noSelection.Visible = false;
        _sizePillBox.Visible = true;
        var sizeText = DarkUi.FormatBytes(ClipList.SizeOf(selected));
        _sizePill.Text = sizeText;
        _sizeValue.Text = sizeText;
        // Only the time of day is shown, in 24-hour form; the date is left out.
        _timeValue.Text = selected.When.ToString("HH:mm:ss");
        if (selected.IsImage)
        {
            // The previous preview bitmap is disposed before a new one is decoded, so switching
            // between images does not pile up GDI handles.
            _imagePreview.Image?.Dispose();
            _imagePreview.Image = null;
            try
            {
                // GDI+ images from FromStream need their stream for their whole lifetime, so the
                // decoded image is copied into a new Bitmap and both the stream and the original
                // can be disposed at once.
                using var ms = new MemoryStream(selected.ImagePng);
                using var img = Image.FromStream(ms);
                _imagePreview.Image = new Bitmap(img);
                _typeValue.Text = $"Resim ({img.Width}×{img.Height})";
            }
            catch { _typeValue.Text = "Resim"; }
            _imagePreview.Visible = true;
            _textPreview.Visible = false;
        }
        else
        {
            _textPreview.Text = selected.Text;
            _textPreview.Visible = true;
            _imagePreview.Visible = false;
            // The text preview shows the full text, and the type line adds the character count for
            // plain text but not for links.
            _typeValue.Text = ClipList.KindOf(selected) == ClipKind.Link
                ? "Bağlantı" : $"Metin ({selected.Text.Length} karakter)";
        }
    }
}
