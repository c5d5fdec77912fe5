/*
 * Carries one spooled recording to delivery: its identity, metadata, spool file path and payload
 * length. It also holds optional callbacks and frozen encoded values, all defaulting to null.
 */
using System.Threading;
using System.Threading.Tasks;
using SolleVia.Capture.Delivery.Grpc;
using ObmeNo.Capture;

namespace ObmeNo.Capture;

/// <summary>
/// Callers check each optional callback for null before invoking it, since any of them may be left
/// out.
/// </summary>
public sealed record CaptureRecordingEnvelope(
    string CaptureInstanceId,
    string RecordingId,
    RecordingMetadataProto Metadata,
    string SpoolFilePath,
    long PayloadLength,
    bool Undecryptable,
    Guid? ManagedConnectionId,
    Func<CancellationToken, Task<bool>>? TryReserveHttpAttemptAsync = null,
    string? TranscriptionProfileId = null,
    Func<string, CancellationToken, Task>? RememberRepresentationAsync = null,
    string? FrozenConnectionsBaseUrl = null,
    string? FrozenEncodedProfileJson = null,
    string? FrozenEncodedRepresentationJson = null,
    Func<string, string, CancellationToken, Task>? RememberEncodedRecoveryAsync = null);
