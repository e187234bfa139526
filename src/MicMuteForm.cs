/*
 * A settings window that reflects MicMute's state and edits its preferences. The constructor lays
 * out the controls at fixed pixel positions, loads the current preference values into them, and
 * then wires the change handlers so each edit goes straight to a MicMute setter. RefreshState
 * rebuilds the status card and the toggle button from a fresh state read. It runs on opening,
 * after each click, on every StateChanged notification and whenever the window is activated.
 */
using System.Drawing.Drawing2D;

namespace Welmetia;

/// <summary>Settings dialog for MicMute — shows current state, one big toggle button, and the
/// indicator/corner/sound options.</summary>
public sealed class MicMuteForm : Form
{
    public static readonly Color AccentRed = Color.FromArgb(220, 38, 38);
    private const string GlyphMic = "\uE720", GlyphMicOff = "\uEC54";

    /// <summary>
    /// Kept in a field so the same delegate can be removed from the static event when the form
    /// closes.
    /// </summary>
    private readonly Action<bool> _onState;
    private readonly RoundedPanel _badge = new RoundedPanel { Radius = 40 };
    private readonly Label _badgeGlyph = Glyphs.MakeLabel(GlyphMic, new Rectangle(0, 0, 84, 84), 30f, Color.White);
    private readonly Label _state = DarkUi.MakeText("", Rectangle.Empty, 20f, null, ContentAlignment.MiddleLeft);
    private readonly Label _device = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
    private readonly PillButton _toggle = new PillButton();
    private readonly DarkCheck _indicator = new DarkCheck { Text = "Sessizken ekranda gösterge göster" };
    private readonly DarkCombo _corner = new DarkCombo();
    private readonly DarkCheck _sound = new DarkCheck { Text = "Ses çal (aç/kapat sırasında kısa sistem sesi)" };

    public MicMuteForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Mikrofonu Sessize Al", new Size(560, 540));
        int y = DarkUi.AddHeader(this, GlyphMicOff, AccentRed, "Welmetia: Mikrofonu Sessize Al");

        var heroCard = new RoundedPanel { Fill = UiKit.Surface, BorderColor = UiKit.SurfaceLine,
            Radius = 14, Bounds = new Rectangle(20, y, 520, 128) };
        _badge.Bounds = new Rectangle(22, 22, 84, 84);
        _badge.Controls.Add(_badgeGlyph);
        heroCard.Controls.Add(_badge);
        _state.Bounds = new Rectangle(126, 24, 380, 44);
        _state.Font = new Font("Segoe UI Semibold", 20f);
        heroCard.Controls.Add(_state);
        _device.Bounds = new Rectangle(126, 68, 380, 40);
        _device.TextAlign = ContentAlignment.TopLeft;
        _device.AutoEllipsis = true;
        heroCard.Controls.Add(_device);
        Controls.Add(heroCard);

        _toggle.Bounds = new Rectangle(20, y + 142, 520, 54);
        Controls.Add(_toggle);

        int sy = y + 216;
        Controls.Add(DarkUi.MakeText("Ayarlar", new Rectangle(20, sy, 300, 26),
            11f, null, ContentAlignment.MiddleLeft));

        _indicator.Bounds = new Rectangle(22, sy + 34, 500, 24);
        Controls.Add(_indicator);
        Controls.Add(DarkUi.MakeText("Gösterge konumu:",
            new Rectangle(48, sy + 66, 140, 38),
            9.75f, UiKit.InkSoft, ContentAlignment.MiddleLeft));
        _corner.Items.AddRange(MicMute.CornerNames);
        _corner.Bounds = new Rectangle(190, sy + 66, 200, 38);
        Controls.Add(_corner);
        _sound.Bounds = new Rectangle(22, sy + 116, 500, 24);
        Controls.Add(_sound);

        Controls.Add(DarkUi.InfoCard(
            new Rectangle(20, sy + 154, 520, 78),
            "Welmetia, Windows'taki tüm mikrofonları sessize alır; bazı programlar (ör. kendi ses sürücüsünü kullananlar) bunu yok sayabilir. Kısayol: Ayarlar'dan değiştirilebilir.", 9f));

        // ---- init + wiring ---------------------------------------------------------------------
        _indicator.Checked = MicMute.IndicatorEnabled;
        // Preference values are loaded before the change handlers are attached, so filling the
        // controls does not write the settings back.
        _corner.SelectedIndex = MicMute.Corner;
        // Corner selection is only editable while the indicator is on, and that is kept in step by
        // the check box handler below.
        _corner.Enabled = _indicator.Checked;
        _sound.Checked = MicMute.SoundEnabled;

        _indicator.CheckedChanged += (_, _) => { MicMute.IndicatorEnabled = _indicator.Checked; _corner.Enabled = _indicator.Checked; };
        // A negative index means nothing is selected, and is ignored rather than clamped into a
        // corner.
        _corner.SelectedIndexChanged += (_, _) => { if (_corner.SelectedIndex >= 0) MicMute.Corner = _corner.SelectedIndex; };
        _sound.CheckedChanged += (_, _) => MicMute.SoundEnabled = _sound.Checked;
        // Refreshed directly as well, because StateChanged only fires when the remembered state
        // actually changes.
        _toggle.Click += (_, _) => { MicMute.Toggle(); RefreshState(); };

        // The event can arrive from the poll timer after the form is gone, hence the disposal
        // check.
        _onState = _ => { if (!IsDisposed) RefreshState(); };
        MicMute.StateChanged += _onState;
        // Unsubscribing also lets MicMute stop polling if this form was its only listener and the
        // indicator is off.
        FormClosed += (_, _) => MicMute.StateChanged -= _onState;
        // Catches mutes triggered from elsewhere while this is open.
        Activated += (_, _) => RefreshState();

        RefreshState();
    }

    /// <summary>
    /// Every call re-queries the devices, so the device count and default name are current each
    /// time.
    /// </summary>
    private void RefreshState()
    {
        try
        {
            bool? m = MicMute.IsMuted();
            // Null covers both "no capture device" and a failed read, and both show the not-found
            // layout with a neutral toggle.
            if (m == null)
            {
                SetBadge(GlyphMicOff, UiKit.SurfaceLine);
                _state.Text = "Mikrofon bulunamadı";
                _state.ForeColor = UiKit.InkSoft;
                _device.Text = "Windows'ta etkin bir kayıt aygıtı yok. Mikrofon takıp yeniden deneyin.";
                _toggle.Text = "Mikrofonu sessize al";
                _toggle.Glyph = GlyphMicOff;
                _toggle.Primary = false;
                _toggle.Danger = false;
                return;
            }
            bool muted = m.Value;
            SetBadge(muted ? GlyphMicOff : GlyphMic, muted ? AccentRed : DarkUi.Green);
            _state.Text = muted ? "Mikrofon kapalı" : "Mikrofon açık";
            _state.ForeColor = muted ? Color.FromArgb(252, 165, 165) : Color.FromArgb(110, 231, 183);

            int n = MicMute.ActiveMicCount();
            string? name = MicMute.DefaultDeviceName();
            string count = n == 1 ? "1 etkin mikrofon" : $"{n} etkin mikrofon";
            _device.Text = string.IsNullOrWhiteSpace(name) ? count : $"Varsayılan: {name}\n{count}";

            _toggle.Text = muted ? "Mikrofonu aç" : "Mikrofonu sessize al";
            _toggle.Glyph = muted ? GlyphMic : GlyphMicOff;
            // When muted, the button is the primary unmute action; when unmuted, it is styled as
            // the danger action.
            _toggle.Primary = muted;
            _toggle.Danger = !muted;
        }
        catch (Exception ex) { ErrorLog.Write(ex, "mikrofon penceresi"); }
    }

    private void SetBadge(string glyph, Color fill)
    {
        _badge.Fill = fill;
        _badge.BorderColor = DarkUi.Lighten(fill, 50);
        _badge.Invalidate();
        _badgeGlyph.Text = glyph;
    }
}
