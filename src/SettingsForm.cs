/*
 * The settings dialog is built entirely in the constructor: a header, then a scrolling _body
 * holding three cards stacked with 12-pixel gaps. Those are the version and update card built
 * here, the background and hotkey card, and the diagnostics card. Each card builder receives the
 * Bottom of the card above it. After building, the client height is fitted to the content but
 * capped by the work area of the screen under the cursor. Form-level handlers end any key capture
 * when the form loses focus or closes, and they swallow KeyUp during and just after a capture.
 */
namespace Welmetia;

/// <summary>
/// Ayarlar: güncelleme denetleme, otomatik başlat, pencere kapatınca tepside kal, kısayol tuşları, pano geçmişi, sorun giderme.
/// Dönüş: DialogResult.OK ise <see cref="FoundUpdate"/> dolu.
/// </summary>
public sealed partial class SettingsForm : Form
{
    private const int HeaderH = 68;

    private readonly DarkCheck _autoCheck = new() { Text = "Güncellemeleri otomatik denetle (açılışta ve 6 saatte bir)" };
    private readonly ToolTip _statusTip = new();
    private readonly PillButton _checkBtn;
    private readonly Label _status;
    private readonly Panel _body;
    private readonly Label _hotkeyStatus;
    private readonly Dictionary<GlobalHotkeys.Id, Label> _keyLabels = new();
    /// <summary>
    /// Non-null only while a hotkey row is waiting for a new combination. ProcessCmdKey and the
    /// KeyUp handler check it.
    /// </summary>
    private GlobalHotkeys.Def? _capturing;
    /// <summary>
    /// Set one second ahead by EndCapture. Until then, KeyUp events are marked as handled.
    /// </summary>
    private DateTime _swallowKeysUntil;

    /// <summary>
    /// Set only when CheckAsync finds an update, immediately before DialogResult becomes OK.
    /// </summary>
    public UpdateInfo? FoundUpdate { get; private set; }

    public SettingsForm()
    {
        _checkBtn = new PillButton
        {
            Text = "Güncellemeleri şimdi denetle",
            Glyph = "\uE72C",
            Primary = true
        };

        _status = DarkUi.MakeText(
            "",
            Rectangle.Empty,
            9f,
            UiKit.InkSoft
        );

        _body = new Panel
        {
            AutoScroll = true,
            BackColor = UiKit.Navy1
        };

        _hotkeyStatus = DarkUi.MakeText(
            "",
            Rectangle.Empty,
            9f,
            UiKit.InkSoft,
            ContentAlignment.TopLeft
        );

        DarkUi.PrepareForm(this, "Welmetia: Ayarlar", new Size(520, 750));

        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // KeyPreview lets the form's KeyUp handler see key releases before the focused control.
        KeyPreview = true;

        const int Margin = 20;
        const int Gap = 12;

        DarkUi.AddHeader(this, "\uE713", UiKit.Accent, "Ayarlar");

        // These are provisional bounds for layout; they are set again once the final client height
        // is known.
        _body.Bounds = new Rectangle(
            0,
            HeaderH,
            ClientSize.Width,
            ClientSize.Height - HeaderH
        );

        DarkUi.DarkScrollbars(_body);
        Controls.Add(_body);

        /*
         * Üst kart: sürüm, otomatik denetleme, denetle ve durum.
         */
        int cardTop = 16;

        RoundedPanel versionCard = new()
        {
            Fill = UiKit.PanelFill,
            BorderColor = UiKit.SurfaceLine,
            Radius = 12,
            Bounds = new Rectangle(
                Margin,
                cardTop,
                480,
                178
            )
        };

        versionCard.Controls.Add(
            DarkUi.IconBadge(
                "\uE946",
                new Rectangle(16, 16, 44, 44)
            )
        );

        versionCard.Controls.Add(
            DarkUi.MakeText(
                "Sürüm:",
                new Rectangle(74, 16, 120, 44),
                10.5f
            )
        );

        versionCard.Controls.Add(
            DarkUi.MakeText(
                "Welmetia " + Updater.CurrentVersionText,
                new Rectangle(190, 14, 274, 24),
                10.5f,
                UiKit.AccentSoft
            )
        );

        Panel separator = new()
        {
            Bounds = new Rectangle(16, 72, 448, 1),
            BackColor = UiKit.SurfaceLine
        };

        versionCard.Controls.Add(separator);

        // Read only for the initial checkbox state. The handler below reloads the prefs before
        // saving.
        UpdatePrefs prefs = UpdatePrefs.Load();

        _autoCheck.Checked = prefs.AutoCheck;
        _autoCheck.Bounds = new Rectangle(16, 86, 448, 24);
        versionCard.Controls.Add(_autoCheck);

        _checkBtn.Bounds = new Rectangle(16, 122, 448, 42);
        versionCard.Controls.Add(_checkBtn);

        _status.Bounds = new Rectangle(
            190,
            38,
            274,
            22
        );

        _status.AutoEllipsis = true;

        _status.TextChanged += delegate
        {
            _statusTip.SetToolTip(_status, _status.Text);
        };

        versionCard.Controls.Add(_status);
        _body.Controls.Add(versionCard);

        _autoCheck.CheckedChanged += delegate
        {
            UpdatePrefs saved = UpdatePrefs.Load();
            saved.AutoCheck = _autoCheck.Checked;
            saved.Save();
        };

        _checkBtn.Click += async delegate
        {
            await CheckAsync();
        };

        RoundedPanel backgroundCard = BuildBackgroundCard(
            versionCard.Bottom + Gap
        );

        RoundedPanel diagnosticsCard = BuildDiagnosticsCard(
            backgroundCard.Bottom + Gap
        );

        // Card bottoms are in _body coordinates, so the header height is added back. For example,
        // a diagnostics card ending at 890 gives 68 + 890 + 20 = 978.
        int desiredHeight = HeaderH + diagnosticsCard.Bottom + Margin;

        Rectangle workArea = Screen.FromPoint(Cursor.Position).WorkingArea;

        // SizeFromClientSize of an empty size gives the height of the title bar and borders alone.
        int ownChrome = SizeFromClientSize(Size.Empty).Height;

        // For example, a 1040-pixel work area with 39 pixels of chrome allows 1040 - 24 - 39 =
        // 977. A very short work area still gets at least 320.
        int maxHeight = Math.Max(320, workArea.Height - 24 - ownChrome);

        ClientSize = new Size(
            ClientSize.Width,
            Math.Min(desiredHeight, maxHeight)
        );

        // If the capped height is smaller than the content, _body's AutoScroll provides the
        // scrollbar.
        _body.Bounds = new Rectangle(
            0,
            HeaderH,
            ClientSize.Width,
            ClientSize.Height - HeaderH
        );

        /*
         * Kaydırma alanını son kartın altında bir kenar boşluğu
         * kadar uzatan görünmez nokta.
         */
        _body.Controls.Add(
            new Panel
            {
                Bounds = new Rectangle(
                    Margin,
                    diagnosticsCard.Bottom + (Margin - 1),
                    1,
                    1
                ),
                BackColor = UiKit.Navy1
            }
        );

        // Handled is set while capturing and for one second after, so the released capture keys do
        // not trigger the focused control.
        KeyUp += delegate(object? _, KeyEventArgs e)
        {
            bool captureActive =
                _capturing is not null ||
                DateTime.UtcNow < _swallowKeysUntil;

            if (captureActive)
            {
                e.Handled = true;
            }
        };

        // Losing focus cancels a capture, so the suspended hotkeys are re-applied instead of
        // staying off.
        Deactivate += delegate
        {
            if (_capturing is not null)
            {
                EndCapture(null);
            }
        };

        FormClosing += delegate
        {
            if (_capturing is not null)
            {
                EndCapture(null);
            }
        };

        // The ToolTip is created without a components container, so it is disposed here
        // explicitly.
        FormClosed += delegate
        {
            _statusTip.Dispose();
        };
    }
}
