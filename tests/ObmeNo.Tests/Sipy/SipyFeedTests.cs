using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Connectors.SIPY;
using ObmeNo.Connectors.SIPY.OpenScapeCsta;
using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Core;
using ObmeNo.Tests.Core;
using SolleVia.OpenScape.Csta;
using Xunit;

namespace ObmeNo.Tests.Sipy;

/// <summary>
/// One replay of sipy-feeds.pcap (made on lo: a sipp call, and meanwhile a Viper console feed on TCP 5185
/// parking a trunk channel and reporting it abandoned, and an OpenScape CSTA feed on TCP 5186 joining a
/// recorder to call C100 between 5551234 and 2001) through the connector ConnectorManager creates.
/// </summary>
public sealed class SipyFeedRun : IAsyncLifetime
{
    public SipyTestCloud Cloud { get; private set; } = null!;
    public SipyAgentHost Host { get; private set; } = null!;
    public SipyServiceConnector Connector { get; private set; } = null!;

    private static string Pcap([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "sipy-feeds.pcap");

    public async Task InitializeAsync()
    {
        Cloud = new SipyTestCloud(JsonNode.Parse("""
            [{"ConnectorId":11,"AttributeKey":"Sipy:ConsoleFeed:Type","TypeName":"string","Caption":"t","Value":"viper"},
             {"ConnectorId":11,"AttributeKey":"Sipy:ConsoleFeed:ServerIpAddresses","TypeName":"string","Caption":"s","Value":"127.0.0.1"},
             {"ConnectorId":11,"AttributeKey":"Sipy:ConsoleFeed:Port","TypeName":"string","Caption":"p","Value":"5185"},
             {"ConnectorId":11,"AttributeKey":"Sipy:Wire:MetadataProvider","TypeName":"string","Caption":"m","Value":"openscape_csta"},
             {"ConnectorId":11,"AttributeKey":"Sipy:OpenScapeCsta:Port","TypeName":"string","Caption":"c","Value":"5186"},
             {"ConnectorId":11,"AttributeKey":"Sipy:OpenScapeCsta:PositionIdentifier","TypeName":"string","Caption":"i","Value":"subscriber_number"}]
            """)!.AsArray());
        Host = new SipyAgentHost(Cloud, $"sipy-test/pcapFile={Pcap()}");
        Host.CreateClient();
        await Cloud.WaitUntil(() => Cloud.Bodies("PATCH /u/agent/call/").Length == 1);
        Connector = Host.Services.GetRequiredService<ConnectorManager>().GetSipyConnectorByName("sipy-test")!;
    }

    public T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await Cloud.DisposeAsync();
    }
}

[Collection(nameof(AgentHost))]
public sealed class SipyFeedTests(SipyFeedRun run) : IClassFixture<SipyFeedRun>
{
    [Fact]
    public void ViperConsoleFeed_SniffedFromTcp_EndsTheAbandonedPark()
    {
        var tracker = run.Field<ViperParkTracker>(run.Connector, "_viperParkTracker");

        Assert.Equal((0, 1), (tracker.OpenParkCount, tracker.EndedParkCount));
    }

    [Fact]
    public void OpenScapeCstaFeed_SniffedFromTcp_BuildsTheRecordedCall()
    {
        var adapter = run.Field<OpenScapeCstaAdapter>(run.Connector, "_openScapeAdapter");

        Assert.True(run.Field<OpenScapeCstaProcessor>(adapter, "_processor").TryGetCall("C100", out var call));
        Assert.Equal(("R100", "5551234", "2001", "2001"),
            (call!.ProviderRecordingCallId, call.RecordingSourceNumber, call.RecordingDestinationNumber, call.AgentExtension));
        // The call data reached the metadata provider's correlator, which retired C100 when the SIP call
        // ended (the replay's old capture times keep the two from matching).
        var metadata = run.Field<OpenScapeCstaCallMetadataProvider>(run.Connector, "_openScapeMetadata");
        var retired = run.Field<OpenScapeCstaCallCorrelator>(metadata, "_correlator").GetSafetyGuardCounts();
        Assert.Equal((1, 1), (retired.ProviderTombstones, retired.CaptureTombstones));
    }
}
