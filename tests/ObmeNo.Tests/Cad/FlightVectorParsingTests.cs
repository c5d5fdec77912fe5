using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ObmeNo.Configuration;
using ObmeNo.Connectors.CAD.FlightVector;
using Xunit;

namespace ObmeNo.Tests.Cad;

public class FlightVectorParsingTests
{
    [Fact]
    public void AClosedUpdateBecomesAnIncidentClosedAtItsCloseTime()
    {
        var result = FlightVectorRequestParser.Parse("""
            { "number": "FV-7", "callType": "Scene", "closeTime": "2026-12-13T10:30:00Z", "time": "2026-12-13T10:00:00Z",
              "scenePosition": { "lat": 40.5, "lng": -74.25 }, "reasonForClose": "Done" }
            """);

        Assert.True(result is { Success: true, IsClosed: true });
        Assert.Equal("FV-7", result.Incident!.SysId);
        Assert.Equal("Scene", result.Incident.IncidentType);
        Assert.Equal(new DateTime(2026, 12, 13, 10, 30, 0), result.Incident.ClosedAt!.Value.ToUniversalTime());
        Assert.Equal("Done", result.Incident.Disposition);
    }

    [Fact]
    public void AFlightPlanEntryThatIsNoObjectIsSkipped()
    {
        var result = FlightVectorRequestParser.Parse("""
            { "number": "FV-8", "completed": true, "assetCallSign": "LF1", "flightPlan": [null, { "departTime": "2026-12-13T10:05:00Z" }] }
            """);

        Assert.True(result is { Success: true, IsClosed: true });
        Assert.Equal(new DateTime(2026, 12, 13, 10, 5, 0), result.Incident!.Responders.Single().DispatchedAt!.Value.ToUniversalTime());
    }

    [Theory]
    [InlineData("""{ "number": "FV-7", "time": "2026-12-13T10:00:00Z" }""", true, null)]
    [InlineData("""{ "completed": true }""", false, "Closed FlightVector payload is missing required number.")]
    [InlineData("""[1]""", false, "FlightVector payload must be a JSON object.")]
    [InlineData("""{ "number": """, false, "Malformed JSON")]
    public void OpenUpdatesAreSkippedAndBadPayloadsFail(string json, bool success, string? error)
    {
        var result = FlightVectorRequestParser.Parse(json);

        Assert.Equal(success, result.Success);
        Assert.False(result.IsClosed);
        Assert.Null(result.Incident);
        if (error is null) Assert.Null(result.Error);
        else Assert.StartsWith(error, result.Error);
    }
}

public class FlightVectorSpoolingTests
{
    private sealed class Uploader(Func<string, FlightVectorUploadResult> answer) : IFlightVectorCadUploader
    {
        public Task<FlightVectorUploadResult> UploadAsync(ObmeNo.Models.CAD.CADIncidentRecord incident, ObmeNo.Models.AppConnect.ConnectorDto connector, CancellationToken cancellationToken = default)
            => Task.FromResult(answer(incident.SysId!));
    }

    [Fact]
    public async Task APassUploadsClosedIncidentsQuarantinesUnparseableOnesAndKeepsFailedUploadsPending()
    {
        var root = Directory.CreateTempSubdirectory("fv-spool-").FullName;
        var store = new FlightVectorSpoolStore(root);
        await store.EnqueueAsync("A", """{ "number": "A", "completed": true }""");
        await store.EnqueueAsync("B", """{ "completed": true }""");
        await store.EnqueueAsync("C", """{ "number": "C", "completed": true }""");
        await store.EnqueueAsync("D", """{ "number": "D", "completed": true }""");
        var connector = new ObmeNo.Models.AppConnect.ConnectorDto { Id = 1, Token = "t", Name = "fv", LogLevel = "Information", Type = "FLIGHT_VECTOR", CronExpression = "", Variables = [] };
        var uploader = new Uploader(id => id switch
        {
            "A" => FlightVectorUploadResult.Uploaded(),
            "C" => FlightVectorUploadResult.SkippedAlreadyUploaded(),
            _ => FlightVectorUploadResult.Failed("platform down"),
        });

        var result = await new FlightVectorSpoolProcessor(store, uploader, () => connector, new Serilog.LoggerConfiguration().CreateLogger()).ProcessPendingAsync();

        Assert.Equal(new FlightVectorSpoolProcessResult(1, 1, 1, 1, 0), result);
        Assert.Single(store.GetPendingFiles());
        Assert.Single(store.GetFailedFiles());
        Directory.Delete(root, true);
    }
}

public class FlightVectorWebhookTests
{
    [Fact]
    public async Task TheWebhookAnswersWrongCredentials401ABadPayload400AndAClosedIncident202()
    {
        using var key = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        using var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Joined as FlightVector.Start joins it, with the test's certificate where manual mode reads LocalMachine\My.
        var options = FlightVectorConnectorOptions.FromConfiguration(CadAgentHost.Connector(1, "FLIGHT_VECTOR", new()
        {
            ["listener_port"] = port.ToString(), ["webhook_username"] = "fv", ["webhook_password"] = "pw",
            ["tls_certificate_thumbprint"] = certificate.Thumbprint, ["spool_directory"] = Directory.CreateTempSubdirectory("fv-hook-").FullName
        }), new DataAgentConfiguration());
        var spool = new FlightVectorSpoolStore(options.SpoolDirectory);
        spool.EnsureDirectories();
        await using var listener = new FlightVectorWebhookListener(options, spool, new FlightVectorServerCertificateProvider(certificate), Serilog.Core.Logger.None);
        await listener.StartAsync();
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        async Task<HttpStatusCode> Post(string credentials, string body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"https://127.0.0.1:{port}/flightvector") { Content = new StringContent(body) };
            request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return (await client.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.Unauthorized, await Post("fv:wrong", """{ "number": "FV-7", "completed": true }"""));
        Assert.Equal(HttpStatusCode.BadRequest, await Post("fv:pw", "[1]"));
        Assert.Equal(HttpStatusCode.Accepted, await Post("fv:pw", """{ "number": "FV-7", "completed": true }"""));
        Assert.Single(spool.GetPendingFiles());
        Assert.Single(spool.GetRejectedFiles());
    }
}
