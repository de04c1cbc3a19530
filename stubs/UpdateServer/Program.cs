// Stand-in for the update server at https://update.example, which can't be had here.
// Started with the installer file to publish, it serves that file (padded with zero bytes to
// 1 MiB, the web setup's smallest package), the manifest made from the bytes it serves, and the
// manifest's RSA-SHA256 signature made with the stand-in key in signing-key.xml, over HTTPS on
// 127.0.0.1:443 with the certificate update.example.pem (and its key, update.example.key) that
// stubs/start makes. Run from this folder: UpdateServer INSTALLER.exe
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

const int MinPackageBytes = 1024 * 1024;
const string KeyId = "rsa-sha256:a16bbe01bdac34aaec3b8d8d9dfc2a04e7111900a7f09e63cffaad28203373f7";

var info = FileVersionInfo.GetVersionInfo(args[0]);
string version = info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart;
byte[] installer = File.ReadAllBytes(args[0]);
byte[] package = new byte[Math.Max(installer.Length, MinPackageBytes)];
installer.CopyTo(package, 0);

string packagePath = "/win/web/Torrirex-" + version + ".exe";
byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
{
    schemaVersion = 1,
    keyId = KeyId,
    channel = "stable",
    version,
    packageUrl = "https://update.example" + packagePath,
    packageSha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(),
    packageSize = package.Length
});

string signature;
using (RSA rsa = RSA.Create())
{
    rsa.FromXmlString(File.ReadAllText("signing-key.xml"));
    signature = Convert.ToBase64String(rsa.SignData(manifest, HashAlgorithmName.SHA256,
        RSASignaturePadding.Pkcs1));
}

var certificate = X509Certificate2.CreateFromPemFile("update.example.pem", "update.example.key");
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.MapGet("/win/web/latest.json", () => Results.Bytes(manifest, "application/json"));
app.MapGet("/win/web/latest.json.sig", () => Results.Text(signature));
app.MapGet(packagePath, () => Results.Bytes(package, "application/octet-stream"));
app.Run();
