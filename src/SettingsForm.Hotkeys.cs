/*
 * Builds the startup, background and hotkey card and lets the user capture a new key combination
 * for customizable global hotkeys. Each checkbox handler reloads AppPrefs, changes one field and
 * saves, so values saved elsewhere are not overwritten by the copy loaded when the card was built.
 * A capture starts in StartCapture, which suspends the registered hotkeys and turns the row's
 * label orange. ProcessCmdKey then turns the next non-modifier key and its modifiers into a mask.
 * ValidateCombo rejects combinations that cannot be used, and EndCapture stores or removes the
 * override, re-applies the hotkeys and refreshes labels and status. _capturing holds the
 * definition being edited, and _keyLabels maps each hotkey id to its label.
 */
using System.Runtime.InteropServices;

namespace Welmetia;

public sealed partial class SettingsForm
{
    /// <summary>
    /// The Keys modifiers in keyData do not include the Windows key, so its state is read directly
    /// from user32.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);

    /// <summary>
    /// The final card height depends on how many hotkey rows GlobalHotkeys.All produces; it is set
    /// at the end from the running y position.
    /// </summary>
    private RoundedPanel BuildBackgroundCard(int y)
    {
        const int Pad = 16;
        const int ContentW = 480 - (2 * Pad);

        RoundedPanel card = new()
        {
            Fill = UiKit.PanelFill,
            BorderColor = UiKit.SurfaceLine,
            Radius = 12,
            Bounds = new Rectangle(20, y, 480, 420)
        };

        card.Controls.Add(
            DarkUi.IconBadge(
                "\uE765",
                new Rectangle(16, 16, 44, 44)
            )
        );

        card.Controls.Add(
            DarkUi.MakeText(
                "Başlangıç, arka plan ve kısayol tuşları",
                new Rectangle(74, 16, 390, 44),
                10.5f
            )
        );

        // The initial state comes from AutoStart itself, not from AppPrefs, so the box reflects
        // what is actually configured in Windows.
        DarkCheck autostart = new()
        {
            Text = "Windows açılınca Welmetia'i başlat (tepside, pencere açmadan)",
            Checked = AutoStart.IsEnabled(),
            Bounds = new Rectangle(
                16,
                70,
                ContentW,
                24
            )
        };

        card.Controls.Add(autostart);

        autostart.CheckedChanged += delegate
        {
            // The message only warns. SetEnabled below still runs with the checked value either
            // way.
            if (
                autostart.Checked &&
                !AutoStart.IsRunningAsPublishedExe()
            )
            {
                MessageBox.Show(
                    this,
                    "Windows ile başlatma yalnızca kurulu Welmetia.exe için çalışır; " +
                    "geliştirme sırasında (dotnet run) etkisi olmaz.",
                    "Welmetia",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }

            AutoStart.SetEnabled(autostart.Checked);
        };

        // This copy is used only for initial checkbox states and key texts. Every handler loads a
        // fresh copy before saving.
        AppPrefs prefs = AppPrefs.Load();

        DarkCheck tray = new()
        {
            Text = "Pencere kapatılınca tepside çalışmaya devam et",
            Checked = prefs.CloseToTray,
            Bounds = new Rectangle(
                16,
                100,
                ContentW,
                24
            )
        };

        card.Controls.Add(tray);

        card.Controls.Add(
            DarkUi.MakeText(
                "Kısayollar yalnızca Welmetia çalışırken (tepsideyken de) çalışır.",
                new Rectangle(40, 124, 424, 20),
                8.5f,
                UiKit.InkSoft,
                ContentAlignment.MiddleLeft
            )
        );

        tray.CheckedChanged += delegate
        {
            AppPrefs savedPrefs = AppPrefs.Load();
            savedPrefs.CloseToTray = tray.Checked;
            savedPrefs.Save();
        };

        // py is the top of the next hotkey row. Each row advances it by 32, starting at 154.
        int py = 154;

        foreach (GlobalHotkeys.Def def in GlobalHotkeys.All)
        {
            // The handlers below use captureDef, so each row's Change button and checkbox act on
            // that row's own definition.
            GlobalHotkeys.Def captureDef = def;

            // Customizable rows get a narrower checkbox and key label to leave room for the Change
            // button at x 386.
            DarkCheck check = new()
            {
                Text = def.Title,
                Checked = def.IsOn(prefs),
                Bounds = new Rectangle(
                    16,
                    py,
                    def.Customizable ? 252 : 300,
                    24
                )
            };

            card.Controls.Add(check);

            Label keyText = DarkUi.MakeText(
                GlobalHotkeys.TextFor(def, prefs),
                def.Customizable
                    ? new Rectangle(268, py - 2, 112, 28)
                    : new Rectangle(316, py - 2, 148, 28),
                9.5f,
                UiKit.AccentSoft,
                ContentAlignment.MiddleRight
            );

            keyText.AutoEllipsis = true;
            // StartCapture and RefreshKeyLabels find the label for a hotkey through this map,
            // keyed by id.
            _keyLabels[def.Id] = keyText;
            card.Controls.Add(keyText);

            if (def.Customizable)
            {
                PillButton changeBtn = new()
                {
                    Text = "Değiştir",
                    Bounds = new Rectangle(386, py - 3, 78, 30),
                    Font = new Font("Segoe UI", 8.75f)
                };

                changeBtn.Click += delegate
                {
                    StartCapture(captureDef);
                };

                card.Controls.Add(changeBtn);
            }

            check.CheckedChanged += delegate
            {
                AppPrefs savedPrefs = AppPrefs.Load();

                captureDef.SetOn(savedPrefs, check.Checked);

                // For Print Screen, ApplyPrintScreenSetting also receives the same prefs object.
                // The single Save below therefore writes both changes together.
                if (captureDef.Id == GlobalHotkeys.Id.PrintScreen)
                {
                    GlobalHotkeys.ApplyPrintScreenSetting(
                        savedPrefs,
                        check.Checked
                    );
                }

                savedPrefs.Save();
                ShowHotkeyStatus();
            };

            py += 32;
        }

        // The status label sits just below the last hotkey row. It is 36 px tall and truncated
        // with an ellipsis, and ShowHotkeyStatus puts the full text in a tooltip.
        _hotkeyStatus.Bounds = new Rectangle(
            16,
            py + 2,
            ContentW,
            36
        );

        _hotkeyStatus.AutoEllipsis = true;
        card.Controls.Add(_hotkeyStatus);

        PillButton resetKeys = new()
        {
            Text = "Varsayılanlara dön",
            Bounds = new Rectangle(
                16,
                py + 42,
                190,
                34
            )
        };

        resetKeys.Click += delegate
        {
            // An active capture is ended first. EndCapture(null) re-applies the suspended hotkeys
            // and restores the label colours.
            if (_capturing is not null)
            {
                EndCapture(null);
            }

            AppPrefs savedPrefs = AppPrefs.Load();

            // With no overrides there is nothing to reset. The status is refreshed, but the save
            // and label refresh are skipped.
            if (savedPrefs.HotkeyOverrides.Count == 0)
            {
                ShowHotkeyStatus();
                return;
            }

            savedPrefs.HotkeyOverrides.Clear();
            savedPrefs.Save();

            RefreshKeyLabels();
            ShowHotkeyStatus();
        };

        card.Controls.Add(resetKeys);

        // Later positions are offsets from the reset row. With 4 hotkey rows, py is 154+128 = 282
        // and then 324. The separator is then at 370, the checkbox at 382, the note at 406 and the
        // card height at 458.
        py += 42;

        Panel separator = new()
        {
            Bounds = new Rectangle(
                16,
                py + 46,
                ContentW,
                1
            ),
            BackColor = UiKit.SurfaceLine
        };

        card.Controls.Add(separator);

        DarkCheck persist = new()
        {
            Text = "Pano geçmişindeki metinleri program kapanınca da sakla",
            Checked = prefs.PersistClipboard,
            Bounds = new Rectangle(
                16,
                py + 58,
                ContentW,
                24
            )
        };

        card.Controls.Add(persist);

        card.Controls.Add(
            DarkUi.MakeText(
                "Windows hesabınıza bağlı şifreli saklanır; resimler saklanmaz. " +
                "Kopyaladığınız parolalar da saklanacağı için dikkatli kullanın.",
                new Rectangle(
                    40,
                    py + 82,
                    424,
                    36
                ),
                8.5f,
                UiKit.InkSoft,
                ContentAlignment.MiddleLeft
            )
        );

        persist.CheckedChanged += delegate
        {
            AppPrefs savedPrefs = AppPrefs.Load();
            savedPrefs.PersistClipboard = persist.Checked;
            savedPrefs.Save();

            // The store is notified only after the new value is saved, so it can read the updated
            // preference.
            ClipboardHistoryStore.PersistenceChanged();
        };

        card.Height = py + 134;
        _body.Controls.Add(card);

        // Fills the status label once at build time, so it shows either the hint or any
        // registration failures.
        ShowHotkeyStatus();

        return card;
    }

    /// <summary>
    /// Rebuilds every known label from freshly loaded prefs. This also resets the orange capture
    /// colour back to the normal accent.
    /// </summary>
    private void RefreshKeyLabels()
    {
        AppPrefs prefs = AppPrefs.Load();

        foreach (GlobalHotkeys.Def def in GlobalHotkeys.All)
        {
            if (_keyLabels.TryGetValue(def.Id, out Label? lbl))
            {
                lbl.ForeColor = UiKit.AccentSoft;
                lbl.Text = GlobalHotkeys.TextFor(def, prefs);
            }
        }
    }

    /// <summary>
    /// Only one capture runs at a time: a running one is cancelled first. Suspending the registered
    /// hotkeys lets a combination already in use reach this form instead of firing its tool.
    /// </summary>
    private void StartCapture(GlobalHotkeys.Def def)
    {
        if (_capturing is not null)
        {
            EndCapture(null);
        }

        _capturing = def;
        GlobalHotkeys.Instance?.Suspend();

        Label lbl = _keyLabels[def.Id];
        lbl.ForeColor = DarkUi.Orange;
        lbl.Text = "Tuşlara basın…";

        _hotkeyStatus.ForeColor = UiKit.InkSoft;
        _hotkeyStatus.Text =
            "Yeni birleşime basın (Win, Ctrl veya Alt ile birlikte bir tuş). Vazgeçmek için Esc.";
    }

    /// <summary>
    /// value is null when the capture is cancelled, and a serialized combination when it is
    /// accepted. _swallowKeysUntil gives one second in which the constructor's KeyUp handler marks
    /// key releases as handled, so releasing the keys just pressed does not act on the form.
    /// </summary>
    private void EndCapture(string? value)
    {
        GlobalHotkeys.Def? done = _capturing;

        _capturing = null;
        _swallowKeysUntil = DateTime.UtcNow.AddSeconds(1);

        if (done is not null && value is not null)
        {
            AppPrefs prefs = AppPrefs.Load();

            // If the chosen value parses to exactly the default mods and key, the override is
            // removed rather than stored. For example, picking the default combination again
            // deletes its entry. A value that fails to parse is stored as an override.
            if (
                GlobalHotkeys.TryParse(
                    value,
                    out uint mods,
                    out Keys key
                ) &&
                mods == done.Mods &&
                key == done.Key
            )
            {
                // Varsayılan birleşime dönüldü: geçersiz kılma kaydını sil.
                prefs.HotkeyOverrides.Remove(done.Id.ToString());
            }
            else
            {
                prefs.HotkeyOverrides[done.Id.ToString()] = value;
            }

            prefs.Save();
        }

        // Apply runs on both cancel and accept, which undoes the Suspend from StartCapture.
        GlobalHotkeys.Instance?.Apply();

        RefreshKeyLabels();
        ShowHotkeyStatus();
    }

    /// <summary>
    /// While _capturing is set, every command key is consumed here, before focused controls see it.
    /// Otherwise normal processing applies.
    /// </summary>
    protected override bool ProcessCmdKey(
        ref Message msg,
        Keys keyData
    )
    {
        if (_capturing is null)
        {
            return base.ProcessCmdKey(
                ref msg,
                keyData
            );
        }

        // keyData packs the key code and the modifier flags; the masks separate them.
        Keys key = keyData & Keys.KeyCode;
        Keys modifiers = keyData & Keys.Modifiers;

        /*
         * Yalnızca bir değiştirici tuşa basıldıysa asıl tuşu bekle.
         */
        if (
            key is Keys.ShiftKey or
                   Keys.ControlKey or
                   Keys.Menu or
                   Keys.LWin or
                   Keys.RWin or
                   (>= Keys.LShiftKey and <= Keys.RMenu)
        )
        {
            // Returning true keeps the lone modifier press from reaching focused controls while
            // capture continues.
            return true;
        }

        bool winDown;
        // Where user32 is missing (Mono) the Win key state cannot be read and counts as up.
        try
        {
            // GetKeyState sets the high-order bit when the key is down. Either Win key counts.
            winDown =
                (GetKeyState((int)Keys.LWin) & 0x8000) != 0 ||
                (GetKeyState((int)Keys.RWin) & 0x8000) != 0;
        }
        catch { winDown = false; }

        // Only a bare Esc cancels. Esc with Win or another modifier falls through and is checked
        // as a candidate combination.
        if (
            key == Keys.Escape &&
            modifiers == Keys.None &&
            !winDown
        )
        {
            EndCapture(null);
            return true;
        }

        uint mods = 0;

        if (winDown)
        {
            mods |= GlobalHotkeys.MOD_WIN;
        }

        if ((modifiers & Keys.Control) != 0)
        {
            mods |= GlobalHotkeys.MOD_CONTROL;
        }

        if ((modifiers & Keys.Alt) != 0)
        {
            mods |= GlobalHotkeys.MOD_ALT;
        }

        if ((modifiers & Keys.Shift) != 0)
        {
            mods |= GlobalHotkeys.MOD_SHIFT;
        }

        string? why = ValidateCombo(
            _capturing,
            mods,
            key
        );

        // A rejected combination leaves capture active. The reason is shown in orange, and the
        // user can press another combination or Esc.
        if (why is not null)
        {
            _hotkeyStatus.ForeColor = DarkUi.Orange;
            _hotkeyStatus.Text = why;

            return true;
        }

        // A combination that passes validation is serialized and ends the capture as accepted.
        EndCapture(
            GlobalHotkeys.Serialize(mods, key)
        );

        return true;
    }

    /// <summary>
    /// Birleşimin genel kısayol olarak kullanılabilir olup olmadığını
    /// denetler.  null dönüş: kullanılabilir; aksi halde nedeni.
    /// </summary>
    private static string? ValidateCombo(
        GlobalHotkeys.Def def,
        uint mods,
        Keys key
    )
    {
        bool win = (mods & GlobalHotkeys.MOD_WIN) != 0;
        bool ctrl = (mods & GlobalHotkeys.MOD_CONTROL) != 0;
        bool alt = (mods & GlobalHotkeys.MOD_ALT) != 0;
        bool shift = (mods & GlobalHotkeys.MOD_SHIFT) != 0;

        // At least one of Win, Ctrl or Alt is required, so Shift plus a key, or a key alone, is
        // rejected.
        if (!win && !ctrl && !alt)
        {
            return
                "Birleşimde Win, Ctrl ya da Alt olmalı (tek tuş veya " +
                "yalnızca Shift yazmayı engeller). Esc: vazgeç.";
        }

        // Only Win lifts this rule, so Ctrl+Alt+Shift is rejected as well.
        if (!win && ctrl && alt)
        {
            return
                "Ctrl + Alt, Türkçe klavyede AltGr ile aynı sayılır " +
                "(ör. AltGr+Q = @); yazarken tetiklenebilir. Win " +
                "ekleyin ya da başka bir birleşim seçin.";
        }

        // F4 is grouped with letters and digits, so Alt+F4 is caught by the rule below.
        bool letterOrDigit =
            (key >= Keys.A && key <= Keys.Z) ||
            (key >= Keys.D0 && key <= Keys.D9) ||
            key == Keys.F4;

        bool unsafeKey =
            letterOrDigit ||
            key is Keys.Tab or Keys.Escape or Keys.Space;

        // For example, Ctrl+C is rejected, while Ctrl+Shift+C, Win+C and Ctrl+F5 pass on to the
        // conflict check.
        if (!win && !shift && unsafeKey)
        {
            return
                "Bu birleşim programların kendi kısayollarıyla " +
                "(ör. Ctrl+C, Alt+F4) çakışır. Win ya da Shift ekleyin.";
        }

        AppPrefs prefs = AppPrefs.Load();

        // The new combination is compared with the effective combination (override or default) of
        // every other hotkey that is switched on. The hotkey being edited and any hotkeys switched
        // off are skipped, so a match with a disabled hotkey is allowed.
        foreach (GlobalHotkeys.Def other in GlobalHotkeys.All)
        {
            if (other.Id == def.Id || !other.IsOn(prefs))
            {
                continue;
            }

            (uint otherMods, Keys otherKey) =
                GlobalHotkeys.Effective(other, prefs);

            if (otherMods == mods && otherKey == key)
            {
                return
                    "Bu birleşim zaten \"" +
                    other.Title +
                    "\" için kullanılıyor.";
            }
        }

        return null;
    }

    /// <summary>
    /// Failures come from the running hotkey instance. With no instance, the list is treated as
    /// empty and the normal hint is shown.
    /// </summary>
    private void ShowHotkeyStatus()
    {
        List<GlobalHotkeys.Def> failed =
            GlobalHotkeys.Instance?.Failed ??
            new List<GlobalHotkeys.Def>();

        if (failed.Count == 0)
        {
            _hotkeyStatus.ForeColor = UiKit.InkSoft;
            // Which hint is shown depends on whether Print Screen is assigned to this program in
            // prefs.
            _hotkeyStatus.Text =
                AppPrefs.Load().HotkeyPrintScreen
                    ? "Print Screen Welmetia'te. Tuş hâlâ Windows'un aracını açıyorsa oturumu kapatıp açın."
                    : "Kısayola basınca ilgili araç doğrudan açılır. Birleşimi değiştirmek için \"Değiştir\".";
        }
        else
        {
            AppPrefs prefs = AppPrefs.Load();

            _hotkeyStatus.ForeColor = DarkUi.Orange;

            _hotkeyStatus.Text =
                "Kullanılamıyor (başka bir program almış olabilir): " +
                string.Join(
                    ", ",
                    failed.Select(f =>
                        GlobalHotkeys.TextFor(f, prefs)
                    )
                );
        }

        // The tooltip carries the full text, because the label may cut it off with an ellipsis.
        _statusTip.SetToolTip(_hotkeyStatus, _hotkeyStatus.Text);
    }
}
