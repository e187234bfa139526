/*
 * Drives QrToolsForm through its private fields and buttons. One test saves a link as a PNG, reads
 * it back, opens it only after a prompt, and checks Wi-Fi escaping; the other checks that
 * over-long content is refused.
 */
namespace Welmetia.Tests;

[Collection("WinForms")]
public class QrToolsTests
{
    [UiFact]
    public void SavedQrReadsBackAndLinkAsksBeforeOpening()
    {
        var png = Path.Combine(Modal.Dir(), "qr-kod.png");
        var form = new QrToolsForm();
        form.Show();
        // Both file dialogs, save then open, get the same path, and the prompt before opening the
        // link is answered No.
        using var modal = new Modal().File(png).File(png).Press("No");
        var link = "https://ornek.example/yol?ş=1";
        ((TextBox)Modal.Field(form, "_content")).Text = link;
        ((PillButton)Modal.Field(form, "_saveQr")).PerformClick();
        Modal.Button(form, "Resim aç…").PerformClick();
        Assert.Equal(link, ((TextBox)Modal.Field(form, "_result")).Text);
        ((PillButton)Modal.Field(form, "_openResult")).PerformClick();
        modal.Until(() => true);
        Assert.Contains(link, modal.Messages.Single());

        ((DarkCombo)Modal.Field(form, "_kind")).SelectedIndex = 1;
        ((TextBox)Modal.Field(form, "_ssid")).Text = "Ev;Ağı";
        ((TextBox)Modal.Field(form, "_wifiPass")).Text = "a:b";
        // Semicolons and colons in the SSID and password come back backslash-escaped in the
        // encoded Wi-Fi text.
        Assert.Equal(@"WIFI:T:WPA;S:Ev\;Ağı;P:a\:b;;", QrToolsForm.DecodeQr((Bitmap)((PictureBox)Modal.Field(form, "_qr")).Image));
        form.Close();
    }

    [UiFact]
    public void ContentOver2000BytesIsRefused()
    {
        var form = new QrToolsForm();
        ((TextBox)Modal.Field(form, "_content")).Text = new string('ş', 1001);
        Assert.Null(((PictureBox)Modal.Field(form, "_qr")).Image);
        Assert.False(((PillButton)Modal.Field(form, "_saveQr")).Enabled);
        Assert.Equal("İçerik çok uzun (en fazla ~2000 karakter).", ((Label)Modal.Field(form, "_genInfo")).Text);
        form.Dispose();
    }
}
