/*
 * Builds a chat panel as a one-column table with a title, a message log, two hidden transfer
 * strips, an input box and two buttons. Trimmed text leaves through TextSubmitted, the file button
 * raises FileRequested, and the owner writes lines back with Append. Each TransferStrip reports
 * visibility changes through ShownChanged. The panel uses that to set the strip's row to
 * StripHeight or collapse it to zero, so a strip takes space only while shown. A strip ignores
 * SetProgress until Begin or ShowReceive has made it active, and End hides it again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welmetia;

public sealed class ChatPanel : UserControl
{
    private readonly TextBox _log;
    private readonly TextBox _input;
    private readonly PillButton _send, _file;
    public event Action<string>? TextSubmitted;
    public event Action? FileRequested;
    /// <summary>
    /// Both strips are exposed so the owner can drive transfer progress and subscribe to
    /// CancelRequested.
    /// </summary>
    public TransferStrip SendStrip { get; }
    public TransferStrip ReceiveStrip { get; }

    public ChatPanel()
    {
        _log = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = UiKit.Field, ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 9.75f), Dock = DockStyle.Fill
        };
        _input = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 10.0f),
            PlaceholderText = "Mesaj yazın, Enter ile gönderin"
        };
        _send = new PillButton { Text = "Gönder", Primary = true, Dock = DockStyle.Fill };
        _file = new PillButton { Text = "Dosya gönder…", Dock = DockStyle.Fill };
        SendStrip = new TransferStrip();
        ReceiveStrip = new TransferStrip();

        BackColor = UiKit.Navy1; ForeColor = UiKit.Ink;
        Padding = new Padding(8, 8, 10, 10);
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = UiKit.Navy1
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));   // başlık
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // log
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));    // gönderim şeridi (0 = gizli)
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));    // alma şeridi
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));   // mesaj kutusu
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));   // düğmeler

        var title = DarkUi.MakeText("Sohbet ve dosya", Rectangle.Empty, 10, UiKit.InkSoft);
        title.Dock = DockStyle.Fill;

        var logBox = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Dock = DockStyle.Fill, Padding = new Padding(10, 8, 4, 8), Margin = new Padding(0, 0, 0, 6) };
        logBox.Controls.Add(_log);

        var inputField = new FieldBox(_input) { Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 4) };

        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = UiKit.Navy1, Margin = new Padding(0) };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _send.Margin = new Padding(0, 4, 4, 2);
        _file.Margin = new Padding(4, 4, 0, 2);
        buttons.Controls.Add(_send, 0, 0);
        buttons.Controls.Add(_file, 1, 0);

        SendStrip.Dock = DockStyle.Fill; ReceiveStrip.Dock = DockStyle.Fill;
        // Strips start hidden to match their zero-height rows; Begin and End keep Visible and the
        // row height in step through ShownChanged.
        SendStrip.Visible = false; ReceiveStrip.Visible = false;
        // These lambdas index RowStyles 2 and 3, so they must match the rows the strips are added
        // to below; reordering rows would resize the wrong row.
        SendStrip.ShownChanged = shown => root.RowStyles[2].Height = shown ? TransferStrip.StripHeight : 0;
        ReceiveStrip.ShownChanged = shown => root.RowStyles[3].Height = shown ? TransferStrip.StripHeight : 0;

        root.Controls.Add(title, 0, 0);
        root.Controls.Add(logBox, 0, 1);
        root.Controls.Add(SendStrip, 0, 2);
        root.Controls.Add(ReceiveStrip, 0, 3);
        root.Controls.Add(inputField, 0, 4);
        root.Controls.Add(buttons, 0, 5);
        Controls.Add(root);

        _send.Click += (_, _) => Submit();
        _file.Click += (_, _) => FileRequested?.Invoke();
        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Setting SuppressKeyPress keeps the Enter key from being passed on to the text
                // box after it has triggered a send.
                e.SuppressKeyPress = true;
                Submit();
            }
        };
    }

    private void Submit()
    {
        // Input such as "   " trims to empty and is dropped without clearing the box. Otherwise
        // the box is cleared before subscribers run, and they receive the trimmed text.
        var t = _input.Text.Trim();
        if (t.Length == 0) return;
        _input.Clear();
        TextSubmitted?.Invoke(t);
    }

    public bool FileEnabled
    {
        get => _file.Enabled;
        set => _file.Enabled = value;
    }

    /// <summary>
    /// Each entry is prefixed with the local time and ends with CRLF, for example "[14:05] me: hi",
    /// and is added at the end of the log.
    /// </summary>
    public void Append(string who, string text)
        => _log.AppendText($"[{DateTime.Now:HH:mm}] {who}: {text}\r\n");
}

/// <summary>
/// Sohbet panelinin altındaki dosya-aktarım şeridi: durum metni, ilerleme çubuğu ve iptal düğmesi.
/// </summary>
public sealed class TransferStrip : Panel
{
    public const int StripHeight = 54;
    public event Action? CancelRequested;

    /// <summary>Görünürlük değiştiğinde şeridin ana pencerede ayrılacak yüksekliğini bildirir.</summary>
    internal Action<bool>? ShownChanged { get; set; }

    public bool IsActive => _active;

    /// <summary>
    /// A done report hides the strip whatever its state. An inactive strip is begun first, so the
    /// progress update is not ignored. The fraction is got/total, so 512 of 2048 gives 0.25; a
    /// total of zero or less shows a full bar instead of dividing by zero.
    /// </summary>
    public void ShowReceive(string name, long got, long total, bool done)
    {
        if (done) { End(); return; }
        if (!_active) Begin("Alınıyor: " + name);
        SetProgress($"Alınıyor: {name}  ({ChatFileSender.FormatSize(got)} / {ChatFileSender.FormatSize(total)})",
            total > 0 ? (double)got / total : 1);
    }

    private readonly Label _text = new()
    {
        ForeColor = UiKit.Ink, BackColor = Color.Transparent,
        Font = new Font("Segoe UI", 8.75f), AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly ThinBar _bar = new();
    private readonly PillButton _cancel = new() { Text = "İptal", Danger = true };

    public TransferStrip()
    {
        BackColor = UiKit.Navy1;
        Margin = new Padding(0, 0, 0, 6);
        Controls.Add(_text);
        Controls.Add(_bar);
        Controls.Add(_cancel);
        _cancel.Click += (_, _) => CancelRequested?.Invoke();
        Resize += (_, _) => DoLayout();
        DoLayout();
    }

    private void DoLayout()
    {
        // The width is floored at 60. The 64-pixel cancel button sits at the right edge, and text
        // and bar take the rest minus an 8-pixel gap. At width 400 the button starts at x=336 and
        // text and bar are 328 wide.
        int w = Math.Max(60, ClientSize.Width);
        _cancel.SetBounds(w - 64, 4, 64, 30);
        _text.SetBounds(0, 2, Math.Max(10, w - 64 - 8), 22);
        _bar.SetBounds(0, 28, Math.Max(10, w - 64 - 8), 6);
    }

    public void Begin(string text)
    {
        // Begin resets the bar to empty. ShownChanged fires only when visibility actually flips,
        // so calling Begin twice does not notify twice.
        _active = true;
        _text.Text = text;
        _bar.Value = 0;
        if (!Visible) { Visible = true; ShownChanged?.Invoke(true); }
    }

    public void SetProgress(string text, double fraction)
    {
        // Updates arriving while the strip is inactive leave both text and bar unchanged.
        if (!_active) return;
        _text.Text = text;
        _bar.Value = fraction;
    }

    public void End()
    {
        _active = false;
        if (Visible) { Visible = false; ShownChanged?.Invoke(false); }
    }

    private bool _active;

    private sealed class ThinBar : Control
    {
        private double _value;
        public ThinBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = UiKit.Field;
        }

        public double Value
        {
            get => _value;
            set
            {
                // NaN becomes 0 and other values are clamped to 0..1. A change under 0.001 skips
                // both the store and the repaint, so 0.5004 after 0.5 keeps 0.5.
                double v = double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
                if (Math.Abs(v - _value) < 0.001) return;
                _value = v;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(UiKit.FieldLine);
            // The filled width is the rounded share of the control width, for example 0.25 of 328
            // pixels gives 82. A zero fill skips creating the brush.
            int fill = (int)Math.Round(Width * _value);
            if (fill > 0)
                using (var br = new SolidBrush(UiKit.Accent))
                    e.Graphics.FillRectangle(br, 0, 0, fill, Height);
        }
    }
}
