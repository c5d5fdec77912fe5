using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObmeNo.Tests.Core;
using Xunit;

namespace ObmeNo.Tests.Sipy;

/// <summary>
/// sipy-calls.pcap replayed with the telephony buffer on while the cloud drops each call's first
/// websocket after its heartbeat and two RTP frames. Needs libpcap, not root.
/// </summary>
[Collection(nameof(AgentHost))]
public sealed class SipyRecoveryTests
{
    private static string Pcap([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "sipy-calls.pcap");

    [Fact]
    public async Task DroppedCallWebSocket_IsTakenOverAndReplaysTheBufferedFrames()
    {
        var buffer = Directory.CreateTempSubdirectory("obmeno-sipy-recovery-").FullName;
        await using var cloud = new SipyTestCloud(JsonNode.Parse($$"""
            [{"ConnectorId":11,"AttributeKey":"Telephony:Buffer:Enabled","TypeName":"bool","Caption":"b","Value":"true"},
             {"ConnectorId":11,"AttributeKey":"Telephony:Buffer:Directory","TypeName":"string","Caption":"d","Value":"{{buffer}}"}]
            """)!.AsArray(), dropSocketAfter: 3);
        await using var host = new SipyAgentHost(cloud, $"sipy-test/pcapFile={Pcap()}");
        host.CreateClient();
        await cloud.WaitUntil(() => cloud.Bodies("PATCH /u/agent/call/").Length == 3);

        // The answered call (three frames each way) replays all six from the buffer, in one batch a participant.
        var answered = cloud.Frames.GroupBy(f => f.CallId).Select(g => (CallId: g.Key, Replayed: g.Where(f => f.Frame.Contains("rtp_batch"))
            .SelectMany(f => JsonDocument.Parse(f.Frame).RootElement.GetProperty("frames").EnumerateArray()).ToArray()))
            .Single(c => c.Replayed.Length == 6);
        var replayed = answered.Replayed;

        Assert.Single(cloud.Bodies($"POST /u/agent/call/{answered.CallId}/reconnect"));
        Assert.Equal(6, replayed.Length);
        Assert.All(replayed, frame => Assert.Equal(240, frame.GetProperty("payloadLength").GetInt32()));
    }
}
