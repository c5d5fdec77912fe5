// Stand-in for the local Capture service the agent's capture delivery talks to (gRPC service
// CaptureDelivery over HTTP/2, TLS with an optional client certificate). It serves every file in a
// folder given at its start as one pending radio recording, streams it on FetchRecording with a
// CRC-32C trailer, remembers acknowledgements and confirmed archive receipts in that folder
// (.acked, .archived) so a later run offers nothing twice, and answers the archive RPCs for the
// same files. It decides nothing else.
//
//   CaptureService --recordings <dir> [--port 50443] [--insecure] [--instance <guid>] [--pairing-pipe]
//
// With --pairing-pipe it also answers the agent's local pairing pipe (sollevia-capture-pairing; a
// 4-byte little-endian length, then UTF-8 JSON): "capabilities" with its instance id; it pairs
// nothing, so "pair" and "complete" answer pairing_unsupported.
//
// Listens on 127.0.0.1 only. Without --insecure it uses TLS with a self-signed certificate made at
// start and accepts (and logs) any client certificate.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using CaptureService;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var folder = Arg("--recordings") ?? throw new ArgumentException("--recordings <dir> is required");
var port = int.Parse(Arg("--port") ?? "50443");
var insecure = args.Contains("--insecure");
var instance = Guid.Parse(Arg("--instance") ?? "7b0a4a8e-3d1c-4f55-9f0e-2b6c1d5e8a10");
Directory.CreateDirectory(folder);

var builder = WebApplication.CreateBuilder();
builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.UseUtcTimestamp = true; o.TimestampFormat = "HH:mm:ss "; });
builder.Services.AddGrpc();
builder.Services.AddSingleton(new RecordingFolder(folder, instance));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
{
    listen.Protocols = HttpProtocols.Http2;
    if (insecure) return;
    listen.UseHttps(new HttpsConnectionAdapterOptions
    {
        ServerCertificate = SelfSigned(),
        ClientCertificateMode = ClientCertificateMode.AllowCertificate,
        ClientCertificateValidation = (certificate, _, _) =>
        {
            Console.WriteLine($"client certificate {certificate.Thumbprint} {certificate.Subject}");
            return true;
        },
    });
}));
var app = builder.Build();
app.MapGrpcService<CaptureDeliveryService>();
if (args.Contains("--pairing-pipe")) _ = LocalPairingPipe.ServeAsync(instance, app.Lifetime.ApplicationStopping);
app.Run();

static X509Certificate2 SelfSigned()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    request.CertificateExtensions.Add(san.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
