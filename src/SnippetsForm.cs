/*
 * Edits the text-snippet list kept by SnippetService. The left list shows each trigger with a
 * one-line preview, and the right panel edits one entry as a draft. The form keeps its own copy of
 * the items in _items. Saving or deleting changes that copy, Commit hands the whole list to
 * SnippetService.Save, and ReloadAll rebuilds the copy and the list from the service. Three flags
 * coordinate this: _loading mutes change handlers while code fills controls, _dirty marks unsaved
 * edits so switching or closing asks first, and _saving suppresses the form's reaction to Changed
 * events caused by its own writes.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Welmetia;

/// <summary>
/// Metin Kısayolları: tetikleyici yazılınca karşılık gelen metin otomatik
/// gerçekleştirilir.
/// </summary>
public sealed class SnippetsForm : Form
{
    public static readonly Color AccentTeal = Color.FromArgb(20, 184, 166);
    private static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// Filled from SnippetService.Items in the same order as _list, so an index means the same
    /// entry in both.
    /// </summary>
    private readonly List<Snippet> _items = new();
    /// <summary>
    /// Index of the entry being edited, or -1 for a new, unsaved draft.
    /// </summary>
    private int _sel = -1;
    private bool _loading;
    private bool _dirty;
    private bool _saving;

    private readonly DarkCheck _master;
    private readonly Label _status;
    private readonly DarkListBox _list;
    private readonly TextBox _trigger;
    private readonly TextBox _text;
    private readonly DarkCheck _case;
    private readonly DarkCheck _enabled;
    private readonly TextBox _test;
    private readonly PillButton _new, _delete, _save;
    private readonly Label _editTitle;

    public SnippetsForm()
    {
        _master = new DarkCheck { Text = "Metin kısayolları açık" };
        _status = DarkUi.MakeText("", Rectangle.Empty, 9.25f, UiKit.InkSoft);
        _list = new DarkListBox(UiKit.PanelFill, 48);
        _trigger = MakeBox("ör. ;adres");
        _text = new TextBox
        {
            Multiline = true, AcceptsReturn = true, AcceptsTab = true,
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
            Font = new Font("Segoe UI", 10.5f), ScrollBars = ScrollBars.Vertical,
            PlaceholderText = "Tetikleyici yazılınca yerine gelecek metin (birden çok satır olabilir)",
            Tag = "welmetia-no-snippet"
        };
        _case = new DarkCheck { Text = "Büyük/küçük harf duyarlı" };
        _enabled = new DarkCheck { Text = "Bu kısayol etkin" };
        _test = MakeBox("Kısayolu buraya yazıp deneyin");
        _new = new PillButton { Text = "Yeni", Glyph = "\uE710" };
        _delete = new PillButton { Text = "Sil", Glyph = "\uE74D", Danger = true };
        _save = new PillButton { Text = "Kaydet", Glyph = "\uE74E", Primary = true };
        _editTitle = DarkUi.MakeText("", Rectangle.Empty, 11f, null, ContentAlignment.MiddleLeft);

        DarkUi.PrepareForm(this, "Welmetia: Metin Kısayolları", new Size(860, 612));
        int top = DarkUi.AddHeader(this, "\uE765", AccentTeal, "Welmetia: Metin Kısayolları");
        _trigger.Tag = "welmetia-no-snippet";

        _master.Bounds = new Rectangle(22, top + 6, 280, 24);
        _status.Bounds = new Rectangle(310, top + 2, 530, 32);
        Controls.Add(_master);
        Controls.Add(_status);

        // Sol: liste
        var listCard = new RoundedPanel
        {
            Fill = UiKit.PanelFill, BorderColor = UiKit.SurfaceLine, Radius = 12,
            Bounds = new Rectangle(20, top + 42, 270, 372)
        };
        _list.Bounds = new Rectangle(8, 8, 254, 356);
        _list.PrimaryText = o => o is Snippet s ? s.Trigger : "";
        _list.SecondaryText = o => o is Snippet s ? Preview(s) : null;
        listCard.Controls.Add(_list);
        Controls.Add(listCard);
        _new.Bounds = new Rectangle(20, top + 424, 130, 42);
        _delete.Bounds = new Rectangle(160, top + 424, 130, 42);
        Controls.Add(_new);
        Controls.Add(_delete);

        // Sağ: düzenleme
        var edit = new RoundedPanel
        {
            Fill = UiKit.PanelFill, BorderColor = UiKit.SurfaceLine, Radius = 12,
            Bounds = new Rectangle(304, top + 42, 536, 424)
        };
        Controls.Add(edit);
        _editTitle.Bounds = new Rectangle(16, 8, 504, 30);
        edit.Controls.Add(_editTitle);

        edit.Controls.Add(DarkUi.MakeText("Kısayol:", new Rectangle(16, 42, 80, 40), 10.5f, null, ContentAlignment.MiddleLeft));
        edit.Controls.Add(new FieldBox(_trigger, 12) { Bounds = new Rectangle(96, 42, 200, 40) });
        _case.Bounds = new Rectangle(312, 51, 210, 22);
        edit.Controls.Add(_case);

        var fieldPanel = new RoundedPanel
        {
            Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10,
            Bounds = new Rectangle(16, 92, 504, 136)
        };
        _text.Bounds = new Rectangle(10, 8, 486, 120);
        DarkUi.DarkScrollbars(_text);
        fieldPanel.Controls.Add(_text);
        edit.Controls.Add(fieldPanel);

        _enabled.Bounds = new Rectangle(16, 246, 220, 22);
        edit.Controls.Add(_enabled);
        _save.Bounds = new Rectangle(400, 236, 120, 42);
        edit.Controls.Add(_save);

        var now = DateTime.Now;
        // The date, time and day name are formatted with tr-TR once, when the form is built, so
        // the hint shows the values from when it was opened.
        edit.Controls.Add(DarkUi.InfoCard(new Rectangle(16, 288, 504, 76), $"Yer tutucular: {{tarih}} {now.ToString("dd.MM.yyyy", Tr)} · {{saat}} {now.ToString("HH:mm", Tr)} · {{gün}} {Tr.DateTimeFormat.GetDayName(now.DayOfWeek)}\n" +
            "{pano} panodaki metin · {imleç} yazdıktan sonra imlecin duracağı yer.\nSatır sonları Enter olarak gönderilir; bazı sohbet programlarında mesajı gönderebilir.", 8.5f));
        edit.Controls.Add(DarkUi.MakeText("Burada deneyin:", new Rectangle(16, 372, 120, 40), 10f, null, ContentAlignment.MiddleLeft));
        edit.Controls.Add(new FieldBox(_test, 12) { Bounds = new Rectangle(136, 372, 384, 40) });

        var note = DarkUi.MakeText("Kısayollar yalnızca bu bilgisayarda çalışır; yazdıklarınız hiçbir yere gönderilmez ve kaydedilmez. Yönetici olarak çalışan programlarda çalışmayabilir.",
            new Rectangle(20, top + 476, 820, 44), 8.75f, UiKit.InkSoft, ContentAlignment.TopLeft);
        Controls.Add(note);

        // Etkileşimler.
        _master.CheckedChanged += (_, _) =>
        {
            // Programmatic changes made under _loading are ignored so loaded state is never
            // written back. _saving around SetEnabled stops the resulting Changed event from
            // reloading the form mid-handler, and the status is then refreshed directly.
            if (_loading) return;
            _saving = true;
            try { SnippetService.SetEnabled(_master.Checked); }
            finally { _saving = false; }
            UpdateStatus();
        };
        _list.SelectedIndexChanged += (_, _) => OnListSelect();
        _trigger.TextChanged += (_, _) => MarkDirty();
        _text.TextChanged += (_, _) => MarkDirty();
        _case.CheckedChanged += (_, _) => MarkDirty();
        _enabled.CheckedChanged += (_, _) => MarkDirty();
        _new.Click += (_, _) => NewItem();
        _delete.Click += (_, _) => DeleteItem();
        _save.Click += (_, _) => SaveItem();

        SnippetService.Changed += OnServiceChanged;
        // Changed is a static event, so unsubscribing on close keeps it from calling into a
        // disposed form.
        FormClosed += (_, _) => SnippetService.Changed -= OnServiceChanged;
        FormClosing += (_, e) =>
        {
            // Only closes started by the user prompt when edits are unsaved. Other close reasons
            // go through without asking, and answering No cancels the close.
            if (_dirty && e.CloseReason == CloseReason.UserClosing && MessageBox.Show(this,
                    "Kaydedilmemiş değişiklikler var. Kaydetmeden kapatılsın mı?", "Welmetia",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        };

        // Loads the service state and selects the first entry, or opens a blank draft when there
        // are none.
        ReloadAll(0);
    }

    private static TextBox MakeBox(string placeholder) => new()
    {
        BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
        Font = new Font("Segoe UI", 10.5f), PlaceholderText = placeholder
    };

    /// <summary>
    /// Builds the list's second line from the first line of the text with CRs removed, adding " …"
    /// when more lines follow. It shows "(boş)" when empty and prefixes disabled entries with
    /// "kapalı · ". Example: disabled, "Hi\r\nBye" gives "kapalı · Hi …".
    /// </summary>
    private static string Preview(Snippet s)
    {
        string t = (s.Text ?? "").Replace("\r", "");
        int nl = t.IndexOf('\n');
        string shown = nl >= 0 ? t[..nl] + " …" : t;
        if (shown.Length == 0) shown = "(boş)";
        return s.Enabled ? shown : "kapalı · " + shown;
    }

    // ----- dış değişiklikler ------------------------------------------------

    private void OnServiceChanged()
    {
        // Events from the form's own saves are skipped. Events raised on another thread are
        // re-posted to the UI thread, and the empty catch covers the window handle going away
        // before BeginInvoke runs.
        if (_saving || IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(OnServiceChanged)); } catch { }
            return;
        }
        _loading = true;
        try { _master.Checked = SnippetService.Enabled; }
        finally { _loading = false; }
        // The master checkbox always follows the service, but the list is reloaded only when there
        // is no unsaved draft, so pending edits are not overwritten.
        if (!_dirty) ReloadAll(_sel);
        UpdateStatus();
    }

    /// <summary>
    /// Fills _items and _list under _loading so the list's selection events do not reach
    /// OnListSelect. Clamping keeps the index valid: deleting the last of three entries at index 2
    /// leaves two, and index 1 is selected. An index of -1 becomes 0.
    /// </summary>
    private void ReloadAll(int selectIndex)
    {
        _loading = true;
        try
        {
            _master.Checked = SnippetService.Enabled;
            _items.Clear();
            _items.AddRange(SnippetService.Items);
            _list.Items.Clear();
            foreach (var s in _items) _list.Items.Add(s);
        }
        finally { _loading = false; }
        if (_items.Count == 0) NewItem();
        else Select(Math.Clamp(selectIndex, 0, _items.Count - 1));
        UpdateStatus();
    }

    // ----- seçim / taslak ---------------------------------------------------

    private void Select(int index)
    {
        // Any out-of-range index, including -1, shows a blank draft that defaults to
        // case-insensitive and enabled. Line breaks are normalised to CRLF because a multiline
        // TextBox needs \r\n to break lines, and SaveItem turns them back into \n. Because these
        // writes happen under _loading, _dirty ends up false.
        _loading = true;
        try
        {
            _sel = index;
            if (_list.SelectedIndex != index) _list.SelectedIndex = index;
            var s = index >= 0 && index < _items.Count ? _items[index] : null;
            _trigger.Text = s?.Trigger ?? "";
            _text.Text = (s?.Text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            _case.Checked = s?.CaseSensitive ?? false;
            _enabled.Checked = s?.Enabled ?? true;
            _editTitle.Text = s == null ? "Yeni kısayol" : "Kısayolu düzenle";
            _delete.Enabled = s != null;
            _dirty = false;
        }
        finally { _loading = false; }
    }

    private void MarkDirty() { if (!_loading) _dirty = true; }

    private bool ConfirmDiscard() =>
        !_dirty || MessageBox.Show(this, "Kaydedilmemiş değişiklikler var. Kaydetmeden devam edilsin mi?", "Welmetia",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Re-selecting the current row does nothing. If the user keeps their edits, the list selection
    /// is put back to _sel (or cleared) under _loading so the revert does not re-enter this
    /// handler.
    /// </summary>
    private void OnListSelect()
    {
        if (_loading) return;
        int idx = _list.SelectedIndex;
        if (idx == _sel) return;
        if (!ConfirmDiscard())
        {
            _loading = true;
            try { _list.SelectedIndex = _sel >= 0 && _sel < _list.Items.Count ? _sel : -1; }
            finally { _loading = false; }
            return;
        }
        if (idx < 0) NewItem();
        else Select(idx);
    }

    /// <summary>
    /// Asks before dropping unsaved edits, then clears the list selection silently and shows a
    /// blank draft with the cursor in the trigger box.
    /// </summary>
    private void NewItem()
    {
        if (!ConfirmDiscard()) return;
        _loading = true;
        try { _list.SelectedIndex = -1; }
        finally { _loading = false; }
        Select(-1);
        _trigger.Focus();
    }

    /// <summary>
    /// Acts only on a saved entry; a new draft has _sel -1 and the delete button is disabled.
    /// Pending edits are discarded, and keep reselects whichever entry moves into the freed slot,
    /// clamped by ReloadAll.
    /// </summary>
    private void DeleteItem()
    {
        if (_sel < 0 || _sel >= _items.Count) return;
        if (MessageBox.Show(this, $"\"{_items[_sel].Trigger}\" kısayolu silinsin mi?", "Welmetia",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        int keep = _sel;
        _items.RemoveAt(_sel);
        _dirty = false;
        Commit(keep);
    }

    /// <summary>
    /// Hard checks come first and stop with a warning: trimmed trigger of 2–30 characters, no
    /// whitespace, and non-empty text of at most 5000 characters. The length is counted after CRLF
    /// becomes LF, so each line break counts as one character. The later checks only ask and stop
    /// on No.
    /// </summary>
    private void SaveItem()
    {
        string trig = _trigger.Text.Trim();
        string text = _text.Text.Replace("\r\n", "\n");
        if (trig.Length < 2 || trig.Length > 30)
        { Warn("Kısayol 2–30 karakter olmalı."); return; }
        if (trig.Any(char.IsWhiteSpace))
        { Warn("Kısayolda boşluk olamaz."); return; }
        if (text.Length == 0) { Warn("Yerine yazılacak metni girin."); return; }
        if (text.Length > 5000)
        { Warn("Metin en fazla 5000 karakter olabilir."); return; }

        // Excludes the entry being edited so it does not match itself. For a new draft, _sel is -1
        // and every entry is kept.
        var others = _items.Where((_, i) => i != _sel).ToList();
        // Duplicates are compared case-insensitively with Turkish rules, whatever the
        // case-sensitive box says.
        if (others.Any(o => StringComparer.Create(Tr, true).Equals(o.Trigger, trig)) &&
            !Ask($"\"{trig}\" kısayolu zaten var. Yine de kaydedilsin mi?")) return;

        // Bir kısayol diğerinin başlangıcıysa (ör. ;adres ve ;adres2) kısa olan,
        // kullanıcı uzuncasını yazarken ÖNCE açılır. Uyarı verilir, engellenmez.
        Snippet? prefix = others.FirstOrDefault(o => o.Trigger.Length != trig.Length &&
            (o.Trigger.StartsWith(trig, true, Tr) || trig.StartsWith(o.Trigger, true, Tr)));
        if (prefix != null && !Ask($"\"{trig}\" ile \"{prefix.Trigger}\" aynı harflerle başlıyor; kısa olan, uzun olanı yazarken önce açılır. Yine de kaydedilsin mi?"))
            return;

        // Normal bir kelime kısayol yapılırsa o kelimeyi her kullanışta metin
        // açılır. Engellenmez, ama onay istenir.
        if (trig.All(char.IsLetterOrDigit) &&
            !Ask($"\"{trig}\" sıradan bir kelime gibi görünüyor; normal yazarken istemeden açılabilir.\n" +
                 $"Başına ; ya da / koymanız önerilir (ör. ;{trig}). Yine de kaydedilsin mi?"))
            return;

        var item = new Snippet
        {
            Trigger = trig,
            Text = text,
            CaseSensitive = _case.Checked,
            Enabled = _enabled.Checked
        };
        int keep;
        // An edited entry is replaced in place and keeps its position, while a new draft is
        // appended and then selected at the end.
        if (_sel >= 0 && _sel < _items.Count) { _items[_sel] = item; keep = _sel; }
        else { _items.Add(item); keep = _items.Count - 1; }
        _dirty = false;
        Commit(keep);
    }

    // ----- kaydetme / durum -------------------------------------------------

    private void Commit(int selectIndex)
    {
        // _saving keeps OnServiceChanged from reloading during Save. ReloadAll then re-reads the
        // service and rewrites the status, so the save result must be applied after it: either a
        // save error replaces that text, or "Kaydedildi. " is prefixed to it.
        _saving = true;
        try { SnippetService.Save(_items); }
        finally { _saving = false; }
        ReloadAll(selectIndex);
        _status.Text = SnippetService.LastSaveError != null
            ? "Kaydedilemedi: " + SnippetService.LastSaveError
            : "Kaydedildi. " + _status.Text;
    }

    /// <summary>
    /// Counts entries that are enabled, have a trigger accepted by IsValidTrigger, and have
    /// non-empty text. The message follows a fixed priority: master switch off, then no active
    /// entries, then the keyboard hook not running, then the active count.
    /// </summary>
    private void UpdateStatus()
    {
        int active = _items.Count(s => s.Enabled && SnippetService.IsValidTrigger(s.Trigger) && s.Text.Length > 0);
        if (!SnippetService.Enabled) _status.Text = "Kapalı: hiçbir kısayol açılmaz.";
        else if (active == 0) _status.Text = "Açık, ama etkin kısayol yok.";
        else if (!SnippetService.HookActive) _status.Text = "Açık, ancak klavye izleme başlatılamadı (hata kaydına bakın).";
        else _status.Text = $"Açık: {active} kısayol etkin.";
    }

    private void Warn(string msg) =>
        MessageBox.Show(this, msg, "Welmetia", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    private bool Ask(string msg) =>
        MessageBox.Show(this, msg, "Welmetia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
}
