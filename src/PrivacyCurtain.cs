namespace Welmetia;

/// <summary>
/// Gizlilik perdesi: yerel ekranları siyah bir perdeyle kapatır; perde ekran yakalamasından
/// hariç tutulduğu için uzaktaki kişi masaüstünü görmeye devam eder. Perde fareyi geçirir.
/// </summary>
internal static class PrivacyCurtain
{
    private static readonly List<Form> Curtains = new();

    public static bool IsUp => Curtains.Count > 0;
    public static event Action? Changed;

    /// <summary>
    /// False when the curtains cannot be excluded from capture (needs Windows 10 2004 or newer); the
    /// message is then empty and the caller explains.
    /// </summary>
    public static bool Show(Form owner, out string message)
    {
        message = "";
        if (IsUp) return true;
        foreach (var screen in Screen.AllScreens)
        {
            var f = new CurtainForm { Bounds = screen.Bounds };
            // The handle must exist before the curtain is shown, or one frame of it would reach the
            // viewer.
            _ = f.Handle;
            Curtains.Add(f);
            if (!ScreenRecorderForm.TrySetAffinity(f, ScreenRecorderForm.WDA_EXCLUDEFROMCAPTURE))
            {
                foreach (var c in Curtains) c.Dispose();
                Curtains.Clear();
                return false;
            }
        }
        foreach (var c in Curtains) c.Show();
        owner.BringToFront();
        Changed?.Invoke();
        return true;
    }

    public static void Hide()
    {
        if (!IsUp) return;
        foreach (var c in Curtains) c.Dispose();
        Curtains.Clear();
        Changed?.Invoke();
    }

    private sealed class CurtainForm : Form
    {
        public CurtainForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            Opacity = 0.99;   // layered, so WS_EX_TRANSPARENT lets the remote's clicks through
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 14f), Text = "Welmetia: ekran uzaktan destek sırasında karartıldı",
            });
        }

        /// <summary>Click-through, never activated, no taskbar button.</summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x20 | 0x80 | 0x08000000;   // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                return cp;
            }
        }

        protected override bool ShowWithoutActivation => true;
    }
}
