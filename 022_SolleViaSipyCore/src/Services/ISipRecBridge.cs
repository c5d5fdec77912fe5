/*
 * Declares what a SipRec bridge publish reports (target subscribers, whether a route was created,
 * capacity overflow) and the options a subscriber registers with, whose capacity defaults to
 * 100000.
 */
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace SolleVia.Sipy.Core.Services;

public readonly record struct SipRecBridgePublishResult(
    int TargetSubscriberCount,
    IReadOnlyList<string> TargetSubscriberIds,
    bool RouteCreated,
    bool RouteCapacityExceeded);

public sealed record SipRecBridgeSubscriptionOptions(
    string SubscriberId,
    Func<SipRecTenantRouting, bool> TenantRoutingFilter,
    Action<SipRecBridgeSubscriberOverload>? OnOverload = null,
    int Capacity = 100000);
