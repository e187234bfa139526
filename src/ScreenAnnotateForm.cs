/*
 * Launcher window that starts the screen drawing overlay or the magnifier through ScreenAnnotate
 * and shows a key reminder card for each. A button click hides the window, waits, then asks
 * ScreenAnnotate to start; if it reports failure or throws, the window comes back. The window
 * listens to the static ScreenAnnotate.Ended event and reappears only when it hid itself for that
 * session. The _starting flag, together with the IsActive and CaptureGate.Busy checks, stops a
 * second click from launching another session.
 */
namespace Welmetia;

/// <summary>
/// Ekrana çizimi ya da büyüteci başlatan pencere; iki aracın tuşlarını kartlarda gösterir.
/// </summary>
public sealed class ScreenAnnotateForm : Form
{
    /// <summary>
    /// Public accent used for the header glyph and, lightened, for the key column in both cards.
    /// </summary>
    public static readonly Color AccentPink = Color.FromArgb(219, 39, 119);

    private const string GlyphPen = "\uE70F";
    private const string GlyphZoom = "\uE71E";

    public ScreenAnnotateForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Ekrana Çizim ve Büyüteç", new Size(820, 578));

        var startY = DarkUi.AddHeader(this, GlyphPen, AccentPink, "Welmetia: Ekrana Çizim ve Büyüteç");

        var drawButton = new PillButton
        {
            Text = "Çizime başla",
            Glyph = GlyphPen,
            Primary = true,
            Bounds = new(20, startY, 480, 52)
        };

        var zoomButton = new PillButton
        {
            Text = "Büyüteci aç",
            Glyph = GlyphZoom,
            Bounds = new(520, startY, 280, 52)
        };
        Controls.Add(drawButton);
        Controls.Add(zoomButton);

        var cardY = startY + 66;
        // Card height is a 44 px title area, 22 px per row and 12 px bottom padding, so the 16
        // DrawKeys rows give 44 + 352 + 12 = 408.
        Controls.Add(BuildCard("Ekrana çizim", DrawKeys, new(20, cardY, 480, 44 + DrawKeys.Length * 22 + 12), 160));

        var zoomCardHeight = 44 + ZoomKeys.Length * 22 + 12;
        Controls.Add(BuildCard("Ekran büyüteci", ZoomKeys, new(520, cardY, 280, zoomCardHeight), 108));

        // Notes stack under the zoom card in the right column: 4 rows give a 144 px card, and each
        // note then advances by its height plus a 12 px gap (60 + 12 = 72, 76 + 12 = 88).
        var noteY = cardY + zoomCardHeight + 12;
        Controls.Add(DarkUi.InfoCard(new(520, noteY, 280, 60), "Genel kısayol tuşları Ayarlar'dan değiştirilebilir. Kısayola tekrar basmak aracı kapatır.", 8.75f));
        noteY += 72;
        Controls.Add(DarkUi.InfoCard(new(520, noteY, 280, 76), "Büyüteç ekranın o anki görüntüsünü büyütür (canlı değildir). Canlı büyütme için Windows Büyüteç: Windows + \"+\" (kapatmak: Windows + Esc).", 8.75f));
        noteY += 88;
        Controls.Add(DarkUi.InfoCard(new(520, noteY, 280, 76), "Çizim, imlecin bulunduğu ekranı kaplar. Canlı modda alttaki uygulama ve video görünmeye devam eder.", 8.75f));

        drawButton.Click += async (_, _) => await StartAsync(zoom: false);
        zoomButton.Click += async (_, _) => await StartAsync(zoom: true);

        // The handler is kept in a field so the same delegate can be removed on close; otherwise
        // the static event would keep the form reachable and call it after closing.
        _onEnded = OnSessionEnded;
        ScreenAnnotate.Ended += _onEnded;
        FormClosed += (_, _) => ScreenAnnotate.Ended -= _onEnded;
    }

    /// <summary>Bir kart içindeki anımsatıcı: tuş solda, ne yaptığı yanında.</summary>
    private static RoundedPanel BuildCard(string title, (string Key, string What)[] rows, Rectangle bounds, int keyWidth)
    {
        var card = new RoundedPanel { Fill = UiKit.PanelFill, BorderColor = UiKit.SurfaceLine, Radius = 12, Bounds = bounds };
        card.Controls.Add(DarkUi.MakeText(title, new(16, 10, bounds.Width - 32, 28), 11f, align: ContentAlignment.MiddleLeft));

        var keyColor = DarkUi.Lighten(AccentPink, 80);
        // Rows start at 44, below the title label at 10 to 38. keyWidth splits the columns, so
        // keyWidth 160 on the 480 px card leaves 480 − 32 − 160 = 288 px for descriptions.
        var y = 44;
        foreach (var (keyText, whatText) in rows)
        {
            var key = DarkUi.MakeText(keyText, new(16, y, keyWidth, 22), 9f, keyColor, ContentAlignment.MiddleLeft);
            key.AutoEllipsis = true;
            card.Controls.Add(key);
            var what = DarkUi.MakeText(whatText, new(16 + keyWidth, y, bounds.Width - 32 - keyWidth, 22), 9f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
            what.AutoEllipsis = true;
            card.Controls.Add(what);
            y += 22;
        }
        return card;
    }

    /// <summary>
    /// True only while a session launched from this window is running; OnSessionEnded re-shows the
    /// window only in that case.
    /// </summary>
    private readonly Action _onEnded;
    private bool _hiddenForSession;
    /// <summary>
    /// Blocks a second start while StartAsync is suspended in its delay.
    /// </summary>
    private bool _starting;

    private static readonly (string Key, string What)[] DrawKeys =
    [
        ("Sol tık + sürükle", "Serbest kalem"),
        ("Shift + sürükle", "Düz çizgi"),
        ("Ctrl + sürükle", "Dikdörtgen"),
        ("Ctrl+Shift + sürükle", "Elips"),
        ("A", "Sonraki çizim ok olur"),
        ("H", "Fosforlu kalem aç / kapat"),
        ("T", "Yazı: tıklayın, yazın; Enter / Esc bitirir"),
        ("R  G  B  Y", "Kırmızı / yeşil / mavi / sarı"),
        ("O  P  K  W", "Turuncu / pembe / siyah / beyaz"),
        ("Tekerlek  veya  + −", "Kalınlık"),
        ("Ctrl+Z  /  Ctrl+Y", "Geri al / yinele"),
        ("E", "Tüm çizimleri sil"),
        ("Ctrl+W  /  Ctrl+K", "Beyaz / siyah tahta aç / kapat"),
        ("F  veya  Boşluk", "Ekranı dondur / canlıya dön"),
        ("Ctrl+S  /  Ctrl+C", "PNG kaydet / panoya kopyala"),
        ("Esc  /  sağ tık", "Çizimden çık")
    ];

    private static readonly (string Key, string What)[] ZoomKeys =
    [
        ("Tekerlek / ↑ ↓", "Yakınlık (1,25×–8×)"),
        ("Fare", "Görüntü imleci izler"),
        ("Sol tık", "Görüntünün üzerine çiz"),
        ("Esc / sağ tık", "Kapat")
    ];

    /// <summary>
    /// İki düğmenin ortak başlatıcısı: pencereyi gizler, aracı açar; araç açılamazsa pencereyi geri getirir.
    /// </summary>
    private async Task StartAsync(bool zoom)
    {
        if (_starting || ScreenAnnotate.IsActive || CaptureGate.Busy)
        {
            return;
        }

        _starting = true;
        try
        {
            // Set before the tool starts so an Ended raised for this session finds it.
            _hiddenForSession = true;
            Hide();
            await Task.Delay(250);

            // The form can be closed during the delay, and Show on a disposed form would fail.
            if (IsDisposed)
            {
                return;
            }

            if (!(zoom ? ScreenAnnotate.StartZoom() : ScreenAnnotate.StartDraw()))
            {
                // The tool did not start, so the flag is cleared and a later Ended from another
                // source will not re-show the window.
                _hiddenForSession = false;
                Show();
                Activate();
            }
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "ScreenAnnotateForm.Start");
            _hiddenForSession = false;
            // The click handlers are async void lambdas, so an exception from Show here would
            // escape to the UI thread; it is swallowed instead.
            try
            {
                if (!IsDisposed)
                {
                    Show();
                }
            }
            catch
            {
            }
        }
        finally
        {
            // Runs on every path, including the disposed early return, so the buttons work again.
            _starting = false;
        }
    }

    /// <summary>
    /// Oturum kapandığında, yalnızca bu pencereden başlatıldıysa pencereyi geri getirir.
    /// </summary>
    private void OnSessionEnded()
    {
        if (!_hiddenForSession || IsDisposed)
        {
            return;
        }

        // Cleared before Show so that a repeated Ended does not show the window again.
        _hiddenForSession = false;
        try
        {
            Show();
        }
        catch
        {
        }
    }
}
