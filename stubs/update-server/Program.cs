// Stand-in for the update server (https://belnevo.example), which no machine here has: a plain
// HTTPS static file server for trying AppUpdater.CheckAsync and DownloadAndVerifyAsync on one
// machine. It serves the files of a folder with a self-signed certificate for belnevo.example and
// www.belnevo.example, written out as PEM so that a client can trust it. It signs nothing: the
// pinned publisher signature stays in force. See README.md.
//
// Settings: --root (folder to serve, default "."), --port (default 443), --address (default
// 127.0.0.1), --cert-out (PEM file, default "belnevo-update.pem").
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var root = Path.GetFullPath(cfg["root"] ?? ".");
var port = int.Parse(cfg["port"] ?? "443");
var address = IPAddress.Parse(cfg["address"] ?? "127.0.0.1");
var certOut = Path.GetFullPath(cfg["cert-out"] ?? "belnevo-update.pem");

using var key = RSA.Create(2048);
var req = new CertificateRequest("CN=belnevo.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("belnevo.example");
san.AddDnsName("www.belnevo.example");
req.CertificateExtensions.Add(san.Build());
req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(certOut, cert.ExportCertificatePem() + "\n");

builder.WebHost.ConfigureKestrel(k => k.Listen(address, port, l => l.UseHttps(cert)));
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true });
Console.WriteLine($"Güncelleme sunucusu (yerine geçen): https://{address}:{port}/ -> {root}; sertifika: {certOut}");
app.Run();
