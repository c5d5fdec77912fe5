using System;

namespace SolleVia.Sipy.Core.SIP.Transfer;

/// <summary>
/// A confirmed PBX fan-out transfer. Emitted by PbxFanOutTransferDetector when it
/// observes two SIP dialogs sharing the same correlation identifier (CallId/linkedid/BCID/OCTEL)
/// and confirms the new dialog reaches Confirmed state (i.e. 200 OK + ACK received).
/// Subscribers consume this to annotate the recording.
/// </summary>
public sealed record TransferResult(
    string CorrelationKey,     // The matched header:value string
    string OriginalCallCaptureId, // The captureId of the original call (used to find recording path)
    string FromExtension,      // The original call's extension
    string ToExtension,        // The new dialog's extension (the transfer target)
    string NewDialogCallId,    // The Call-ID of the new dialog confirming the transfer
    DateTimeOffset CompletedAt);
