// Stand-in for the Welmetia update server (https://updates.example, Updater.DefaultManifestUrl):
// serves /indir/latest.json and the stand-in installer it announces, on 127.0.0.1 only.
// Args: --version 9.9.9  --bad-hash  --port 443  --cert cert.pem --key key.pem --installer WelmetiaKur.exe
// POST /stub/set?version=1.0.0&badHash=true changes the announcement without a restart (tests).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

string Arg(string name, string def) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : def;
var version = Arg("--version", "9.9.9");
var badHash = args.Contains("--bad-hash");
var port = int.Parse(Arg("--port", "443"));
var installer = File.ReadAllBytes(Arg("--installer", "WelmetiaKur.exe"));
var sha256 = Convert.ToHexStringLower(SHA256.HashData(installer));
var cert = X509Certificate2.CreateFromPemFile(Arg("--cert", "cert.pem"), Arg("--key", "key.pem"));
const string Host = "updates.example";
var baseUrl = port == 443 ? $"https://{Host}" : $"https://{Host}:{port}";
string FileName() => $"WelmetiaKur-{version}.exe";

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();

app.MapGet("/indir/latest.json", () => Results.Json(new
{
    version,
    url = $"{baseUrl}/indir/{FileName()}",
    sha256 = badHash ? new string('0', 64) : sha256,
    notes = $"Welmetia {version} (deneme sunucusu): hata düzeltmeleri ve iyileştirmeler.",
    published = DateTime.UtcNow.ToString("yyyy-MM-dd"),
}));
app.MapGet("/indir/{file}", (string file) =>
    file == FileName() ? Results.File(installer, "application/octet-stream", file) : Results.NotFound());
app.MapPost("/stub/set", (HttpRequest r) =>
{
    version = r.Query["version"].FirstOrDefault() ?? version;
    badHash = bool.TryParse(r.Query["badHash"], out var b) ? b : badHash;
    return Results.Ok(new { version, badHash });
});
app.Run();
