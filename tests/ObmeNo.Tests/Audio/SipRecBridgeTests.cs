using System.Net;
using ObmeNo.Connectors.SIPREC;
using System.Threading.Channels;
using Serilog.Core;
using Xunit;
using Rec = SolleVia.SipRec.Core.Server;
using Ingress = SolleVia.DataAgent.ConnectorContracts.SipRec;

namespace ObmeNo.Tests.Audio;

/// <summary>A SIPREC server's call events through the core bridge to the ingress router.</summary>
public sealed class SipRecBridgeTests
{
    [Fact]
    public async Task CallEventsReachTheSubscriberInTheContractsVocabulary()
    {
        var router = new RecordingRouter();
        using var observer = new SipRecCoreBridgeObserver(router, Logger.None, SiprecDirectBridgeMetricsContext.Unknown);
        var at = DateTimeOffset.UtcNow;
        var call = new Rec.SipRecCallSnapshot("call-1", at, Rec.SipRecMetadataCompleteness.Complete,
            [new Rec.SipRecCallParticipant("p-taker", Rec.SipRecParticipantRole.CallTaker)],
            signaling: new Rec.SipRecSignalingInfo(IPAddress.Loopback, 5070, IPAddress.Loopback, 5060));

        await observer.OnObservationAsync(new Rec.SipRecCallOpened(call, at), default);
        await observer.OnObservationAsync(new Rec.SipRecCallUpdated(call, 2, at, Rec.SipRecCallUpdateKind.MetadataChanged), default);
        await observer.OnObservationAsync(new Rec.SipRecCallEnded(call, 3, at, Rec.SipRecCallEndReason.Bye), default);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var received = new List<Ingress.SipRecIngressMessage>();
        await foreach (var message in router.Published.Reader.ReadAllAsync(cts.Token))
        {
            received.Add(message);
            if (message is Ingress.SipRecCallEnded) break;
        }

        var opened = Assert.IsType<Ingress.SipRecCallOpened>(received[0]);
        Assert.Equal(Ingress.SipRecMetadataMode.Complete, opened.Call.MetadataMode);
        Assert.Equal(Ingress.SipRecParticipantRole.CallTaker, Assert.Single(opened.Call.Participants).Role);
        Assert.Equal(Ingress.SipRecCallUpdateKind.MetadataEnriched, Assert.IsType<Ingress.SipRecCallUpdated>(received[1]).UpdateKind);
        Assert.Equal(Ingress.SipRecCallEndReason.Bye, Assert.IsType<Ingress.SipRecCallEnded>(received[2]).Reason);
    }

    /// <summary>A call opening for a PRR reservation reaches the owner listed after one that is draining.</summary>
    [Fact]
    public async Task CallOpenedForAReservedPrrReachesTheOwnerListedAfterADrainingOne()
    {
        await using var router = new ObmeNo.Core.Capabilities.SipRecIngressRouter();
        Ingress.ISipRecIngressSubscription Feed(string provider, Ingress.SipRecIngressSubscriptionKind kind) => router.Subscribe(new Ingress.SipRecIngressSubscriptionOptions(
            $"{provider}-{kind}", provider, provider + "1", SolleVia.DataAgent.ConnectorContracts.ConnectorGenerationState.Active, kind, _ => true));
        var draining = (Ingress.ISipRecIngressDrainableSubscription)Feed("a", Ingress.SipRecIngressSubscriptionKind.Media);
        Feed("a", Ingress.SipRecIngressSubscriptionKind.Prr);
        Feed("b", Ingress.SipRecIngressSubscriptionKind.Media);
        Feed("b", Ingress.SipRecIngressSubscriptionKind.Prr);
        var at = DateTimeOffset.UtcNow;
        await router.PublishAsync(new Ingress.SipRecPrrRecord("CNC1_x", "x", "CNC1", "{}", at));
        draining.CompleteAfterQueuedMessages();

        var opened = await router.PublishAsync(new Ingress.SipRecCallOpened(new Ingress.SipRecCallSnapshot("call-1", at,
            new Ingress.SipRecTenantRouting("127.0.0.1", 5060, null, "CNC1"), Ingress.SipRecMetadataMode.Complete,
            [new("p-taker", Ingress.SipRecParticipantRole.CallTaker)], xCallId: "x"), at));

        Assert.Equal(["b-Media"], opened.TargetSubscriberIds);
    }

    private sealed class RecordingRouter : Ingress.ISipRecIngressRouter
    {
        public Channel<Ingress.SipRecIngressMessage> Published { get; } = Channel.CreateUnbounded<Ingress.SipRecIngressMessage>();

        public Ingress.ISipRecIngressSubscription Subscribe(Ingress.SipRecIngressSubscriptionOptions options) => throw new NotSupportedException();

        public ValueTask<Ingress.SipRecIngressPublishResult> PublishAsync(Ingress.SipRecIngressMessage message, CancellationToken cancellationToken = default)
        {
            Published.Writer.TryWrite(message);
            return ValueTask.FromResult(new Ingress.SipRecIngressPublishResult(1, ["s1"], message is Ingress.SipRecCallOpened, false, Ingress.SipRecIngressPublishRejectionReason.None));
        }
    }
}
