/*
 * Shared contracts for capture delivery and archiving. They cover the outcome enums, the archive
 * phase names kept as lowercase strings, and the two factory interfaces that start archive and
 * consumer work from an endpoint, options and a delivery credential.
 */
using ObmeNo.Configuration;

namespace ObmeNo.Capture;

/// <summary>
/// Classes an archive HTTP exchange can fall into; Created is the enum default (0).
/// </summary>
internal enum ArchiveHttpOutcome
{
    Created,
    Replay,
    Accepted,
    Pending,
    ReceiptReady,
    Conflict,
    StaleGeneration,
    RangeConflict,
    HashMismatch,
    Expired,
    NotFound,
    Retryable,
    Rejected,
    Unsupported,
    Malformed,
}

/// <summary>
/// Phase names are string constants, so a stored or sent phase matches only these exact lowercase
/// values.
/// </summary>
internal static class ArchivePhase
{
    public const string Intent = "intent";
    public const string Prepared = "prepared";
    public const string Created = "created";
    public const string AwaitingReceipt = "awaiting_receipt";
    public const string ReceiptStored = "receipt_stored";
    public const string Retired = "retired";
}

public enum CaptureDeliveryOutcome
{
    Accepted,
    Retryable,
    Failed,
    Ignored,
}

internal enum CaptureLocalFailureReason
{
    KeyUnavailable,
    Undecryptable,
    UnsupportedFormat,
}

public interface IManagedCaptureArchiveFactory
{
    /// <summary>
    /// The report callback is typed as object, so the caller must accept whatever values the
    /// implementation passes to it.
    /// </summary>
    Task RunAsync(
        CaptureEndpointOptions endpoint,
        CaptureIngestionOptions options,
        ManagedCaptureDeliveryCredential resolver,
        ManagedCaptureDefinition definition,
        string connectionsOrigin,
        ArchiveWakeSignal wake,
        Action<object> report,
        CancellationToken ct);
}

public interface IManagedCaptureConsumerFactory
{
    Task RunAsync(
        CaptureEndpointOptions endpoint,
        CaptureIngestionOptions options,
        ManagedCaptureDeliveryCredential resolver,
        CaptureHealthEvidence evidence,
        CancellationToken ct);
}
