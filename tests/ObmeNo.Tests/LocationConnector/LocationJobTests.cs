using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Xunit;

namespace ObmeNo.Tests.LocationConnector;

/// <summary>
/// The LOCATION connector as the start registers it and ConnectorManager creates it, with the
/// realtime host answered on 127.0.0.1.
/// </summary>
[Collection("AgentHost")]
public class LocationJobTests
{
    private sealed class Agent(string cloud) : WebApplicationFactory<Program>
    {
        protected override IHost CreateHost(IHostBuilder builder)
        {
            builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["state-dir"] = Directory.CreateTempSubdirectory("obmeno-location-").FullName,
                ["coach-host"] = cloud,
                ["assist-host"] = cloud
            }));
            return base.CreateHost(builder);
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Answers every call with 200 and hands on the location records posted.</summary>
    private static async Task Serve(HttpListener cloud, ChannelWriter<JsonElement> records)
    {
        while (cloud.IsListening)
        {
            var context = await cloud.GetContextAsync();
            if (context.Request.Url!.AbsolutePath == "/u/agent/location/record")
                await records.WriteAsync(await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.InputStream));
            context.Response.StatusCode = 200;
            context.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
        }
    }

    private static string Record(string ani) => $"\u000201({ani[..3]}){ani[3..6]}-{ani[6..]} +38.25440 -104.60910 1200 N MAIN ST      PUEBLO        CO\u0003";

    [Fact]
    public async Task TcpRecordsArePushedToTheCloudAndShownByTheLocationTool()
    {
        var cloudPort = FreePort();
        using var cloud = new HttpListener();
        cloud.Prefixes.Add($"http://127.0.0.1:{cloudPort}/");
        cloud.Start();
        var records = Channel.CreateUnbounded<JsonElement>();
        _ = Serve(cloud, records.Writer);

        using var agent = new Agent($"http://127.0.0.1:{cloudPort}");
        var client = agent.CreateClient();
        var feedPort = FreePort();
        var variables = new Dictionary<string, string>
        {
            ["transport_type"] = "tcp-server", ["tcp_listen_address"] = "127.0.0.1", ["tcp_listen_port"] = feedPort.ToString(),
            ["parser_type"] = "fixed-width", ["enable_discovery_mode"] = "true",
            ["fixed_width_mappings"] = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":15},{\"fieldType\":\"Coordinates\",\"startPosition\":17,\"endPosition\":36},{\"fieldType\":\"City\",\"startPosition\":58,\"endPosition\":71}]"
        };
        await agent.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "loc", Version = 1, ProductVersion = "1",
            Connectors =
            [
                new ConnectorDto
                {
                    Id = 41, Token = "location-token", Name = "ali", LogLevel = "Information", Type = "LOCATION",
                    CronExpression = "0 0 * * * ?", IsActive = true,
                    Variables = variables.Select(v => new ConnectorVariable { ConnectorId = 41, AttributeKey = v.Key, TypeName = "String", Caption = v.Key, Value = v.Value }).ToList()
                }
            ]
        });

        // The short record falls below min_record_length (50) and is dropped before parsing.
        using (var feed = new TcpClient())
        {
            await feed.ConnectAsync(IPAddress.Loopback, feedPort);
            await feed.GetStream().WriteAsync(Encoding.ASCII.GetBytes("\u000201(719)555-0100 short\u0003" + Record("7195550142") + Record("7195550177")));
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;
            var first = await records.Reader.ReadAsync(timeout);
            var second = await records.Reader.ReadAsync(timeout);
            Assert.Equal(["7195550142", "7195550177"], new[] { first, second }.Select(r => r.GetProperty("ani").GetString()).Order());
            Assert.Equal((38.2544, -104.6091, "PUEBLO", "ALI"), (first.GetProperty("latitude").GetDouble(),
                first.GetProperty("longitude").GetDouble(), first.GetProperty("city").GetString(), first.GetProperty("source").GetString()));
        }

        var tool = await client.GetFromJsonAsync<JsonElement>("/api/locationtool/ali/records");
        Assert.True(tool.GetProperty("running").GetBoolean() && tool.GetProperty("captureEnabled").GetBoolean());
        Assert.Equal(2, tool.GetProperty("records").GetArrayLength());
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/locationtool/ali/capture", new { enabled = true })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/locationtool/ali/heartbeat", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/locationtool/other/heartbeat", null)).StatusCode);
    }
}
