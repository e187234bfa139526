/*
 * Builds the troubleshooting card at the bottom of the settings page and the plain-text report it
 * copies. The card has two buttons and one shared status label. One button opens the error log in
 * Notepad. The other copies the report that BuildDiagnostics assembles from the running version,
 * OS and runtime details, the form's DPI, each attached screen, the enabled hotkeys, the autostart
 * state and the last 50 log lines. The report only reaches the clipboard when the user clicks. The
 * card is added to _body and returned, so the caller can size the form from its Bottom.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Welmetia;

public sealed partial class SettingsForm
{
    /// <summary>
    /// y is the card's top in _body coordinates. The card has a fixed height of 166, with the two
    /// buttons in one row above the status label.
    /// </summary>
    private RoundedPanel BuildDiagnosticsCard(int y)
    {
        const int Pad = 20;

        RoundedPanel card = new()
        {
            Fill = UiKit.PanelFill,
            BorderColor = UiKit.SurfaceLine,
            Radius = 12,
            Bounds = new Rectangle(Pad, y, 480, 166)
        };

        card.Controls.Add(
            DarkUi.IconBadge(
                "\uE946",
                new Rectangle(16, 16, 44, 44)
            )
        );

        card.Controls.Add(
            DarkUi.MakeText(
                "Sorun giderme",
                new Rectangle(74, 16, 390, 44),
                10.5f
            )
        );

        // Both click handlers write to this one label: cyan for success or information, red for a
        // caught exception.
        Label status = DarkUi.MakeText(
            "Hata bildirirken tanılama bilgisini kopyalayıp iletebilirsiniz; bilgi otomatik olarak hiçbir yere gönderilmez.",
            new Rectangle(16, 116, 448, 36),
            8.5f,
            UiKit.InkSoft,
            ContentAlignment.TopLeft
        );

        PillButton openLog = new()
        {
            Text = "Hata günlüğünü aç",
            Bounds = new Rectangle(16, 70, 220, 40)
        };

        PillButton copyInfo = new()
        {
            Text = "Tanılama bilgisini kopyala",
            Glyph = "\uE8C8",
            Bounds = new Rectangle(244, 70, 220, 40)
        };

        openLog.Click += delegate
        {
            string path = ErrorLog.FilePath;

            // A missing log file is not treated as an error. The handler reports that nothing
            // unexpected has been logged and returns without starting a process.
            if (!File.Exists(path))
            {
                status.ForeColor = UiKit.AccentCyan;
                status.Text =
                    "Hata günlüğü yok: şimdiye kadar beklenmeyen bir hata kaydedilmedi.";

                return;
            }

            try
            {
                // The path is wrapped in quotes so a path with spaces reaches Notepad as one
                // argument. Any failure to start the process is shown in the status label instead
                // of escaping the handler.
                Process.Start(
                    new ProcessStartInfo(
                        "notepad.exe",
                        "\"" + path + "\""
                    )
                    {
                        UseShellExecute = true
                    }
                );
            }
            catch (Exception ex)
            {
                status.ForeColor = DarkUi.Red;
                status.Text = "Günlük açılamadı: " + ex.Message;
            }
        };

        copyInfo.Click += delegate
        {
            try
            {
                // Building the report and setting the clipboard share one try block, so a failure
                // in either step ends as a red status message.
                Clipboard.SetText(BuildDiagnostics());

                status.ForeColor = UiKit.AccentCyan;
                status.Text =
                    "Tanılama bilgisi panoya kopyalandı (sürüm, Windows, .NET, ekranlar, günlüğün son 50 satırı).";
            }
            catch (Exception ex)
            {
                status.ForeColor = DarkUi.Red;
                status.Text = "Panoya kopyalanamadı: " + ex.Message;
            }
        };

        card.Controls.Add(openLog);
        card.Controls.Add(copyInfo);
        card.Controls.Add(status);

        _body.Controls.Add(card);

        return card;
    }

    /// <summary>
    /// Hata bildirimine yapıştırılmak üzere sürüm, Windows, .NET,
    /// DPI, ekran ve kısayol bilgisini, Windows ile başlatma
    /// durumunu ve hata günlüğünün son 50 satırını toplar.
    /// </summary>
    private string BuildDiagnostics()
    {
        StringBuilder b = new();

        b.AppendLine("Welmetia " + Updater.CurrentVersionText);

        b.AppendLine(
            "Windows: " +
            RuntimeInformation.OSDescription.Trim() +
            " (" + Environment.OSVersion.Version + ", " +
            RuntimeInformation.OSArchitecture + ")"
        );

        b.AppendLine(
            ".NET: " +
            RuntimeInformation.FrameworkDescription +
            " (" + RuntimeInformation.ProcessArchitecture + ")"
        );

        // The percentage is relative to 96 DPI, using integer division. For example, 144 gives
        // 144*100/96 = 150, so the line reads "DPI: 144 (%150)"; 120 gives 125.
        b.AppendLine(
            "DPI: " +
            this.ScreenDpi.ToString() +
            " (%" +
            (this.ScreenDpi * 100 / 96).ToString() +
            ")"
        );

        Screen[] screens = Screen.AllScreens;

        // Screens are numbered from 1 in the order Screen.AllScreens returns them. Only the
        // primary screen carries the " (ana)" mark.
        for (int i = 0; i < screens.Length; i++)
        {
            Screen s = screens[i];

            b.AppendLine(
                "Ekran " +
                (i + 1) +
                (s.Primary ? " (ana)" : "") +
                ": " +
                s.Bounds.Width +
                "x" +
                s.Bounds.Height +
                " konum " +
                s.Bounds.X +
                "," +
                s.Bounds.Y +
                "; çalışma alanı " +
                s.WorkingArea.Width +
                "x" +
                s.WorkingArea.Height
            );
        }

        AppPrefs prefs = AppPrefs.Load();
        // Instance is null when no hotkey manager is running. In that case no entry gets the
        // "kaydedilemedi" mark, because only a live instance can report a failed registration.
        GlobalHotkeys? hk = GlobalHotkeys.Instance;

        // Only hotkeys that are switched on in prefs are listed, each with its effective key text.
        // If none are on, the line ends after the label.
        b.AppendLine(
            "Kısayollar: " +
            string.Join(
                ", ",
                GlobalHotkeys.All
                    .Where(d => d.IsOn(prefs))
                    .Select(d =>
                        GlobalHotkeys.TextFor(d, prefs) +
                        (
                            hk is not null && !hk.IsRegistered(d.Id)
                                ? " (kaydedilemedi)"
                                : ""
                        )
                    )
            )
        );

        b.AppendLine(
            "Windows ile başlat: " +
            (AutoStart.IsEnabled() ? "açık" : "kapalı")
        );

        b.AppendLine();
        b.AppendLine("--- hata.log (son 50 satır) ---");

        List<string> tail = ErrorLog.Tail(50);

        // An empty tail prints a placeholder line. The loop below then adds nothing.
        if (tail.Count == 0)
        {
            b.AppendLine("(kayıt yok)");
        }

        foreach (string line in tail)
        {
            b.AppendLine(line);
        }

        return b.ToString();
    }
}
