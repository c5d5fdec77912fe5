namespace SolleVia.Sipy.Core.SIP.Transfer;

/// <summary>
/// Tracks and confirms SBC-specific call transfers, including allow-list gating
/// and correlation-value indexing.
/// </summary>
public interface ITransferDetector
{
    /// <summary>
    /// Evaluates a SIP packet as a possible, not-yet-confirmed transfer candidate.
    /// </summary>
    TransferCandidate Evaluate(SIPPacket packet);

    /// <summary>
    /// Confirms the transfer candidate for a dialog once the transferee has been seen.
    /// </summary>
    TransferResult Confirm(SIPDialog dialog, string callId, DateTimeOffset packetTimestamp);

    /// <summary>
    /// Cancels any suspected-transfer state for a dialog.
    /// </summary>
    void Cancel(SIPDialog dialog, string callId);

    /// <summary>
    /// Indexes correlation values from a packet so a later transferee leg can be
    /// linked to its candidate capture.
    /// </summary>
    void IndexCorrelationValues(SIPPacket packet, string captureId, string toExtension);

    /// <summary>
    /// Removes correlation-value index entries owned by a call.
    /// </summary>
    void RemoveCorrelationValues(string callId);

    /// <summary>
    /// Expires candidates whose transfer-evaluation window has elapsed.
    /// </summary>
    void PurgeExpiredCandidates(DateTimeOffset now);
}
