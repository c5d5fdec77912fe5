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
/// One replay of sipy-calls.pcap (made with sipp on lo: an answered call with RTP both ways, then a
/// call rejected with 486) through the SIPY_AUDIO connector that ConnectorManager creates from the
/// cloud's definition, with the telephony buffer on. Needs libpcap, not root.
/// </summary>
public sealed class SipyReplayRun : IAsyncLifetime
{
    public string BufferDirectory { get; } = Directory.CreateTempSubdirectory("obmeno-sipy-buffer-").FullName;
    public SipyTestCloud Cloud { get; private set; } = null!;
    public SipyAgentHost Host { get; private set; } = null!;
    public JsonElement[] Cdrs { get; private set; } = [];

    private static string Pcap([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "sipy-calls.pcap");

    public async Task InitializeAsync()
    {
        Cloud = new SipyTestCloud(JsonNode.Parse($$"""
            [{"ConnectorId":11,"AttributeKey":"Telephony:Buffer:Enabled","TypeName":"bool","Caption":"b","Value":"true"},
             {"ConnectorId":11,"AttributeKey":"Telephony:Buffer:Directory","TypeName":"string","Caption":"d","Value":"{{BufferDirectory}}"}]
            """)!.AsArray());
        Host = new SipyAgentHost(Cloud, $"sipy-test/pcapFile={Pcap()}");
        Host.CreateClient();
        await Cloud.WaitUntil(() => Cloud.Bodies("PATCH /u/agent/call/").Length == 2);
        Cdrs = Cloud.Bodies("PATCH /u/agent/call/").Select(b => JsonDocument.Parse(b).RootElement).ToArray();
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
        Assert.Equal(2, run.Cloud.Bodies("POST /u/agent/call/register").Length);
        var started = JsonDocument.Parse(Assert.Single(run.Cloud.Bodies("POST /u/agent/call"))).RootElement;
        Assert.Equal(1, started.GetProperty("PositionId").GetInt32());

        var frames = run.Cloud.Frames.Select(f => JsonDocument.Parse(f.Frame).RootElement).ToArray();
        var rtp = frames.Where(f => f.TryGetProperty("Type", out var t) && t.GetString() == "rtp").ToArray();
        Assert.Equal(6, rtp.Length);
        Assert.Equal(2, rtp.Select(f => f.GetProperty("ParticipantId").GetString()).Distinct().Count());
        Assert.All(rtp, f => Assert.Equal("G711A", f.GetProperty("Encoding").GetString()));
        Assert.Contains(frames, f => f.TryGetProperty("type", out var t) && t.GetString() == "heartbeat");

        // Dialogs are grouped by Call-ID: two calls, the answered one completed, the rejected one missed.
        var byStatus = run.Cdrs.ToDictionary(c => c.GetProperty("CallStatus").GetString()!, c => c);
        Assert.Equal(["COMPLETED", "MISSED"], byStatus.Keys.Order());
        Assert.InRange(byStatus["COMPLETED"].GetProperty("CallDurationMs").GetInt32(), 595, 615);
        Assert.Equal(JsonValueKind.Null, byStatus["MISSED"].GetProperty("CallAnsweredAt").ValueKind);
        Assert.NotEqual(byStatus["COMPLETED"].GetProperty("CallId").GetString(), byStatus["MISSED"].GetProperty("CallId").GetString());
    }

    [Fact]
    public void TelephonyBuffer_FinalizesTheAnsweredCallsAudio()
    {
        var meta = Directory.GetFiles(run.BufferDirectory, "*.meta.json", SearchOption.AllDirectories)
            .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
            .Single(m => m.GetProperty("FrameCount").GetInt32() > 0);

        Assert.Equal("Finalized", meta.GetProperty("State").GetString());
        Assert.Equal(6, meta.GetProperty("FrameCount").GetInt32());
        Assert.Equal("G711A", meta.GetProperty("Codec").GetString());
        var frames = Directory.GetFiles(run.BufferDirectory, meta.GetProperty("FramesFileName").GetString()!, SearchOption.AllDirectories);
        Assert.Equal(meta.GetProperty("SizeBytes").GetInt64(), new FileInfo(Assert.Single(frames)).Length);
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
