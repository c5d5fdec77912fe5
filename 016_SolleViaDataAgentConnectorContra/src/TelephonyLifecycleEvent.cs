namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// A single, unified lifecycle event from a telephony provider.
/// </summary>
public sealed record TelephonyLifecycleEvent(
    TelephonyLifecycleEventKind Kind,
    string ProviderInstanceId,
    string ProviderGenerationId,
    string? SolleViaCallId,
    string? ReferenceCallId,
    string? CaptureId,
    long? PositionId,
    string ProviderName,
    ILocationProviderDeliveryContext DeliveryContext,
    DateTimeOffset OccurredAtUtc,
    string? EndReason = null);
