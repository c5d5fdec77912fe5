using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using Xunit;

namespace ObmeNo.Tests.LocationConnector;

/// <summary>
/// A SIPY_AUDIO connector replaying vesta-sip.pcap (sipp on lo, one answered call whose Call-ID is the
/// VESTA leg id 719555014200001@127.0.0.1) beside a LOCATION connector replaying vesta-cdr.pcap (tcpdump
/// on lo: a VESTA server 127.0.0.2:9000 sending Created, ALI, Answered and Released for that leg to the
/// console 127.0.0.1), both as ConnectorManager creates them; and a SIPY_AUDIO connector replaying
/// ../Sipy/sipy-calls.pcap with its i3 listener beside a LOCATION connector on its HELD feed; and an
/// in-process SIPY_AUDIO connector taking a SIPREC call and its PRR from the host's ingress router beside a
/// LOCATION connector on its PRR feed. Needs libpcap.
/// </summary>
[Collection("AgentHost")]
public class VestaCdrJobTests
{
    private sealed class Agent(string cloud, Dictionary<string, string?> settings, string sipyPcap = "vesta-sip.pcap") : WebApplicationFactory<Program>
    {
        protected override IHost CreateHost(IHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(settings));
            builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["state-dir"] = Directory.CreateTempSubdirectory("obmeno-vesta-").FullName,
                ["coach-host"] = cloud, ["assist-host"] = cloud, ["prop"] = "sipy/pcapFile=" + Pcap(sipyPcap)
            }));
            return base.CreateHost(builder);
        }
    }

    private static string Pcap(string name, [CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, name);

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>The cloud on a free loopback port at <paramref name="url"/>, served by <see cref="Serve"/>.</summary>
    private static HttpListener StartCloud(ConcurrentQueue<(string Path, JsonElement Body)> requests, out string url)
    {
        url = $"http://127.0.0.1:{FreePort()}";
        var cloud = new HttpListener();
        cloud.Prefixes.Add(url + "/");
        cloud.Start();
        _ = Serve(cloud, requests);
        return cloud;
    }

    /// <summary>Records every request; hands out one position and a platform call id.</summary>
    private static async Task Serve(HttpListener cloud, ConcurrentQueue<(string Path, JsonElement Body)> requests)
    {
        while (cloud.IsListening)
        {
            var context = await cloud.GetContextAsync();
            var path = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            if (body.StartsWith('{')) requests.Enqueue((path, JsonDocument.Parse(body).RootElement));
            context.Response.Close(Encoding.UTF8.GetBytes(path switch
            {
                "POST /u/agent/positions" => "[{\"Id\":1,\"Name\":\"Pos1\",\"Identifier\":\"sipp\"}]",
                "POST /u/agent/call" => "{\"Id\":\"platform-call-1\",\"PositionId\":1}",
                _ => "{}"
            }), false);
        }
    }

    private static ConnectorDto Connector(int id, string name, string type, Dictionary<string, string> variables) => new()
    {
        Id = id, Token = name + "-token", Name = name, LogLevel = "Information", Type = type, CronExpression = "0 0 * * * ?", IsActive = true,
        Variables = variables.Select(v => new ConnectorVariable { ConnectorId = id, AttributeKey = v.Key, TypeName = "String", Caption = v.Key, Value = v.Value }).ToList()
    };

    [Fact]
    public async Task VestaCaptureSendsTheSipyCallsRegisterCdrAndAliOnTheSipyRoute()
    {
        var requests = new ConcurrentQueue<(string Path, JsonElement Body)>();
        using var cloud = StartCloud(requests, out var url);
        using var agent = new Agent(url, new() { ["Location:Capture:PcapFile"] = Pcap("vesta-cdr.pcap") });
        await agent.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "vesta", Version = 1, ProductVersion = "1",
            Connectors =
            [
                Connector(11, "sipy", "SIPY_AUDIO", []),
                Connector(41, "vesta", "LOCATION", new()
                {
                    ["transport_type"] = "capture", ["enable_cdr_parsing"] = "true", ["capture_filter_ip"] = "127.0.0.2",
                    ["capture_filter_port"] = "9000", ["network_interface"] = "lo", ["sipy_connectors"] = "sipy"
                })
            ]
        });

        JsonElement[] Bodies(string path) => requests.Where(r => r.Path == path).Select(r => r.Body).ToArray();
        for (var i = 0; i < 300 && !(Bodies("POST /u/agent/location/record").Length > 0 && Bodies("PATCH /u/agent/call/platform-call-1/cdr").Any(c => c.TryGetProperty("callAnsweredAt", out _))); i++)
            await Task.Delay(100);

        // The VESTA leg matched the SIPY call on the SIPY connector's CDR route: registered with the
        // source's start time and patched under the platform call id with the source's answer time.
        Assert.Contains(Bodies("POST /u/agent/call/register"), r => r.GetProperty("startTime").ValueKind == JsonValueKind.String
            && r.GetProperty("callId").GetString() == "platform-call-1");
        Assert.Contains(Bodies("PATCH /u/agent/call/platform-call-1/cdr"), c => c.TryGetProperty("callAnsweredAt", out var answered)
            && answered.GetDateTimeOffset() == DateTimeOffset.Parse("2026-12-14T03:12:12.007Z"));
        var ali = Assert.Single(Bodies("POST /u/agent/location/record"), r => r.GetProperty("source").GetString() == "ALI");
        Assert.Equal(("platform-call-1", "719-555-0142", 38.2544, -104.6091, "PUEBLO"), (ali.GetProperty("callId").GetString(), ali.GetProperty("ani").GetString(),
            ali.GetProperty("latitude").GetDouble(), ali.GetProperty("longitude").GetDouble(), ali.GetProperty("city").GetString()));
    }

    [Fact]
    public async Task HeldResponseSentBeforeTheSipRecCallIsPushedOnThatCallThroughTheSipyI3Listener()
    {
        var requests = new ConcurrentQueue<(string Path, JsonElement Body)>();
        using var cloud = StartCloud(requests, out var url);
        var i3Port = FreePort();
        using var agent = new Agent(url, [], Path.Combine("..", "Sipy", "sipy-calls.pcap"));
        _ = agent.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "held", Version = 1, ProductVersion = "1",
            Connectors =
            [
                Connector(11, "sipy", "SIPY_AUDIO", new()
                {
                    ["Sipy:Sip:EnableSipRec"] = "true", ["Sipy:I3:Enabled"] = "true", ["Sipy:I3:ListenAddress"] = "127.0.0.1", ["Sipy:I3:Port"] = i3Port.ToString()
                }),
                Connector(41, "held", "LOCATION", new() { ["transport_type"] = "sipyi3", ["parser_type"] = "ali-tabular", ["sipy_connectors"] = "sipy" })
            ]
        });

        // The HELDresponse comes before the replay's SIPREC call carrying its NENA call id, so it waits for that call.
        const string held = "<LogEvent xmlns=\"urn:nena:xml:ns:LoggingDataTypes\"><eventType>HELDresponse</eventType><callIdentifier>urn:nena:callid:sipy-i3-1:psap.example</callIdentifier>" +
            "<held><locationResponse xmlns=\"urn:ietf:params:xml:ns:geopriv:held\"><presence xmlns=\"urn:ietf:params:xml:ns:pidf\"><tuple><status><geopriv><location-info>" +
            "<Point xmlns=\"http://www.opengis.net/gml\"><pos>38.2544 -104.6091</pos></Point></location-info></geopriv></status><contact>tel:+17195550142</contact></tuple></presence></locationResponse></held></LogEvent>";
        using var i3 = new HttpClient();
        for (var i = 0; i < 200; i++)
        {
            try { if ((await i3.PostAsync($"http://127.0.0.1:{i3Port}/", new StringContent(held))).IsSuccessStatusCode) break; }
            catch (HttpRequestException) { }
            await Task.Delay(50);
        }

        JsonElement[] Records() => requests.Where(r => r.Path == "POST /u/agent/location/record").Select(r => r.Body).ToArray();
        for (var i = 0; i < 200 && Records().Length == 0; i++)
            await Task.Delay(100);
        var record = Assert.Single(Records());
        Assert.Equal(("I3_HELD", "1-9103@127.0.0.1", "7195550142", 38.2544), (record.GetProperty("source").GetString(),
            record.GetProperty("referenceCallId").GetString(), record.GetProperty("ani").GetString(), record.GetProperty("latitude").GetDouble()));
        Assert.False(string.IsNullOrEmpty(record.GetProperty("callId").GetString()));
    }

    [Fact]
    public async Task PrrOfAnInProcessSipRecCallIsPushedOnThatCallThroughTheSipyPrrFeed()
    {
        var requests = new ConcurrentQueue<(string Path, JsonElement Body)>();
        using var cloud = StartCloud(requests, out var url);
        using var agent = new Agent(url, new() { ["Sipy:InProcess:MatchFilter"] = "CNC1" });
        await agent.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "prr", Version = 1, ProductVersion = "1",
            Connectors =
            [
                Connector(11, "sipy", "SIPY_AUDIO", new() { ["Sipy:Capture:Source"] = "in_process" }),
                Connector(41, "prr", "LOCATION", new() { ["transport_type"] = "sipyprr", ["parser_type"] = "ali-tabular", ["sipy_connectors"] = "sipy" })
            ]
        });

        // What the SIPREC connector publishes for an INVITE carrying X-Call-ID and X-Tenant-ID, then for the Axon PRR of that call.
        var router = agent.Services.GetRequiredService<ISipRecIngressRouter>();
        await router.PublishAsync(new SipRecCallOpened(new SipRecCallSnapshot("inproc-1", DateTimeOffset.UtcNow,
            new SipRecTenantRouting("127.0.0.1", 5060, null, "CNC1"), SipRecMetadataMode.Complete,
            [new("caller", SipRecParticipantRole.Caller), new("sipp", SipRecParticipantRole.CallTaker)], xCallId: "xcall-1"), DateTimeOffset.UtcNow));
        const string prr = "{\"fullRecord\":{\"record\":{\"recordID\":\"CNC1_xcall-1\",\"report\":{\"cncID\":\"CNC1\"},\"reportUpdates\":{\"userLocations\":" +
            "[{\"locationTimestamp\":1710512525000,\"civicLocation\":{\"latitude\":38.2544,\"longitude\":-104.6091,\"formattedAddress\":\"1200 N Main St\"}}]}}}}";
        await router.PublishAsync(new SipRecPrrRecord("CNC1_xcall-1", "xcall-1", "CNC1", prr, DateTimeOffset.UtcNow));

        JsonElement[] Records() => requests.Where(r => r.Path == "POST /u/agent/location/record").Select(r => r.Body).ToArray();
        for (var i = 0; i < 100 && Records().Length == 0; i++)
            await Task.Delay(100);
        var record = Assert.Single(Records());
        Assert.Equal(("PRR_LOCATION", "inproc-1", "1200 N Main St", 38.2544), (record.GetProperty("source").GetString(),
            record.GetProperty("referenceCallId").GetString(), record.GetProperty("address").GetString(), record.GetProperty("latitude").GetDouble()));
        Assert.Contains(requests, r => r.Path == "POST /u/agent/call/register" && r.Body.GetProperty("callId").GetString() == record.GetProperty("callId").GetString());
    }

    /// <summary>A PRR of an incoming call with no matched position names the call taker, whose blocking rule applies.</summary>
    [Fact]
    public void PrrContextOfAnIncomingCallWithoutAPositionNamesTheCallTaker()
    {
        var session = new ObmeNo.Connectors.SIPY.Services.SipyCallSession
        {
            CallId = "call-1", CaptureId = "cap-1", SolleViaCallId = "sv-1", XCallId = "xcall-1",
            SipRecDirection = SolleVia.Sipy.Core.SipRec.Contracts.SipRecCallDirection.Inbound,
            CallerIdentifier = "7195550142", CallTakerIdentifier = "1001"
        };

        Assert.Equal("1001", ObmeNo.Connectors.SIPY.Services.PrrCallCorrelationContext.FromSession(session).PositionIdentifier);
    }
}
