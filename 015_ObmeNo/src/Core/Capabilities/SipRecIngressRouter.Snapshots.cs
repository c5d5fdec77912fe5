/*
 * Immutable records carry counts for a SIP recording ingress router: per-subscriber state,
 * router-wide route totals, and per-generation activity with its last accepted media time.
 */
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
 
namespace ObmeNo.Core.Capabilities;
 
internal sealed record SipRecIngressSubscriberSnapshot(
  string SubscriberId,
  string ProviderInstanceId,
  string ProviderGenerationId,
  ConnectorGenerationState GenerationState,
  SipRecIngressSubscriptionKind SubscriptionKind,
  int QueuedMessageCount,
  int OwnedCallRouteCount,
  int InFlightCallbackCount);
 
/// <summary>
/// Subscribers compares by reference, so two equal-looking router snapshots with separate lists are
/// unequal.
/// </summary>
internal sealed record SipRecIngressRouterSnapshot(
  IReadOnlyList<SipRecIngressSubscriberSnapshot> Subscribers,
  int CallRouteCount,
  int CorrelationRouteCount,
  int RetiredCorrelationCount);
 
/// <summary>
/// Record value equality applies here because every field is a value type.
/// </summary>
internal sealed record SipRecGenerationWorkSnapshot(
  int ActiveCallRouteCount,
  int QueuedMessageCount,
  DateTimeOffset LastAcceptedMediaAt);
