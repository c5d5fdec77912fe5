using System;

namespace SolleVia.Sipy.Core.SIP.Transfer;

/// <summary>
/// A detected fan-out correlation candidate pending confirmation.
/// Created when a new INVITE's correlation header matches an existing active call.
/// Confirmed (or cancelled) when the resulting dialog reaches Calling state.
///
/// A candidate is a proto-transfer: we've seen the correlation but haven't
/// confirmed the new dialog is actually established. This distinguishes PBX
/// fan-out transfers from PBX line swaps or forks where the transfer is cancelled.
/// </summary>
public sealed record TransferCandidate(
    string CorrelationKey,            // The matched header:value string
    string OriginalCallCaptureId,     // The captureId of the original call
    string OriginalExtension,         // From the new INVITE's From field, or the original call's extension
    string TargetExtension,           // From INVITE To field of the new dialog
    string NewDialogCallId,           // SIP Call-ID of the new dialog we're waiting on
    DateTimeOffset DetectedAt);       // When the correlation was first detected
