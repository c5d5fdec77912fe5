using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Core;
using ObmeNo.Tests.Core;
using Xunit;

namespace ObmeNo.Tests.Sipy;

/// <summary>
/// One replay of sipy-calls.pcap (made with sipp on lo: an answered call with RTP both ways, a call
/// rejected with 486, then a SIPREC session carrying a NENA call id) through the SIPY_AUDIO connector
/// that ConnectorManager creates from the cloud's definition, with the telephony buffer and the i3
/// listener on; an i3 StartCall for that NENA call id is POSTed as the replay starts. Needs libpcap, not root.
/// </summary>
public sealed class SipyReplayRun : IAsyncLifetime
{
    public string BufferDirectory { get; } = Directory.CreateTempSubdirectory("obmeno-sipy-buffer-").FullName;
    public SipyTestCloud Cloud { get; private set; } = null!;
    public SipyAgentHost Host { get; private set; } = null!;
    public JsonElement[] Cdrs { get; private set; } = [];
    private static readonly int I3Port = FreePort();

    private static int FreePort()
    {
        using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string Pcap([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "sipy-calls.pcap");

    public async Task InitializeAsync()
    {
        Cloud = new SipyTestCloud(JsonNode.Parse($$"""
            [{"ConnectorId":11,"AttributeKey":"Telephony:Buffer:Enabled","TypeName":"bool","Caption":"b","Value":"true"},
             {"ConnectorId":11,"AttributeKey":"Telephony:Buffer:Directory","TypeName":"string","Caption":"d","Value":"{{BufferDirectory}}"},
             {"ConnectorId":11,"AttributeKey":"Sipy:Sip:EnableSipRec","TypeName":"bool","Caption":"s","Value":"true"},
             {"ConnectorId":11,"AttributeKey":"Sipy:I3:Enabled","TypeName":"bool","Caption":"i","Value":"true"},
             {"ConnectorId":11,"AttributeKey":"Sipy:I3:ListenAddress","TypeName":"string","Caption":"a","Value":"127.0.0.1"},
             {"ConnectorId":11,"AttributeKey":"Sipy:I3:Port","TypeName":"string","Caption":"p","Value":"{{I3Port}}"}]
            """)!.AsArray());
        Host = new SipyAgentHost(Cloud, $"sipy-test/pcapFile={Pcap()}");
        Host.CreateClient();
        using var i3 = new HttpClient();
        for (var i = 0; i < 100 && !await Post(i3); i++)
            await Task.Delay(100);
        await Cloud.WaitUntil(() => Cloud.Bodies("PATCH /u/agent/call/").Length == 3);
        Cdrs = Cloud.Bodies("PATCH /u/agent/call/").Select(b => JsonDocument.Parse(b).RootElement)
            .OrderBy(c => c.GetProperty("CallStartedAt").GetDateTime()).ToArray();
    }

    private async Task<bool> Post(HttpClient i3)
    {
        try
        {
            var logEvent = "<LogEvent xmlns=\"urn:nena:xml:ns:LoggingDataTypes\"><eventType>StartCall</eventType>"
                + "<callIdentifier>urn:nena:callid:sipy-i3-1:psap.example</callIdentifier><ani>2025550100</ani>"
                + "<callerName>Test Caller</callerName><workstation>Pos1</workstation></LogEvent>";
            return (await i3.PostAsync($"http://127.0.0.1:{I3Port}/", new StringContent(logEvent))).IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await Cloud.DisposeAsync();
    }
}

[Collection(nameof(AgentHost))]
public sealed class SipyConnectorJobTests(SipyReplayRun run) : IClassFixture<SipyReplayRun>
{
    [Fact]
    public void PcapReplay_RegistersStreamsAndPatchesEachCallOfTheCapture()
    {
        Assert.Equal(3, run.Cloud.Bodies("POST /u/agent/call/register").Length);
        Assert.All(run.Cloud.Bodies("POST /u/agent/call"), body => Assert.Equal(1, JsonDocument.Parse(body).RootElement.GetProperty("PositionId").GetInt32()));
        Assert.Equal(2, run.Cloud.Bodies("POST /u/agent/call").Length);

        var frames = run.Cloud.Frames.Select(f => (f.CallId, Frame: JsonDocument.Parse(f.Frame).RootElement)).ToArray();
        var rtp = frames.Where(f => f.Frame.TryGetProperty("Type", out var t) && t.GetString() == "rtp").ToArray();
        var answered = rtp.GroupBy(f => f.CallId).Single(g => g.Count() == 6);
        Assert.Equal(2, answered.Select(f => f.Frame.GetProperty("ParticipantId").GetString()).Distinct().Count());
        Assert.Equal(9, rtp.Length);
        Assert.All(rtp, f => Assert.Equal("G711A", f.Frame.GetProperty("Encoding").GetString()));
        Assert.Contains(frames, f => f.Frame.TryGetProperty("type", out var t) && t.GetString() == "heartbeat");

        // Dialogs are grouped by Call-ID: the answered call completed, the rejected one missed.
        Assert.Equal(["COMPLETED", "MISSED", "COMPLETED"], run.Cdrs.Select(c => c.GetProperty("CallStatus").GetString()));
        Assert.InRange(run.Cdrs[0].GetProperty("CallDurationMs").GetInt32(), 595, 615);
        Assert.Equal(JsonValueKind.Null, run.Cdrs[1].GetProperty("CallAnsweredAt").ValueKind);
        Assert.Equal(3, run.Cdrs.Select(c => c.GetProperty("CallId").GetString()).Distinct().Count());
    }

    /// <summary>The i3 StartCall reaches the SIPREC session of its NENA call id and names its caller.</summary>
    [Fact]
    public void I3Event_IsCorrelatedToTheSipRecCallByItsNenaCallId()
    {
        var caller = Assert.Single(run.Cdrs[2].GetProperty("Participants").EnumerateArray());

        Assert.Equal("Test Caller", caller.GetProperty("DisplayName").GetString());
        Assert.Equal("2025550100", run.Cdrs[2].GetProperty("AniNumber").GetString());
    }

    [Fact]
    public void TelephonyBuffer_FinalizesTheAnsweredCallsAudio()
    {
        var metas = Directory.GetFiles(run.BufferDirectory, "*.meta.json", SearchOption.AllDirectories)
            .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
            .Where(m => m.GetProperty("FrameCount").GetInt32() > 0).ToArray();

        Assert.Equal([3, 6], metas.Select(m => m.GetProperty("FrameCount").GetInt32()).Order());
        Assert.All(metas, meta =>
        {
            Assert.Equal("Finalized", meta.GetProperty("State").GetString());
            Assert.Equal("G711A", meta.GetProperty("Codec").GetString());
            var frames = Directory.GetFiles(run.BufferDirectory, meta.GetProperty("FramesFileName").GetString()!, SearchOption.AllDirectories);
            Assert.Equal(meta.GetProperty("SizeBytes").GetInt64(), new FileInfo(Assert.Single(frames)).Length);
        });
    }

    [Fact]
    public async Task SipyConnectorsLists_TheRunningConnector()
    {
        var list = await run.Host.CreateClient().GetFromJsonAsync<JsonElement>("/api/sipyconnectors");

        var item = Assert.Single(list.EnumerateArray());
        Assert.Equal("sipy-test", item.GetProperty("name").GetString());
        Assert.True(item.GetProperty("isActive").GetBoolean());
    }

    /// <summary>The takeover answer: success, or the status with the body's code (read case-insensitively).</summary>
    [Theory]
    [InlineData("call-1", HttpStatusCode.OK, true, null)]
    [InlineData("owned", HttpStatusCode.Conflict, false, "CALL_OWNED_BY_OTHER_AGENT")]
    public async Task OwnershipTakeover_AnswersStatusAndCode(string callId, HttpStatusCode status, bool success, string? code)
    {
        using var scope = run.Host.Services.CreateScope();
        var appConnect = scope.ServiceProvider.GetRequiredService<AppConnectService>();

        var result = await appConnect.RequestCallOwnershipTakeoverAsync("sipy-conn", callId);

        Assert.Equal((status, success, code), (result.StatusCode, result.IsSuccess, result.Code));
    }

    [Theory]
    [InlineData("{\"CODE\":\"STALE\"}", "STALE")]
    [InlineData("not json", null)]
    [InlineData("", null)]
    public void OwnershipTakeover_ErrorCodeIsReadFromTheBodyOrNull(string body, string? code)
        => Assert.Equal(code, AppConnectService.ParseCallOwnershipTakeoverErrorCode(body));
}

/// <summary>
/// sipy-busy.pcap (sipp on lo): one call answered 100 Trying, then 486 Busy Here with no ringing before it; an
/// OPTIONS a second later keeps the refusal off the end of the replay.
/// </summary>
[Collection(nameof(AgentHost))]
public sealed class SipyRefusedCallTests
{
    private static string Pcap([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "sipy-busy.pcap");

    [Fact]
    public async Task CallRefusedBeforeRinging_IsRegisteredAndGetsAMissedCdr()
    {
        await using var cloud = new SipyTestCloud([]);
        await using var host = new SipyAgentHost(cloud, $"sipy-test/pcapFile={Pcap()}");
        host.CreateClient();
        await cloud.WaitUntil(() => cloud.Bodies("PATCH /u/agent/call/").Length == 1);

        Assert.Single(cloud.Bodies("POST /u/agent/call/register"));
        var cdr = JsonDocument.Parse(Assert.Single(cloud.Bodies("PATCH /u/agent/call/"))).RootElement;
        Assert.Equal(("1-9074@127.0.0.1", "MISSED"), (cdr.GetProperty("CallId").GetString(), cdr.GetProperty("CallStatus").GetString()));
    }
}
