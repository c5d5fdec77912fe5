using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using ObmeNo.Connectors.TelephonyBuffer;
using ObmeNo.Connectors;
using ObmeNo.Connectors.AudioRecorder;
using ObmeNo.Connectors.PELVIREL;
using ObmeNo.Connectors.PELVIREL.Models;
using ObmeNo.Connectors.RealtimeAudio;
using ObmeNo.Connectors.SIPREC;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Logging;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using ObmeNo.Models.Realtime.Messages;
using PacketDotNet;
using Quartz;
using SharpPcap;
using SharpPcap.LibPcap;
using Serilog.Core;
using SolleVia.Persist;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using Xunit;
using Rec = SolleVia.SipRec.Core.Server;
using Pelvirel = ObmeNo.Connectors.PELVIREL.Services;
using SipyServices = ObmeNo.Connectors.SIPY.Services;
using SipRecCore = SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Tests.Audio;

/// <summary>
/// The agent as its start builds it, its cloud (Coach and Assist hosts) answered by
/// <see cref="LoopbackCloud"/>, and its state in a folder of its own.
/// </summary>
public sealed class AudioAgentHost(LoopbackCloud cloud) : WebApplicationFactory<Program>
{
    public string StateDirectory { get; } = Directory.CreateTempSubdirectory("obmeno-audio-").FullName;

    protected override IHost CreateHost(IHostBuilder builder)
    {
        builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["state-dir"] = StateDirectory, ["coach-host"] = cloud.Url, ["assist-host"] = cloud.Url,
        }));
        return base.CreateHost(builder);
    }

    /// <summary>A connector of the given type resolved and configured as ConnectorManager does it.</summary>
    public T Connector<T>(ConnectorDto dto) where T : IServiceConnector
    {
        var connector = (T)Services.CreateScope().ServiceProvider.GetRequiredService(typeof(T));
        connector.UpdateConfiguration(dto);
        return connector;
    }

    /// <summary>Runs a recorder job twice through the agent's scheduler with the job data ConnectorManager gives it.</summary>
    public async Task RunJobTwice<T>(ConnectorDto dto) where T : IJob
    {
        CreateClient();
        var scheduler = Services.GetRequiredService<IScheduler>();
        for (var run = 0; run < 2; run++)
        {
            using var scope = Services.CreateScope();
            var data = await scope.ServiceProvider.GetRequiredService<ConnectorJobDataFactory>().GetJobData(dto);
            data.Put("ConnectorName", dto.Name);
            data.Put("ConnectorLogLevel", dto.LogLevel);
            data.Put("TenantName", dto.TenantName);
            data.Put("ConnectorVersion", dto.Version);
            var job = JobBuilder.Create<T>().WithIdentity(dto.Name).UsingJobData(data).Build();
            await scheduler.ScheduleJob(job, TriggerBuilder.Create().StartNow().Build());
            for (var i = 0; i < 100 && (await scheduler.CheckExists(job.Key) || (await scheduler.GetCurrentlyExecutingJobs()).Count > 0); i++) await Task.Delay(100);
        }
    }

    public static ConnectorDto Dto(int id, string type, params (string Key, string Value)[] variables) => new()
    {
        Id = id, Token = "t" + id, Name = type.ToLowerInvariant() + id, LogLevel = "Debug", Type = type, CronExpression = "0 0 0 1 1 ? 2099", IsActive = true, Version = "1.0.0", TenantName = "tenant",
        Variables = variables.Select(v => new ConnectorVariable { ConnectorId = id, AttributeKey = v.Key, TypeName = "System.String", Caption = v.Key, Value = v.Value }).ToList(),
    };
}

/// <summary>The cloud routes the audio connectors call, on 127.0.0.1, recording what arrives.</summary>
public sealed class LoopbackCloud : IAsyncDisposable
{
    private readonly WebApplication _app;
    public ConcurrentQueue<string> Requests { get; } = new();
    public ConcurrentQueue<string> WebSocketTexts { get; } = new();
    /// <summary>How long a call websocket stays unread once accepted, so the agent's frames queue behind it.</summary>
    public TimeSpan WebSocketReadDelay { get; init; }
    /// <summary>Objects of the path-style S3 bucket "bucket" the SYNTHETIC_VLR job reads.</summary>
    public ConcurrentDictionary<string, string> S3 { get; } = new();
    public string Url => _app.Urls.First();

    public LoopbackCloud()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.Use(async (context, next) => { Requests.Enqueue($"{context.Request.Method} {context.Request.Path}"); await next(); });
        _app.UseWebSockets();
        _app.Map("/ws/agent/{id}", async (HttpContext context) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await Task.Delay(WebSocketReadDelay);
            var buffer = new byte[65536];
            for (var r = await socket.ReceiveAsync(buffer, default); r.MessageType != WebSocketMessageType.Close; r = await socket.ReceiveAsync(buffer, default))
                if (r.MessageType == WebSocketMessageType.Text) WebSocketTexts.Enqueue(Encoding.UTF8.GetString(buffer, 0, r.Count));
        });
        _app.MapPost("/u/agent/positions", () => Results.Json(Array.Empty<object>()));
        _app.MapPost("/u/agent/call", () => Results.Json(new { Id = "assist-1" }));
        _app.MapPost("/api/interactions/search", () => Results.Text("{\"Sessions\":[" + string.Join(",", new[] { 1, 2 }.Select(i =>
            $"{{\"transaction_id\":\"tx-{i}\",\"audio_start_time_gmt\":\"{DateTimeOffset.UtcNow.AddMinutes(-5):O}\",\"duration_seconds\":60,\"audio_ch_num\":{i},\"interaction_type_id\":1}}")) + "]}", "application/json"));
        _app.MapPost("/api/interactions/{id}/recording", () => Results.Bytes(new byte[64], "audio/wav"));
        _app.MapPost("/u/agent/temp", (HttpRequest r) => Results.Json(new { url = $"{Url}/upload/{Guid.NewGuid():N}", objectKey = Guid.NewGuid().ToString("N") }));
        _app.MapPut("/upload/{key}", () => Results.Ok());
        _app.MapPost("/u/agent/upload/cfsaudio/{key}", async (HttpRequest r) => Results.Text(await new StreamReader(r.Body).ReadToEndAsync(), "application/json"));
        _app.MapGet("/bucket", (string prefix) => Results.Text("<ListBucketResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><Name>bucket</Name><IsTruncated>false</IsTruncated>"
            + string.Concat(S3.Keys.Where(k => k.StartsWith(prefix)).Select(k => $"<Contents><Key>{k}</Key><Size>{S3[k].Length}</Size></Contents>")) + "</ListBucketResult>", "application/xml"));
        _app.MapGet("/bucket/{**key}", (string key) => S3.TryGetValue(key, out var body) ? Results.Text(body) : Results.NotFound());
        _app.MapDelete("/bucket/{**key}", (string key) => { S3.TryRemove(key, out _); return Results.NoContent(); });
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

[Collection(nameof(Core.AgentHost))]
public sealed class AudioConnectorJobTests
{
    [Fact]
    public async Task SiprecConnectorOpensTheCallHandsItsMediaToTheIngressSubscriberAndEndsItOnBye()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);
        var connector = host.Connector<SIPRECServiceConnector>(AudioAgentHost.Dto(1301, "SIPREC",
            ("sip_listen_port", "25062"), ("sip_external_ip", "127.0.0.1"), ("rtp_listen_portrange_start", "26100"), ("rtp_listen_portrange_end", "26199")));
        await using var subscription = host.Services.GetRequiredService<ISipRecIngressRouter>().Subscribe(new SipRecIngressSubscriptionOptions(
            "test", "test", "g1", ConnectorGenerationState.Active, SipRecIngressSubscriptionKind.Media, _ => true));
        await connector.Start();
        try
        {
            using var sip = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var ok = await SipRec.Send(sip, 25062, SipRec.Invite("job-call"));
            Assert.StartsWith("SIP/2.0 200", ok);
            var rtpPort = int.Parse(Regex.Match(ok, @"m=audio (\d+) ").Groups[1].Value);
            await sip.SendAsync(SipRec.Rtp(7), new IPEndPoint(IPAddress.Loopback, rtpPort));
            await Task.Delay(300);
            var toTag = Regex.Match(ok, @"(?m)^To:.*;tag=([^;\r\n]+)").Groups[1].Value;
            Assert.StartsWith("SIP/2.0 200", await SipRec.Send(sip, 25062, SipRec.Request("BYE", "job-call", 2, toTag, null, "")));

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var received = new List<SipRecIngressMessage>();
            await foreach (var message in subscription.ReadAllAsync(timeout.Token))
            {
                received.Add(message);
                if (message is SipRecCallEnded) break;
            }

            Assert.Equal("job-call", Assert.IsType<SipRecCallOpened>(received[0]).Call.CallId);
            Assert.Equal(7, Assert.Single(received.OfType<SipRecMediaFrame>()).Packet.SequenceNumber);
            Assert.Equal(SipRecCallEndReason.Bye, ((SipRecCallEnded)received[^1]).Reason);
        }
        finally
        {
            await connector.Stop();
        }
    }

    [Fact]
    public async Task RealtimeConnectorReplayingAPcapStartsTheCallAndStreamsItsSipAndRtpFramesToTheCloudItsByeLast()
    {
        // The cloud reads the call's socket only after 2 s, so much of the call's 14 MB of audio,
        // more than the socket buffers hold, and its BYE are still queued in the agent when the
        // 200 OK to BYE ends the call.
        await using var cloud = new LoopbackCloud { WebSocketReadDelay = TimeSpan.FromSeconds(2) };
        using var host = new AudioAgentHost(cloud);
        var pcap = CallPcap.Write(Path.Combine(host.StateDirectory, "call.pcap"), "", 900, 0, payloadBytes: 16000, bye: true);
        var dto = AudioAgentHost.Dto(1302, "REALTIME_AUDIO");
        host.Services.GetRequiredService<StartupArgs>().Properties[dto.Name + "/pcapFile"] = pcap;
        var connector = host.Connector<RealtimeServiceConnector>(dto);

        // ConnectorManager restarts a connector whose settings changed with Stop, then Start.
        await connector.Stop();
        await connector.Start();
        for (var i = 0; i < 150 && !cloud.WebSocketTexts.Any(t => t.Contains("BYE sip:")); i++) await Task.Delay(100);
        await connector.Stop();

        Assert.Contains("POST /u/agent/positions", cloud.Requests);
        Assert.Contains("POST /u/agent/call", cloud.Requests);
        Assert.Contains(cloud.WebSocketTexts, t => t.Contains("\"sip\"", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(cloud.WebSocketTexts, t => t.Contains("\"rtp\"", StringComparison.OrdinalIgnoreCase));
        Assert.Contains("BYE sip:", cloud.WebSocketTexts.Last());
    }

    [Fact]
    public async Task PelvirelConnectorJoinsTheCapturedInviteToItsLrdiStartStreamsItsAudioAndKeepsTheSessionAcrossARestart()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);
        var dto = AudioAgentHost.Dto(1303, "PELVIREL_AUDIO", ("Pelvirel:CaptureMode", "Sip"), ("Pelvirel:LrdiListener:Mode", "Active"), ("Pelvirel:LrdiListener:Port", "26601"));
        var properties = host.Services.GetRequiredService<StartupArgs>().Properties;
        properties[dto.Name + "/pcapFile"] = CallPcap.Write(Path.Combine(host.StateDirectory, "call.pcap"), "X-MaxCT-GUID: g1\r\n", 150, 20);
        using var lrdi = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        async Task LrdiStart(int port) => await lrdi.SendAsync(Encoding.ASCII.GetBytes("P1|START|I|grp|q|911|3055551212|||1 Main St|||||esn|g1|user1|Pos1|\n"), new IPEndPoint(IPAddress.Loopback, port));
        int Rows() { using var db = host.Services.GetRequiredService<AppDBContext>(); return db.PelvirelSipSessionStates.Count(r => r.ConnectorId == 1303); }

        // The replaying connector stops the agent once its capture file is done, so the second
        // instance, which loads the session from SQLite, starts beside it on another LRDI port.
        var first = host.Connector<PelvirelServiceConnector>(dto);
        await first.Start();
        for (var i = 0; i < 100 && Rows() == 0; i++) await Task.Delay(50);
        await LrdiStart(26601);
        for (var i = 0; i < 100 && cloud.WebSocketTexts.IsEmpty; i++) await Task.Delay(50);
        properties.Remove(dto.Name + "/pcapFile");
        dto.Variables.Single(v => v.AttributeKey == "Pelvirel:LrdiListener:Port").Value = "26602";
        var second = host.Connector<PelvirelServiceConnector>(dto);
        await second.Start();
        await LrdiStart(26602);
        for (var i = 0; i < 100 && cloud.Requests.Count(r => r == "POST /u/agent/call") < 2; i++) await Task.Delay(50);
        await second.Stop();
        await first.Stop();

        Assert.NotEmpty(cloud.WebSocketTexts);
        Assert.Equal(1, Rows());
        Assert.Equal(2, cloud.Requests.Count(r => r == "POST /u/agent/call"));
    }

    [Fact]
    public void PelvirelTrackerTakesTheToEndpointFromTheAnswerWhenTheInviteIsRetransmitted()
    {
        using var tracker = new SolleVia.Pelvirel.Services.PelvirelSipSessionTracker(NullLoggerFactory.Instance,
            Microsoft.Extensions.Options.Options.Create(new SolleVia.Pelvirel.Options.PelvirelOptions()),
            new SolleVia.Pelvirel.Services.HardcodedPelvirelPositionMapper(NullLogger<SolleVia.Pelvirel.Services.HardcodedPelvirelPositionMapper>.Instance));
        SolleVia.Sipy.Core.SIP.SIPPacket Sip(string src, string dst, string first, string toTag, int port)
        {
            var sdp = $"v=0\r\no=- 1 1 IN IP4 {src}\r\ns=-\r\nc=IN IP4 {src}\r\nt=0 0\r\nm=audio {port} RTP/AVP 0\r\n";
            var message = $"{first}\r\nVia: SIP/2.0/UDP 127.0.0.2:5060;branch=z9hG4bK-rt2\r\nFrom: <sip:caller@127.0.0.2>;tag=f1\r\nTo: <sip:taker@127.0.0.1>{toTag}\r\n" +
                $"Call-ID: rt-call-2\r\nCSeq: 1 INVITE\r\nContent-Type: application/sdp\r\nContent-Length: {sdp.Length}\r\n\r\n{sdp}";
            var ip = new IPv4Packet(IPAddress.Parse(src), IPAddress.Parse(dst)) { TimeToLive = 64, PayloadPacket = new UdpPacket(5060, 5060) { PayloadData = Encoding.ASCII.GetBytes(message) } };
            Assert.True(SolleVia.Sipy.Core.Extensions.IPPacketExtensions.TryExtractSIPPacket(ip, out var packet));
            return packet!;
        }

        // The INVITE is retransmitted before the callee answers.
        tracker.ProcessSipPacket(Sip("127.0.0.2", "127.0.0.1", "INVITE sip:taker@127.0.0.1 SIP/2.0", "", 30000));
        tracker.ProcessSipPacket(Sip("127.0.0.2", "127.0.0.1", "INVITE sip:taker@127.0.0.1 SIP/2.0", "", 30000));
        tracker.ProcessSipPacket(Sip("127.0.0.1", "127.0.0.2", "SIP/2.0 200 OK", ";tag=t1", 30002));

        var session = tracker.GetSessionByCallId("rt-call-2")!;
        Assert.Equal(("127.0.0.2", (ushort)30000), (session.FromEndpoint!.IpAddress, session.FromEndpoint.Port));
        Assert.Equal(("127.0.0.1", (ushort)30002), (session.ToEndpoint!.IpAddress, session.ToEndpoint.Port));
    }

    [Fact]
    public async Task SyravexApiJobDownloadsEachSearchedInteractionAndUploadsItOnceAcrossRuns()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);
        var dto = AudioAgentHost.Dto(1304, "SYRAVEX_API", ("api_key_id", "id"), ("api_key", "key"), ("base_uri", cloud.Url),
            ("temp_directory", Path.Combine(host.StateDirectory, "syravex")), ("interactions_include_phone", "true"));

        await host.RunJobTwice<SyravexApi>(dto);

        Assert.Equal(2, cloud.Requests.Count(r => r == "POST /api/interactions/search"));
        Assert.Equal(2, cloud.Requests.Count(r => r.StartsWith("POST /api/interactions/tx-")));
        Assert.Equal(2, cloud.Requests.Count(r => r.StartsWith("POST /u/agent/upload/cfsaudio/")));
    }

    [Fact]
    public async Task StandardVlrJobUploadsEachRecordingOfItsFolderThroughTheCloudOnceAcrossRuns()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);
        var hour = Path.Combine(host.StateDirectory, "vlr", DateTime.Now.ToString("yyyy/MM/dd/HH"));
        Directory.CreateDirectory(hour);
        var startMs = DateTimeOffset.UtcNow.AddMinutes(-10).ToUnixTimeMilliseconds();
        foreach (var i in new[] { 1, 2 })
        {
            await File.WriteAllTextAsync(Path.Combine(hour, $"rec{i}.csv"),
                $"call_id,channel_name,start_time_ms,duration,call_type,agent_id,caller_number\nvlr-{i},Position {i},{startMs + i},60,911,a{i},305555121{i}\n");
            await File.WriteAllBytesAsync(Path.Combine(hour, $"rec{i}.wav"), new byte[64]);
        }
        var dto = AudioAgentHost.Dto(1305, "SOLLEVIA_STANDARD_VLR", ("directory", Path.Combine(host.StateDirectory, "vlr")));

        await host.RunJobTwice<SolleViaStandardVlr>(dto);

        Assert.Equal(2, cloud.Requests.Count(r => r.StartsWith("POST /u/agent/temp")));
        Assert.Equal(2, cloud.Requests.Count(r => r.StartsWith("PUT /upload/")));
        Assert.Equal(2, cloud.Requests.Count(r => r.StartsWith("POST /u/agent/upload/cfsaudio/")));
        using var db = host.Services.GetRequiredService<AppDBContext>();
        Assert.Equal(["vlr-1", "vlr-2"], db.ConnectorItemLogs.Where(l => l.ConnectorId == 1305 && l.UploadedAt != null).Select(l => l.Key).OrderBy(k => k).ToArray());
    }

    [Fact]
    public async Task NiceArchiveJobSkipsItsUploadedRecordingsOnTheSecondRunInsteadOfCountingThemAgain()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);
        var day = Path.Combine(host.StateDirectory, "nice", DateTime.Now.ToString("yyyy-MM-dd"));
        foreach (var i in new[] { 1, 2 })
            await File.WriteAllBytesAsync(Path.Combine(Directory.CreateDirectory(Path.Combine(day, $"POS{i}")).FullName, $"narc-{i}.wav"), new byte[64]);
        var dto = AudioAgentHost.Dto(1306, "NICE_ARCHIVE", ("nice.directory", Path.Combine(host.StateDirectory, "nice")), ("calltaker.positions", "POS1,POS2"));

        await host.RunJobTwice<NICEArchive>(dto);

        Assert.Equal(2, cloud.Requests.Count(r => r.StartsWith("POST /u/agent/upload/cfsaudio/")));
        using var db = host.Services.GetRequiredService<AppDBContext>();
        Assert.Equal(0, db.ConnectorLastRun.Single(r => r.ConnectorId == 1306).NumRecordsUploaded);
    }

    [Fact]
    public async Task HigherGroundJobSkipsARecordingWhoseNameItCannotDecodeAndUploadsTheOthers()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);
        var day = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "hg", DateTime.Now.ToString("yyyyMMdd"))).FullName;
        await File.WriteAllBytesAsync(Path.Combine(day, "0E1001A.wav"), new byte[64]);
        // The newest recording is read first.
        await Task.Delay(50);
        await File.WriteAllBytesAsync(Path.Combine(day, "notes.wav"), new byte[64]);
        var dto = AudioAgentHost.Dto(1307, "HIGHER_GROUND", ("directory", Path.Combine(host.StateDirectory, "hg")), ("hg.flex", "false"),
            ("timeoffset.minutes", "0"), ("timeoffset.seconds", "0"), ("username", ""), ("password", ""));

        await host.RunJobTwice<HigherGround>(dto);

        Assert.Equal(1, cloud.Requests.Count(r => r.StartsWith("POST /u/agent/upload/cfsaudio/")));
    }

    [Fact]
    public async Task NiceJobMatchingByCvsc04UploadsTheRecordingWhenTwoCdrRowsShareItsKey()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);

        await RunNiceJobMatchingByCvsc04Twice(host, 1309, "cdr-1,CDR,,POS1,K1\ncdr-2,CDR,,POS1,K1\nvox-1,VOX,vox-1.wav,POS1,K1\n");

        Assert.Contains(cloud.Requests, r => r.StartsWith("POST /u/agent/upload/cfsaudio/"));
    }

    [Fact]
    public async Task NiceJobMatchingByCvsc04UploadsTheFirstVoxRecordingOfACdrWhoseSecondVoxFileIsNotThereYet()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);

        await RunNiceJobMatchingByCvsc04Twice(host, 1310, "cdr-1,CDR,,POS1,K1\nvox-1,VOX,vox-1.wav,POS1,K1\nvox-2,VOX,vox-2.wav,POS1,K1\n");

        Assert.Equal(1, cloud.Requests.Count(r => r.StartsWith("POST /u/agent/upload/cfsaudio/")));
        using var db = host.Services.GetRequiredService<AppDBContext>();
        Assert.Equal(["cdr-1"], db.ConnectorItemLogs.Where(l => l.ConnectorId == 1310 && l.UploadedAt != null).Select(l => l.Key).ToArray());
    }

    /// <summary>Runs the NICE job twice, matching by CVSC04, over today's CSV of <paramref name="rows"/> with vox-1.wav on disk.</summary>
    private static async Task RunNiceJobMatchingByCvsc04Twice(AudioAgentHost host, int connectorId, string rows)
    {
        var day = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "nice", DateTime.Now.ToString("yyyy-MM-dd"))).FullName;
        await File.WriteAllBytesAsync(Path.Combine(day, "vox-1.wav"), new byte[64]);
        await File.WriteAllTextAsync(Path.Combine(day, "calls.csv"), "CVSKEY,CVSTYP,CVSLCT,CHNNA0,CVSC04\n" + rows);
        var dto = AudioAgentHost.Dto(connectorId, "NICE", ("nice.directory", Path.Combine(host.StateDirectory, "nice")), ("cdr_records_by_CVSC04", "true"),
            ("position.field", "CHNNA0"), ("timeoffset.minutes", "0"), ("timeoffset.seconds", "0"));

        await host.RunJobTwice<NICE>(dto);
    }

    [Fact]
    public async Task StancilJobGoesOnToYesterdaysFolderWhenTodaysHasNoIndexYet()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);
        Directory.CreateDirectory(Path.Combine(host.StateDirectory, "stancil", DateTime.Now.ToString("yyyy-MM-dd")));
        var yesterday = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "stancil", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"))).FullName;
        await File.WriteAllBytesAsync(Path.Combine(yesterday, "rec1.wav"), new byte[64]);
        using (var index = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(yesterday, "INDEX.SQX")};Pooling=False"))
        {
            index.Open();
            using var create = index.CreateCommand();
            create.CommandText = "CREATE TABLE Recordings (Id INTEGER, StartDateTime REAL, RelativePath TEXT, FileName TEXT, CallGroup TEXT);"
                + "CREATE TABLE RecordingAttribute (Id INTEGER, AttributeName TEXT, AttributeValue TEXT);"
                + $"INSERT INTO Recordings VALUES (1, {ObmeNo.Core.Utils.DateTimeUtils.ConvertToJulianDate(DateTime.Now.AddDays(-1)).ToString(System.Globalization.CultureInfo.InvariantCulture)}, 'C:\\Stancil\\', 'rec1.wav', NULL);"
                + "INSERT INTO RecordingAttribute VALUES (1, 'channelname', 'POS1');";
            create.ExecuteNonQuery();
        }
        var dto = AudioAgentHost.Dto(1308, "STANCIL", ("directory", Path.Combine(host.StateDirectory, "stancil")));

        await host.RunJobTwice<Stancil>(dto);

        Assert.Equal(1, cloud.Requests.Count(r => r.StartsWith("POST /u/agent/upload/cfsaudio/")));
    }

    [Fact]
    public async Task SyntheticVlrJobUploadsEachStagedCallOnceAndARunOverTheEmptiedStagingSucceeds()
    {
        await using var cloud = new LoopbackCloud();
        using var host = new AudioAgentHost(cloud);
        foreach (var i in new[] { 1, 2 })
        {
            cloud.S3[$"audio/{i}.webm"] = "webm";
            cloud.S3[$"synthetic-ready/t/call-metadata-{i}.json"] = $"{{\"type\":\"CALL\",\"callId\":\"vlr-{i}\",\"position\":\"P{i}\",\"audioS3Key\":\"audio/{i}.webm\",\"audioS3Bucket\":\"bucket\"}}";
        }
        var dto = AudioAgentHost.Dto(1306, "SYNTHETIC_VLR", ("bucket", "bucket"), ("region", "us-east-1"));
        var failures = 0;
        using var meters = new MeterListener { InstrumentPublished = (i, l) => { if (i.Name == Metrics.ConnectorExecutions) l.EnableMeasurementEvents(i); } };
        meters.SetMeasurementEventCallback<long>((_, _, tags, _) =>
        {
            if (tags.ToArray().Any(t => Equals(t.Value, dto.Name)) && tags.ToArray().Any(t => Equals(t.Value, "failure"))) Interlocked.Increment(ref failures);
        });
        meters.Start();
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", cloud.Url);
        Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
        Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
        try { await host.RunJobTwice<SyntheticVLR>(dto); }
        finally { foreach (var name in new[] { "AWS_ENDPOINT_URL", "AWS_ACCESS_KEY_ID", "AWS_SECRET_ACCESS_KEY" }) Environment.SetEnvironmentVariable(name, null); }

        Assert.Equal(2, cloud.Requests.Count(r => r.StartsWith("POST /u/agent/upload/cfsaudio/")));
        Assert.Equal(["audio/1.webm", "audio/2.webm"], cloud.S3.Keys.Order().ToArray());
        Assert.Equal(0, failures);
    }
}

/// <summary>The refusals a SIPREC server answers before it opens a call, and the telephony buffer's recovery.</summary>
public sealed class AudioRulesTests
{
    [Theory]
    [InlineData(Rec.SipRecCallAdmissionRejection.BadRequest, "400")]
    [InlineData(Rec.SipRecCallAdmissionRejection.Forbidden, "403")]
    [InlineData(Rec.SipRecCallAdmissionRejection.NotFound, "404")]
    [InlineData(Rec.SipRecCallAdmissionRejection.ServiceUnavailable, "503")]
    public async Task RefusedAdmissionIsAnsweredWithItsStatusAndOpensNoSession(Rec.SipRecCallAdmissionRejection rejection, string status)
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        await using var server = new Rec.SipRecServer(new Rec.SipRecServerOptions(port, 26200, 26298, IPAddress.Loopback),
            new Observer(), NullLogger.Instance, null, new Refusal(rejection));
        server.Start();
        using var sip = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        Assert.StartsWith("SIP/2.0 " + status, await SipRec.Send(sip, port, SipRec.Invite("refused")));
        Assert.Equal(0, server.ActiveSessionCount);
        Assert.Equal(0, server.AllocatedPortCount);
    }

    [Fact]
    public async Task RecoveryHandsOnTheCallsFramesFromDiskAndMemoryThenItsLiveTailUntilTheCallEnds()
    {
        var dir = Directory.CreateTempSubdirectory("obmeno-tbuf-").FullName;
        var sink = new FileSystemAudioBufferSink(dir, new AudioBufferOptions { Enabled = true, Directory = dir, FlushEveryNFrames = 1 },
            NullLogger<FileSystemAudioBufferSink>.Instance);
        await using var buffer = new RecoveryAudioBuffer(Logger.None, sink, new AudioBufferReader(dir, NullLogger<AudioBufferReader>.Instance),
            sink.PerformStartupReconciliation, historyCapacity: 2);
        BufferedFrame Frame(ushort seq) => new(BufferedParticipantRole.Caller, "PCMU", seq, seq * 160u, [(byte)seq]);
        buffer.BeginCall("c1", new CallBufferMetadata { CallId = "c1", StartUtc = DateTimeOffset.UtcNow, Codec = "PCMU" });
        for (ushort seq = 1; seq <= 3; seq++) buffer.WriteFrame("c1", Frame(seq));

        var start = buffer.BeginRecovery("c1");
        for (var i = 0; i < 50 && start.Status != RecoveryBufferStartStatus.Ready; i++)
        {
            await Task.Delay(100);
            start = buffer.BeginRecovery("c1");
        }
        await using var session = start.Session!;
        var prefix = session.PrefixFrames.Select(f => f.Sequence).ToArray();
        for (ushort seq = 4; seq <= 5; seq++) buffer.WriteFrame("c1", Frame(seq));
        buffer.EndCall("c1", "bye");
        var tail = new List<ushort>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await foreach (var frame in session.TailFrames(timeout.Token)) tail.Add(frame.Sequence);

        Assert.Equal(new ushort[] { 1, 2, 3 }, prefix);
        Assert.Equal(new ushort[] { 4, 5 }, tail);
    }

    [Fact]
    public async Task PelvirelAudioSentWhileTheFirstConnectFailsGoesOutOnTheNextConnectAndTheCallDrains()
    {
        await using var cloud = new LoopbackCloud();
        using var refusing = new TcpListener(IPAddress.Loopback, 0);
        refusing.Start();
        var args = new StartupArgs("agent", "token", "test", cloud.Url, $"http://127.0.0.1:{((IPEndPoint)refusing.LocalEndpoint).Port}");
        using var manager = new Pelvirel.PelvirelWebSocketManager(Logger.None, args, new TelemetryHelper(new AgentNameEnricher()),
            new ConnectorMetricsContext("pelvirel", "PELVIREL_AUDIO", "1.0.0", "tenant"));
        var session = new PelvirelLrdiSession { MaxCtGuid = "g1", PositionId = "Pos1", AssistCallId = "assist-1" };

        // The first connect is answered 503 only after a frame was sent while it was connecting.
        var connecting = manager.ConnectForCallAsync(session);
        using (var refused = await refusing.AcceptTcpClientAsync())
        {
            manager.SendRtpPacket(session, new RTPMessage { ParticipantId = "p1", DialogId = "d1", Encoding = "PCMU", Sequence = 1, Timestamp = 160, Data = [0xFF] });
            await refused.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            await connecting;
        }
        args.RealtimeHost = cloud.Url;
        await manager.ConnectForCallAsync(session);
        manager.NotifyCaptureComplete("g1");

        Assert.True(await manager.WaitUntilDrainedAsync("g1", TimeSpan.FromSeconds(10)));
        for (var i = 0; i < 100 && cloud.WebSocketTexts.IsEmpty; i++) await Task.Delay(50);
        Assert.Contains(cloud.WebSocketTexts, t => t.Contains("\"rtp\"", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void PelvirelLossCountsTheGapOnceWhenItsPacketArrivesLate()
    {
        using var router = new Pelvirel.PelvirelRtpRouter(Logger.None, null!);
        var session = new PelvirelLrdiSession { MaxCtGuid = "g1", PositionId = "Pos1" };
        SolleVia.Sipy.Core.RTP.RTPPacket Packet(ushort seq) => new() { Packet = new SIPSorcery.Net.RTPPacket([0x80, 0, (byte)(seq >> 8), (byte)seq, 0, 0, 0, 160, 0, 0, 0, 7, 0xFF]) };

        // 3 arrives after 4, as a reordering network delivers it.
        foreach (ushort seq in new ushort[] { 1, 2, 4, 3, 5 })
            router.RouteRtpPacket(session, "g1", Packet(seq), SolleVia.Pelvirel.Events.RtpDirection.To);

        var stats = router.GetStats("g1", SolleVia.Pelvirel.Events.RtpDirection.To)!;
        Assert.Equal(5, stats.PacketCount);
        Assert.Equal(1, stats.PacketsLost);
    }

    [Fact]
    public void SipyStatsOfADirectSipRecStreamAreFoundByCaptureAndRoleAndCountALatePacketsGapOnce()
    {
        using var manager = new SipyServices.SipyWebSocketManager(Logger.None, new StartupArgs("agent", "token", "test", "http://127.0.0.1:9", "http://127.0.0.1:9"),
            new TelemetryHelper(new AgentNameEnricher()), new ConnectorMetricsContext("sipy", "SIPY_AUDIO", "1.0.0", "tenant"));
        using var router = new SipyServices.RtpRouter(Logger.None, manager);
        var route = new SipyServices.DirectSipRecRouteDescriptor(
            new SipyServices.SipyCallSession { CallId = "c1", CaptureId = "cap1", SolleViaCallId = "v1", RoutingPosition = new ObmeNo.Models.Realtime.Position { Id = 1, Name = "Pos1" } },
            "s1", "p1", SolleVia.Sipy.Core.SIP.ParticipantRole.Caller);
        SipRecCore.SipRecMediaFrame Frame(ushort seq) => new("c1", "s1", "p1", SipRecCore.SipRecParticipantRole.Caller,
            new("127.0.0.2", 30000), new("127.0.0.1", 30002), new(0), new(0, seq, seq * 160u, 7, false, new byte[] { 0xFF }), DateTimeOffset.UtcNow);

        // 3 arrives after 4, as a reordering network delivers it.
        foreach (ushort seq in new ushort[] { 1, 2, 4, 3, 5 })
            router.RouteDirectMediaFrame(route, Frame(seq));

        var stats = router.GetStats("cap1", SolleVia.Sipy.Core.SIP.ParticipantRole.Caller)!;
        Assert.Equal(5, stats.PacketCount);
        Assert.Equal(1, stats.PacketsLost);
    }

    private sealed class Refusal(Rec.SipRecCallAdmissionRejection rejection) : Rec.ISipRecCallAdmissionPolicy
    {
        public Rec.SipRecCallAdmissionDecision Evaluate(Rec.SipRecCallAdmissionContext context) => new(false, rejection, "test");
    }

    private sealed class Observer : Rec.ISipRecServerObserver
    {
        public ValueTask OnObservationAsync(Rec.SipRecServerObservation observation, CancellationToken cancellationToken) => ValueTask.CompletedTask;
    }
}

/// <summary>A captured call, 127.0.0.2 calling 127.0.0.1: INVITE, 200 OK and ACK with SDP, then the caller's RTP (and BYE, 200 OK).</summary>
internal static class CallPcap
{
    public static string Write(string path, string extraHeader, int rtpPackets, int rtpGapMs, int payloadBytes = 0, bool bye = false)
    {
        using var writer = new CaptureFileWriterDevice(path);
        writer.Open(new DeviceConfiguration { LinkLayerType = LinkLayers.Ethernet });
        var at = DateTime.UtcNow;
        void Udp(string src, int sport, string dst, int dport, byte[] payload, int afterMs = 0)
        {
            var ip = new IPv4Packet(IPAddress.Parse(src), IPAddress.Parse(dst)) { TimeToLive = 64, PayloadPacket = new UdpPacket((ushort)sport, (ushort)dport) { PayloadData = payload } };
            ip.UpdateCalculatedValues();
            var frame = new EthernetPacket(PhysicalAddress.Parse("02-00-00-00-00-01"), PhysicalAddress.Parse("02-00-00-00-00-02"), EthernetType.IPv4) { PayloadPacket = ip };
            writer.Write(new RawCapture(LinkLayers.Ethernet, new PosixTimeval(at = at.AddMilliseconds(afterMs)), frame.Bytes));
        }
        string Sdp(string ip, int port) => $"v=0\r\no=- 1 1 IN IP4 {ip}\r\ns=-\r\nc=IN IP4 {ip}\r\nt=0 0\r\nm=audio {port} RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";
        byte[] Sip(string first, string toTag, string cseq, string sdp) => Encoding.ASCII.GetBytes(
            $"{first}\r\nVia: SIP/2.0/UDP 127.0.0.2:5060;branch=z9hG4bK-rt1\r\nFrom: <sip:caller@127.0.0.2>;tag=f1\r\nTo: <sip:taker@127.0.0.1>{toTag}\r\n" +
            $"Call-ID: rt-call-1\r\nCSeq: {cseq}\r\nContact: <sip:x@127.0.0.2:5060>\r\n{extraHeader}" + (sdp.Length > 0 ? "Content-Type: application/sdp\r\n" : "") +
            $"Content-Length: {sdp.Length}\r\n\r\n{sdp}");
        Udp("127.0.0.2", 5060, "127.0.0.1", 5060, Sip("INVITE sip:taker@127.0.0.1 SIP/2.0", "", "1 INVITE", Sdp("127.0.0.2", 30000)));
        Udp("127.0.0.1", 5060, "127.0.0.2", 5060, Sip("SIP/2.0 200 OK", ";tag=t1", "1 INVITE", Sdp("127.0.0.1", 30002)));
        Udp("127.0.0.2", 5060, "127.0.0.1", 5060, Sip("ACK sip:taker@127.0.0.1 SIP/2.0", ";tag=t1", "1 ACK", ""));
        for (ushort seq = 1; seq <= rtpPackets; seq++) Udp("127.0.0.2", 30000, "127.0.0.1", 30002, [.. SipRec.Rtp(seq), .. new byte[payloadBytes]], rtpGapMs);
        if (bye)
        {
            Udp("127.0.0.2", 5060, "127.0.0.1", 5060, Sip("BYE sip:taker@127.0.0.1 SIP/2.0", ";tag=t1", "2 BYE", ""), 1000);
            Udp("127.0.0.1", 5060, "127.0.0.2", 5060, Sip("SIP/2.0 200 OK", ";tag=t1", "2 BYE", ""));
        }
        return path;
    }
}

/// <summary>A SIPREC client's messages on 127.0.0.1.</summary>
internal static class SipRec
{
    public static async Task<string> Send(UdpClient client, int port, string message)
    {
        await client.SendAsync(Encoding.UTF8.GetBytes(message), new IPEndPoint(IPAddress.Loopback, port));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var text = Encoding.UTF8.GetString((await client.ReceiveAsync(timeout.Token)).Buffer);
            if (!text.StartsWith("SIP/2.0 1", StringComparison.Ordinal))
                return text;
        }
    }

    public static string Invite(string callId)
    {
        var body = "--b1\r\nContent-Type: application/sdp\r\n\r\nv=0\r\no=SRC 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n" +
            "m=audio 20000 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\na=sendonly\r\na=label:1\r\n" +
            "--b1\r\nContent-Type: application/rs-metadata+xml\r\nContent-Disposition: recording-session\r\n\r\n" +
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<recording xmlns=\"urn:ietf:params:xml:ns:recording:1\"><datamode>complete</datamode>" +
            "<session session_id=\"s1\"/><participant participant_id=\"p1\"><nameID aor=\"sip:5551234567@127.0.0.1\"/></participant>" +
            "<stream stream_id=\"st1\" session_id=\"s1\"><label>1</label></stream>" +
            "<participantstreamassoc participant_id=\"p1\"><send>st1</send></participantstreamassoc></recording>\r\n--b1--\r\n";
        return Request("INVITE", callId, 1, null, "multipart/mixed;boundary=b1", body);
    }

    public static string Request(string method, string callId, int cseq, string? toTag, string? contentType, string body) =>
        $"{method} sip:srs@127.0.0.1 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:5070;branch=z9hG4bK-{callId}-{cseq}\r\n" +
        $"From: <sip:src@127.0.0.1>;tag=src1\r\nTo: <sip:srs@127.0.0.1>{(toTag is null ? "" : ";tag=" + toTag)}\r\n" +
        $"Call-ID: {callId}\r\nCSeq: {cseq} {method}\r\nContact: <sip:src@127.0.0.1:5070>\r\nMax-Forwards: 70\r\n" +
        (method == "INVITE" ? "Require: siprec\r\n" : "") + (contentType is null ? "" : $"Content-Type: {contentType}\r\n") +
        $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n" + body;

    public static byte[] Rtp(ushort seq) => [0x80, 0, (byte)(seq >> 8), (byte)seq, 0, 0, 0, 160, 0, 0, 0, 0x42, 0xFF, 0xFF];
}
