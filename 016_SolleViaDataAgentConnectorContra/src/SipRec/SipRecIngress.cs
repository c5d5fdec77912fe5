/*
 * Declares the data shapes for recording-ingress fanout: each subscriber's registration options,
 * an owned call route, and the outcome of publishing to subscribers, including rejection and
 * route-capacity flags.
 */
namespace SolleVia.DataAgent.ConnectorContracts.SipRec;

/// <summary>Options registered for one recording-ingress subscriber.</summary>
public sealed record SipRecIngressSubscriptionOptions(
	string? SubscriberId,
	string ProviderInstanceId,
	string ProviderGenerationId,
	ConnectorGenerationState GenerationState,
	SipRecIngressSubscriptionKind SubscriptionKind,
	Func<SipRecTenantRouting, bool> TenantRoutingFilter,
	Action<SipRecIngressSubscriberOverload>? OnOverload = null,
	int Capacity = ISipRecIngressRouter.DefaultSubscriberCapacity);

/// <summary>
/// Pairs a route ID with a call ID; as a positional record, two instances are equal when both
/// values match.
/// </summary>
public sealed record SipRecOwnedCallRoute(string RouteId, string CallId);

/// <summary>Outcome of fanout to registered subscribers.</summary>
public readonly record struct SipRecIngressPublishResult(
	int TargetSubscriberCount,
	IReadOnlyList<string> TargetSubscriberIds,
	bool RouteCreated,
	bool RouteCapacityExceeded,
	SipRecIngressPublishRejectionReason RejectionReason);
