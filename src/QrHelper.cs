using System;
using System.Drawing;
using QRCoder;

namespace Welmetia;

public static class QrHelper
{
    /// <summary>
    /// Telefonun tarayıp sayfayı açacağı TAM URL: sunucunun HTTP kökü +
    /// parçada (#) kimlik/parola. Parça sunucuya gönderilmez.
    /// Adres çözümlenemezse null döner.
    /// </summary>
    public static string? BuildPhoneUrl(string relayUrl, string id, string password)
    {
        if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out Uri? ws)) return null;
        // Every scheme other than wss maps to http.
        string scheme = ws.Scheme == "wss" ? "https" : "http";
        // Passing -1 leaves the port out of the URL. A non-default relay port is kept.
        var httpRoot = new UriBuilder(scheme, ws.Host, ws.IsDefaultPort ? -1 : ws.Port, "/");
        // Escaping stops an & or # in the id or password from splitting the fragment.
        string frag = "id=" + Uri.EscapeDataString(id) + "&pass=" + Uri.EscapeDataString(password);
        return httpRoot.Uri.AbsoluteUri + "#" + frag;
    }

    /// <summary>text içeriğinden QR üret; bitmap'i çağıran serbest bırakır.</summary>
    public static Bitmap Generate(string text, int pixelsPerModule = 6)
    {
        using var gen = new QRCodeGenerator();
        using QRCodeData data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        using var code = new QRCode(data);
        return code.GetGraphic(pixelsPerModule);
    }
}
