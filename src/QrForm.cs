/*
 * Builds a fixed-size dialog that shows a QR image of the given URL, the id and password as text,
 * and a Close button that ends the dialog with OK. The QR bitmap is created here and disposed when
 * the form closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Welmetia;

/// <summary>
/// Telefonun bağlantı kodunu okutacağı pencere: QR, kimlik ve parola.
/// </summary>
public sealed class QrForm : Form
{
    public QrForm(string phoneUrl, string id, string password)
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "Welmetia: telefonla bağlan";
        Icon = AppIcon.Get();
        ClientSize = new Size(320, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // Generate renders the code at 8 pixels per module, and Zoom scales the result to fit the
        // 280x280 box.
        var pic = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(20, 16, 280, 280),
            Image = QrHelper.Generate(phoneUrl, 8),
        };
        Controls.Add(pic);
        var info = new Label
        {
            Text = "Telefonun kamerasıyla bu kodu okutun; tarayıcı açılıp " +
                   "kimlik/parola otomatik dolacaktır.\n\nKimlik: " + id +
                   "\nParola: " + password,
            TextAlign = ContentAlignment.TopCenter,
            Bounds = new Rectangle(16, 304, 288, 76),
        };
        Controls.Add(info);
        // Since the button is the AcceptButton, pressing Enter also closes the dialog with OK.
        var btn = new Button { Text = "Kapat", Bounds = new Rectangle(110, 384, 100, 28), DialogResult = DialogResult.OK };
        Controls.Add(btn);
        AcceptButton = btn;
        // Pencere kapanırken bitmap'i bırak
        FormClosed += (_, _) => { pic.Image?.Dispose(); };
    }
}
