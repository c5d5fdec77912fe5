/*
 * A delivery attempt's result: an outcome, an optional reason and whether an HTTP request was
 * made. Each factory fixes the outcome. Only Accepted defaults httpAttempted to true. The
 * init-only extras are set with an object initializer or a with-expression.
 */
using ObmeNo.Capture;
namespace ObmeNo.Capture;
public sealed record CaptureDeliveryResult(CaptureDeliveryOutcome Outcome, string? Reason, bool HttpAttempted = false)
{
    /// <summary>
    /// True for Accepted alone, so Retryable, Failed and Ignored all count as unconfirmed.
    /// </summary>
    public bool Confirmed => Outcome == CaptureDeliveryOutcome.Accepted;
    public DateTimeOffset? RetryAfterUtc { get; init; }
    internal long HealthAttemptSequence { get; init; }
    internal CaptureLocalFailureReason? LocalFailureReason { get; init; }

    public static CaptureDeliveryResult Accepted(string? reason = null, bool httpAttempted = true)
        => new(CaptureDeliveryOutcome.Accepted, reason, httpAttempted);
    public static CaptureDeliveryResult Retryable(string? reason = null, bool httpAttempted = false)
        => new(CaptureDeliveryOutcome.Retryable, reason, httpAttempted);
    public static CaptureDeliveryResult Failed(string? reason = null, bool httpAttempted = false)
        => new(CaptureDeliveryOutcome.Failed, reason, httpAttempted);
    public static CaptureDeliveryResult Ignored(string? reason = null, bool httpAttempted = false)
        => new(CaptureDeliveryOutcome.Ignored, reason, httpAttempted);
}
