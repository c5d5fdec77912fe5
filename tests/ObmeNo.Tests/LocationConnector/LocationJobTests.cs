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
    private sealed class Agent(string cloud, Dictionary<string, string?>? settings = null) : WebApplicationFactory<Program>
    {
        protected override IHost CreateHost(IHostBuilder builder)
        {
            if (settings is not null) builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(settings));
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

    private const string Mappings = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":15},{\"fieldType\":\"Coordinates\",\"startPosition\":17,\"endPosition\":36},{\"fieldType\":\"City\",\"startPosition\":58,\"endPosition\":71}]";

    /// <summary>One record of the parser for the ANI 719555{line} at the given latitude.</summary>
    private static string Record(string parser, string line, string lat) => parser switch
    {
        "mc-beta-55" => $"\u0002C01\\(719) 555-{line} WPH2 03/15 14:22\\VERIZON WIRELESS 800-555-1212\\1200 N MAIN ST P#719-555-0199\\- North Sector\\\\ESN 123\\CO 1234*PUEBLO\\TEL=VZW\\{lat} -104.60910 25\\PSAP=PUEBLO1\\**WIRELESS**\u0003",
        "nena-cpn-display" => $"\u0002001 CPN=(719) 555-{line} (719) 555-0199 14:22 03/15/24\r\nWPH2 PUEBLO            CO\r\nX=-104.60910 Y={lat}\r\nTELCO ID=VZW\u0003",
        "ali-tabular" => string.Join("\r\n", new[]
        {
            $"POS001    719-555-{line} 719-555-0199 14:22:05.3  03/15/2024", "", "VZW   WPH2", "", "", "1200               N MAIN ST", "PUEBLO",
            "", "", "", "", $"X{"-104.60910",11} Y{lat,11}", "", "ESN  123", "", "", "", "", "", "     GLTY: GPS"
        }),
        _ => $"\u000201(719)555-{line} {lat} -104.60910 1200 N MAIN ST      PUEBLO        CO\u0003"
    };

    private static string Record(string ani) => Record("fixed-width", ani[6..], "+38.25440");

    /// <summary>A pcap file holding one TCP stream from 127.0.0.1:40000 to 127.0.0.1:{port} carrying the payload.</summary>
    private static string Pcap(int port, string payload)
    {
        var pcap = Path.GetTempFileName();
        using var file = new BinaryWriter(File.Create(pcap));
        file.Write([0xD4, 0xC3, 0xB2, 0xA1, 2, 0, 4, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0, 0, 1, 0, 0, 0]);
        var data = Encoding.ASCII.GetBytes(payload);
        uint seconds = 1_710_512_525;
        foreach (var (flags, seq, bytes) in new[] { (0x02, 100u, Array.Empty<byte>()), (0x18, 101u, data), (0x11, 101u + (uint)data.Length, Array.Empty<byte>()) })
        {
            var tcp = new PacketDotNet.TcpPacket(40000, (ushort)port) { SequenceNumber = seq, Flags = (ushort)flags, WindowSize = 1024, PayloadData = bytes };
            var ip = new PacketDotNet.IPv4Packet(IPAddress.Loopback, IPAddress.Loopback) { PayloadPacket = tcp, TimeToLive = 64 };
            var frame = new PacketDotNet.EthernetPacket(new([0, 0, 0, 0, 0, 1]), new([0, 0, 0, 0, 0, 2]), PacketDotNet.EthernetType.IPv4) { PayloadPacket = ip };
            frame.UpdateCalculatedValues();
            file.Write(seconds++); file.Write(0u); file.Write(frame.Bytes.Length); file.Write(frame.Bytes.Length); file.Write(frame.Bytes);
        }
        return pcap;
    }

    private static HttpListener Cloud(ChannelWriter<JsonElement> records)
    {
        var cloud = new HttpListener();
        cloud.Prefixes.Add($"http://127.0.0.1:{FreePort()}/");
        cloud.Start();
        _ = Serve(cloud, records);
        return cloud;
    }

    private static Task Configure(Agent agent, Dictionary<string, string> variables) =>
        agent.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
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

    [Theory]
    [InlineData("tcp", "mc-beta-55", "StxEtx")]
    [InlineData("file", "ali-tabular", "IdleTimeout")]
    [InlineData("serial", "nena-cpn-display", "StxEtx")]
    [InlineData("capture", "fixed-width", "StxEtx")]
    public async Task EachTransportDeliversTheRecordsOfItsParser(string transport, string parser, string framing)
    {
        var records = Channel.CreateUnbounded<JsonElement>();
        using var cloud = Cloud(records.Writer);
        var folder = Directory.CreateTempSubdirectory("obmeno-location-feed-").FullName;
        string first = Record(parser, "0142", "+38.25440"), second = Record(parser, "0177", "+38.26110");
        var port = FreePort();
        var variables = new Dictionary<string, string>
        {
            ["transport_type"] = transport, ["parser_type"] = parser, ["framing_strategy"] = framing, ["fixed_width_mappings"] = Mappings,
            ["tcp_host"] = "127.0.0.1", ["tcp_port"] = port.ToString(), ["watch_directory"] = folder,
            ["serial_port"] = Path.Combine(folder, "vport0"), ["capture_filter_ip"] = "127.0.0.1", ["capture_filter_port"] = port.ToString()
        };
        var settings = transport == "capture"
            ? new Dictionary<string, string?> { ["Location:Capture:PcapFile"] = Pcap(port, first + second), ["Location:Capture:ReplaySpeed"] = "100" }
            : null;
        using var socat = transport == "serial"
            ? System.Diagnostics.Process.Start("socat", $"pty,raw,echo=0,link={folder}/vport0 pty,raw,echo=0,link={folder}/vport1")
            : null;
        for (var i = 0; socat is not null && i < 50 && !File.Exists(Path.Combine(folder, "vport1")); i++) await Task.Delay(50);
        using var feed = new TcpListener(IPAddress.Loopback, port);
        if (transport == "tcp") feed.Start();

        using var agent = new Agent(cloud.Prefixes.First().TrimEnd('/'), settings);
        try
        {
            await Configure(agent, variables);
            switch (transport)
            {
                case "tcp":
                    using (var client = await feed.AcceptTcpClientAsync())
                        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(first + second));
                    break;
                case "file":
                    await File.WriteAllTextAsync(Path.Combine(folder, "a1.txt"), first);
                    await File.WriteAllTextAsync(Path.Combine(folder, "a2.txt"), second);
                    break;
                case "serial":
                    await File.AppendAllTextAsync(Path.Combine(folder, "vport1"), first + second);
                    break;
            }

            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;
            var pushed = new[] { await records.Reader.ReadAsync(timeout), await records.Reader.ReadAsync(timeout) }
                .Select(r => (r.GetProperty("ani").GetString(), r.GetProperty("latitude").GetDouble(), r.GetProperty("longitude").GetDouble()))
                .Order();
            Assert.Equal([("7195550142", 38.2544, -104.6091), ("7195550177", 38.2611, -104.6091)], pushed);
        }
        finally
        {
            socat?.Kill();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task TcpRecordsArePushedToTheCloudAndShownByTheLocationTool()
    {
        var records = Channel.CreateUnbounded<JsonElement>();
        using var cloud = Cloud(records.Writer);
        using var agent = new Agent(cloud.Prefixes.First().TrimEnd('/'));
        var client = agent.CreateClient();
        var feedPort = FreePort();
        var variables = new Dictionary<string, string>
        {
            ["transport_type"] = "tcp-server", ["tcp_listen_address"] = "127.0.0.1", ["tcp_listen_port"] = feedPort.ToString(),
            ["parser_type"] = "fixed-width", ["enable_discovery_mode"] = "true", ["fixed_width_mappings"] = Mappings
        };
        await Configure(agent, variables);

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
