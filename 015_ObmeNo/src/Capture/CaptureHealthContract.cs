/*
 * Declares two sealed positional records for capture health reporting: a session with its ID,
 * issue time and report interval, and a report that carries the same kind of SessionId.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ObmeNo.Capture
{
    /// <summary>
    /// Equality compares all three values, and ReportIntervalSeconds has no range check here.
    /// </summary>
    internal sealed record CaptureHealthSession(Guid SessionId, DateTimeOffset IssuedAt, int ReportIntervalSeconds);

    /// <summary>
    /// Only the last five parameters default to null; earlier nullable ones must still be passed,
    /// even as null.
    /// </summary>
    internal sealed record CaptureHealthReport(
        int SchemaVersion,
        Guid SessionId,
        long Sequence,
        Guid CaptureInstanceId,
        DateTimeOffset EventAt,
        string LinkState,
        CaptureHealthSource[] Sources,
        DateTimeOffset? LastRecordingFetchedAt,
        DateTimeOffset? LastHttpAttemptAt,
        string? LastHttpOutcome,
        int? PendingCount,
        long? ErrorCount,
        string? LastLocalFailureReason = null,
        DateTimeOffset? LastLocalFailureAt = null,
        string? CaptureReleaseVersion = null,
        DateTimeOffset? CaptureVersionObservedAt = null,
        string? DataAgentReleaseVersion = null);
}
