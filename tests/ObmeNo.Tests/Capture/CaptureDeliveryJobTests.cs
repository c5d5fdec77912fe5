using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using ObmeNo.Capture;
using ObmeNo.Configuration;
using Xunit;

namespace ObmeNo.Tests.Capture;

/// <summary>
/// Capture delivery end to end: the consumer connects with a PFX client certificate to
/// stubs/CaptureService serving two recordings, delivers both through the radio transmission sink
/// to a Connections listener on 127.0.0.1, acknowledges them, and a later run delivers nothing twice.
/// </summary>
public sealed class CaptureDeliveryJobTests
{
    private sealed class Clients : IHttpClientFactory { public HttpClient CreateClient(string name) => new(); }

    private static int FreePort() { using var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); return ((IPEndPoint)l.LocalEndpoint).Port; }

    private static string Root([System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../.."));

    [Fact]
    public async Task Two_recordings_are_delivered_and_acknowledged_once()
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        var recordings = Directory.CreateDirectory(Path.Combine(work, "recordings")).FullName;
        File.WriteAllBytes(Path.Combine(recordings, "one.wav"), RandomNumberGenerator.GetBytes(100_000));
        File.WriteAllBytes(Path.Combine(recordings, "two.wav"), RandomNumberGenerator.GetBytes(3_000));
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=dataagent", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(work, "client.pfx");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "secret"));

        var capturePort = FreePort();
        using var capture = Process.Start(new ProcessStartInfo("dotnet",
            ["run", "--no-launch-profile", "--project", Path.Combine(Root(), "stubs/CaptureService/CaptureService.csproj"), "--", "--recordings", recordings, "--port", capturePort.ToString()])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        capture.OutputDataReceived += (_, _) => { };
        capture.BeginOutputReadLine();
        var uploads = new List<string>();
        var cloud = WebApplication.CreateBuilder();
        var cloudPort = FreePort();
        cloud.WebHost.UseUrls($"http://127.0.0.1:{cloudPort}");
        await using var connections = cloud.Build();
        connections.MapPost("/radio/capture/v1/transmissions", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (uploads) uploads.Add(request.Headers["X-GW-AUTHORIZATION"] + " " + form.Files["audio"]!.FileName);
            return Results.StatusCode(202);
        });
        await connections.StartAsync();
        try
        {
            for (var i = 0; i < 240 && !await Listening(capturePort); i++) await Task.Delay(500);
            var connection = Guid.NewGuid();
            var options = new CaptureIngestionOptions { SpoolDirectory = Path.Combine(work, "spool"), ConnectionsBaseUrl = $"http://127.0.0.1:{cloudPort}/",
                AllowInsecureConnectionsLoopback = true, PollIntervalSeconds = 1 };
            var endpoint = new CaptureEndpointOptions { Endpoint = $"https://127.0.0.1:{capturePort}", ClientCertPfxPath = pfx, ClientCertPfxPassword = "secret",
                AllowInsecureLoopback = true, SkipTlsValidation = true, ManagedConnectionId = connection, TenantId = 42 };
            async Task Run(TimeSpan until, Func<bool> done)
            {
                using var stop = new CancellationTokenSource(until);
                var credential = new ManagedCaptureDeliveryCredential(connection, "delivery-token");
                var sink = new RadioTransmissionCloudSink(new Clients(), options, credential, new NoOpLoggingCaptureSink(), Serilog.Core.Logger.None);
                var run = new CaptureEndpointConsumer(endpoint, options, sink, Serilog.Core.Logger.None, credential).RunAsync(stop.Token);
                while (!stop.IsCancellationRequested && !done()) await Task.Delay(200);
                stop.Cancel();
                await run;
            }
            var acked = Path.Combine(recordings, ".acked");
            await Run(TimeSpan.FromSeconds(60), () => File.Exists(acked) && File.ReadAllLines(acked).Length == 2);
            Assert.Equal(["Bearer delivery-token one.wav", "Bearer delivery-token two.wav"], uploads.Order());
            Assert.Equal(2, File.ReadAllLines(acked).Length);

            await Run(TimeSpan.FromSeconds(5), () => false);
            Assert.Equal(2, uploads.Count);
        }
        finally
        {
            capture.Kill(entireProcessTree: true);
        }
    }

    private static async Task<bool> Listening(int port)
    {
        try { using var client = new TcpClient(); await client.ConnectAsync(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }
}
