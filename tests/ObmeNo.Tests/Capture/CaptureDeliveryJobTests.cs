using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Capture;
using ObmeNo.Configuration;
using Xunit;

namespace ObmeNo.Tests.Capture;

/// <summary>
/// Capture delivery and the archive journal end to end, through the factories the start registers
/// (AddCapture): the consumer connects with a PFX client certificate to stubs/CaptureService
/// serving two recordings, delivers both through the radio transmission sink to stubs/Cloud and
/// acknowledges them; the archive reconciler uploads each bundle in parts, stores the receipt,
/// has Capture confirm it and retires the journal file; a later run delivers nothing twice.
/// </summary>
public sealed class CaptureDeliveryJobTests
{
    private static int FreePort() { using var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); return ((IPEndPoint)l.LocalEndpoint).Port; }

    private static string Root([System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../.."));

    private static Process Stub(string project, params string[] arguments)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", ["run", "--no-launch-profile", "--project", Path.Combine(Root(), project), "--", .. arguments])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        return process;
    }

    [Fact]
    public async Task Two_recordings_are_delivered_archived_and_acknowledged_once()
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        var recordings = Directory.CreateDirectory(Path.Combine(work, "recordings")).FullName;
        File.WriteAllBytes(Path.Combine(recordings, "one.wav"), RandomNumberGenerator.GetBytes(9_000_000));
        File.WriteAllBytes(Path.Combine(recordings, "two.wav"), RandomNumberGenerator.GetBytes(3_000));
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=dataagent", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(work, "client.pfx");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "secret"));
        var definitionFile = Path.Combine(work, "agent.json");
        File.WriteAllText(definitionFile, """{ "Token": "t", "Name": "a", "Version": 1, "Connectors": [], "Capture": { "DeliveryToken": "delivery-token" } }""");
        var store = Path.Combine(work, "cloud-store");

        var (capturePort, cloudPort) = (FreePort(), FreePort());
        using var capture = Stub("stubs/CaptureService/CaptureService.csproj", "--recordings", recordings, "--port", capturePort.ToString());
        using var cloud = Stub("stubs/Cloud/Cloud.csproj", "--definition", definitionFile, "--store", store, "--urls", $"http://127.0.0.1:{cloudPort}");
        try
        {
            for (var i = 0; i < 240 && !(await Listening(capturePort) && await Listening(cloudPort)); i++) await Task.Delay(500);
            var services = new ServiceCollection();
            services.AddCapture(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["CaptureIngestion:SpoolDirectory"] = "spool", ["CaptureIngestion:ConnectionsBaseUrl"] = $"http://127.0.0.1:{cloudPort}/",
                ["CaptureIngestion:AllowInsecureConnectionsLoopback"] = "true", ["CaptureIngestion:PollIntervalSeconds"] = "1",
            }).Build(), work);
            await using var provider = services.BuildServiceProvider();
            var options = provider.GetRequiredService<CaptureIngestionOptions>();
            var definition = new ManagedCaptureDefinition(Guid.NewGuid(), Guid.NewGuid(), 42, Guid.Parse("7b0a4a8e-3d1c-4f55-9f0e-2b6c1d5e8a10"), "stub",
                $"https://127.0.0.1:{capturePort}", "", true, 1, []);
            var endpoint = new CaptureEndpointOptions { Endpoint = definition.Endpoint, ClientCertPfxPath = pfx, ClientCertPfxPassword = "secret",
                AllowInsecureLoopback = true, SkipTlsValidation = true, ManagedConnectionId = definition.Id, TenantId = 42 };
            async Task Run(TimeSpan until, Func<bool> done)
            {
                using var stop = new CancellationTokenSource(until);
                var credential = new ManagedCaptureDeliveryCredential(definition.Id, "delivery-token");
                var wake = new ArchiveWakeSignal();
                options.ArchiveWakeup = wake.Pulse;
                var consumer = provider.GetRequiredService<IManagedCaptureConsumerFactory>().RunAsync(endpoint, options, credential,
                    new CaptureHealthEvidence(definition, TimeProvider.System), stop.Token);
                var archive = provider.GetRequiredService<IManagedCaptureArchiveFactory>().RunAsync(endpoint, options, credential, definition,
                    options.ConnectionsBaseUrl, wake, _ => { }, stop.Token);
                while (!stop.IsCancellationRequested && !done()) await Task.Delay(200);
                stop.Cancel();
                await Task.WhenAll(consumer, archive);
            }
            string[] Lines(string list) => File.Exists(Path.Combine(recordings, list)) ? File.ReadAllLines(Path.Combine(recordings, list)) : [];
            string[] Stored(string path) => Directory.GetFiles(store, $"*{path}*");
            await Run(TimeSpan.FromSeconds(60), () => Lines(".acked").Length == 2 && Lines(".archived").Length == 2);
            Assert.Equal(2, Lines(".acked").Length);
            Assert.Equal(2, Stored("POST_radio_capture_v1_transmissions").Length);
            // The 9 MB original goes up in two parts of at most 8 MiB, the small one in one.
            Assert.Equal(3, Stored("_roles_original_parts_").Length);
            Assert.Equal(2, Lines(".archived").Length);
            Assert.Empty(Directory.GetFiles(Path.Combine(options.SpoolDirectory, FileArchiveDeliveryJournal.DirectoryName), "*.json", SearchOption.AllDirectories));

            await Run(TimeSpan.FromSeconds(5), () => false);
            Assert.Equal(2, Stored("POST_radio_capture_v1_transmissions").Length);
            Assert.Equal(3, Stored("_roles_original_parts_").Length);
        }
        finally
        {
            capture.Kill(entireProcessTree: true);
            cloud.Kill(entireProcessTree: true);
        }
    }

    private static async Task<bool> Listening(int port)
    {
        try { using var client = new TcpClient(); await client.ConnectAsync(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }
}
