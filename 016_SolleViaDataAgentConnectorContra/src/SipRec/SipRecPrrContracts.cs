/*
 * Extends drainable SIPREC subscriptions so each pending PRR record can be accepted or rejected;
 * the call-ownership variant adds lookups of owned call routes and a check of route retention.
 */
namespace SolleVia.DataAgent.ConnectorContracts.SipRec;

public interface ISipRecPrrReservationSubscription : ISipRecIngressDrainableSubscription, IAsyncDisposable
{
    bool AcceptPendingPrr(SipRecPrrRecord record);

    bool RejectPendingPrr(SipRecPrrRecord record);
}

public interface ISipRecIngressCallOwnershipSubscription : ISipRecPrrReservationSubscription, IAsyncDisposable
{
    SipRecOwnedCallRoute GetOwnedCallRoute(string callId);

    SipRecOwnedCallRoute GetDeliveredPrrRoute(SipRecPrrRecord record);

    bool IsCallRouteRetained(string routeId);
}
