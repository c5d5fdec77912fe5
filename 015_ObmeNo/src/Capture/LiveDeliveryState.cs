/*
 * Immutable records hold per-recording delivery progress and a terminal outcome tagged with a
 * generation, and an exception marks delivery owned elsewhere.
 */
namespace ObmeNo.Capture;

internal sealed record LiveDeliveryState(int HttpAttempts, DateTimeOffset NextAttemptUtc, string? TerminalDisposition, string? TerminalReason, bool HttpAttemptInFlight = false, bool HttpAttemptRecoveryPending = false, string? HttpAttemptOwnerId = null, bool RoutingSelected = false, string? TranscriptionProfileId = null, int? ConnectorId = null, long? TenantId = null, Guid? ManagedConnectionId = null, byte[]? Metadata = null, int RetryFailures = 0, long Generation = 0, DateTimeOffset? DeadlineUtc = null, string? ProvenanceId = null, bool Acknowledged = false, string? EncodedRepresentationJson = null, string? ConnectionsBaseUrl = null, string? EncodedProfileJson = null)
{
    /// <summary>
    /// Starting state: zero attempts, next attempt at MinValue so any real time is already past it,
    /// no terminal outcome, other members defaulted.
    /// </summary>
    public static LiveDeliveryState Initial { get; } = new(0, DateTimeOffset.MinValue, null, null);
}

internal sealed record LiveDeliveryTerminalIntent(string RecordingId, string Disposition, string Reason, long Generation = 0);
/// <summary>
/// Thrown with a fixed message when another connector owns the delivery.
/// </summary>
public sealed class LiveDeliveryOwnershipException : InvalidOperationException
{
    public LiveDeliveryOwnershipException() : base("Recording delivery belongs to another connector.") { }
}
