using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using ObmeNo.Tests.Core;
using Xunit;

namespace ObmeNo.Tests.Cad;

/// <summary>The HTTP API CAD connectors, as ConnectorManager schedules them, against an API and a cloud played here.</summary>
[Collection(nameof(AgentHost))]
public sealed class CadApiConnectorTests
{
    [Fact]
    public async Task AnArmsConnectorUploadsTheIncidentsOfItsLookbackWindowAsJsonLines()
    {
        var now = DateTimeOffset.UtcNow;
        var incidents = new Dictionary<string, DateTimeOffset> { ["101"] = now.AddHours(-2), ["102"] = now.AddHours(-3), ["103"] = now.AddHours(-30) };
        var uploads = new ConcurrentQueue<string>();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapPost("/u/agent/cad-broker/temp", () => Results.Json(new { url = server.Urls.First() + "/upload/k", objectKey = "k" }));
        server.MapPut("/upload/k", async (HttpRequest request) => uploads.Enqueue(await new StreamReader(request.Body).ReadToEndAsync()));
        server.MapGet("/arms/api/v1/incident", (HttpRequest request, DateTimeOffset eventDateTimeFrom, DateTimeOffset eventDateTimeTo) =>
            request.Headers["X-ApiKey"] != "key" ? Results.Unauthorized() : Results.Json(new
            {
                items = incidents.Where(i => i.Value >= eventDateTimeFrom && i.Value <= eventDateTimeTo)
                    .Select(i => new { id = i.Key, eventDateTime = i.Value.ToString("o") })
            }));
        server.MapGet("/arms/api/v1/incident/{id}", (string id) => Results.Json(new
        {
            id, eventNumber = "E" + id, eventDateTime = incidents[id].ToString("o"),
            disposition = new { code = "CL", description = "Closed" }, location = new { streetNumber = "1", streetName = "Main St" }
        }));
        server.MapGet("/arms/api/v1/incident/{id}/{child}", () => Results.Json(new { items = Array.Empty<object>(), metadata = new { } }));
        await server.StartAsync();

        using var host = new CloudAgentHost(server.Urls.First());
        host.CreateClient();
        using (var db = host.Services.GetRequiredService<AppDBContext>())
        {
            db.ConnectorVariables.AddRange(
                new ConnectorVariable { ConnectorId = 2, AttributeKey = "base_uri", TypeName = "String", Caption = "", Value = server.Urls.First() + "/arms" },
                new ConnectorVariable { ConnectorId = 2, AttributeKey = "api_token", TypeName = "String", Caption = "", Value = "key", IsSensitive = true });
            await db.SaveChangesAsync();
        }
        await host.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "cad", Version = 1, ProductVersion = "1",
            Connectors = [new() { Id = 2, Token = "t", Name = "arms", LogLevel = "Information", Type = "ARMS_API", CronExpression = "0 0 0 1 1 ? 2099", IsActive = true, Variables = [] }]
        });
        for (var waited = 0; uploads.IsEmpty && waited < 20_000; waited += 100)
            await Task.Delay(100);

        var lines = Assert.Single(uploads).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["101", "102"], lines.Select(l => Newtonsoft.Json.Linq.JObject.Parse(l)["SysId"]!.ToString()).Order());
        Assert.All(lines, l => Assert.Contains("\"Disposition\":\"Closed\"", l));
    }

    [Fact]
    public async Task ASpillmanConnectorUploadsEveryCallOfAResponseThatRepeatsOne()
    {
        var closed = DateTime.Now.AddHours(-1).ToString("HH:mm:ss MM/dd/yyyy");
        string Call(string number) =>
            $"<CADMasterCallTable><RecordNumber>{number}</RecordNumber><CADCallHistoryTable><WhenCallWasClosed>{closed}</WhenCallWasClosed></CADCallHistoryTable></CADMasterCallTable>";
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapPost("/spillman", async (HttpRequest request) => Results.Text("<PublicSafetyEnvelope><PublicSafety><Response>"
            + ((await new StreamReader(request.Body).ReadToEndAsync()).Contains("CADCallCommentsTable") ? "" : Call("1") + Call("1") + Call("2"))
            + "</Response></PublicSafety></PublicSafetyEnvelope>", "text/xml"));
        await server.StartAsync();

        using var host = new CadAgentHost();
        var start = DateTime.UtcNow;
        await host.Start(CadAgentHost.Connector(1, "MOTOROLA_SPILLMAN",
            new() { ["spillman.host"] = server.Urls.First() + "/spillman", ["spillman.user"] = "u", ["spillman.password"] = "p" }));
        await host.WaitForRun(1, start);

        var lines = Assert.Single(host.Cloud.Uploads).Body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["1", "2"], lines.Select(l => Newtonsoft.Json.Linq.JObject.Parse(l)["SysId"]!.ToString()).Order());
    }

    /// <summary>The agent with its own state folder and the cloud's hosts at <paramref name="cloud"/>.</summary>
    private sealed class CloudAgentHost(string cloud) : WebApplicationFactory<Program>
    {
        protected override IHost CreateHost(IHostBuilder builder)
        {
            builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["state-dir"] = Directory.CreateTempSubdirectory("obmeno-cad-").FullName, ["coach-host"] = cloud, ["assist-host"] = cloud,
            }));
            return base.CreateHost(builder);
        }
    }

    [Fact]
    public async Task ACentralSquareProConnectorInMostRecentAuditModeFindsTheCallPositionByTheCallTakersUsername()
    {
        var uploads = new ConcurrentQueue<string>();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapPost("/u/agent/cad-broker/temp", () => Results.Json(new { url = server.Urls.First() + "/upload/k", objectKey = "k" }));
        server.MapPut("/upload/k", async (HttpRequest request) => uploads.Enqueue(await new StreamReader(request.Body).ReadToEndAsync()));
        server.MapGet("/cad/solleviaincidents.json", () => Results.Text(
            """{"data":[{"CFS_number":"C-1","Username":"jdoe","Call_Taker_Name":"Jane Doe","CFS_Date_Time":"01/02/26 03:00:00"}]}""", "application/json"));
        server.MapGet("/cad/solleviaincidentaudit.json", (HttpRequest request) => Results.Text(request.Query["Username"].Contains("jdoe")
            ? """{"data":[{"Computer_Name":"WS-7","Username":"jdoe","Date":"01/02/26 03:00:05"}]}""" : """{"data":[]}""", "application/json"));
        server.MapGet("/cad/{other}", () => Results.Text("""{"data":[]}""", "application/json"));
        await server.StartAsync();

        using var host = new CloudAgentHost(server.Urls.First());
        host.CreateClient();
        await host.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "cad", Version = 1, ProductVersion = "1",
            Connectors = [new() { Id = 3, Token = "t", Name = "cspro", LogLevel = "Information", Type = "CENTRAL_SQUARE_PRO", CronExpression = "0 0 0 1 1 ? 2099", IsActive = true,
                Variables = new[] { ("host", server.Urls.First() + "/cad"), ("username", "u"), ("password", "p"), ("usemostrecentaudit", "true") }
                    .Select(v => new ConnectorVariable { ConnectorId = 3, AttributeKey = v.Item1, TypeName = "String", Caption = "", Value = v.Item2 }).ToList() }]
        });
        for (var waited = 0; uploads.IsEmpty && waited < 20_000; waited += 100)
            await Task.Delay(100);

        Assert.Equal("WS-7", Newtonsoft.Json.Linq.JObject.Parse(Assert.Single(uploads).Trim())["CallPosition"]!.ToString());
    }
}
