/*
 * Immutable health snapshot for one capture source: diagnostic key, scope, state, identifiers and
 * timestamps.
 */
namespace ObmeNo.Capture;

internal sealed record CaptureHealthSource(string DiagnosticKey, string EvidenceScope,
    string? Vendor, string? SourceId, string? ChannelId, string State, string? Reason,
    DateTimeOffset? ObservedAt, DateTimeOffset? LastSampleAt, DateTimeOffset? LastRecordingFinalizedAt);
