using SolleVia.OpenScape.Csta;

namespace ObmeNo.Connectors.SIPY.OpenScapeCsta;

/// <summary>
/// SIPY sipX967 capture artifact retained by the OpenScape/SIPY matching proof.
/// Unlike Sytel, the Call-ID is the only dialog key; no phone extension is carried here.
/// </summary>
internal sealed record OpenScapeSipCallObservation(
    string CaptureId,
    string SolleViaCallId,
    string SipCallId,
    string RecordingSourceNumber,
    string RecordingDestinationNumber,
    DateTimeOffset CapturedAt);

/// <summary>
/// Durable SIPY correlation handoff. It deliberately does not carry CallResult;
/// the single album-track action is folded only from the current aggregate.
/// </summary>
internal sealed record OpenScapeCstaCorrelationUpdate(
    string CaptureId,
    string SolleViaCallId,
    string SipCallId,
    OpenScapeRecordingCallData Call,
    bool NewlyMatched,
    bool Completed = false,
    long PublicationSequence = 0);

/// <summary>Outcome of waiting for the OpenScape authority to finish a SIP-first attempt.</summary>
internal sealed record OpenScapeCstaCorrelationResolution(
    bool Matched,
    string Reason,
    OpenScapeRecordingCallData? Call = null);

/// <summary>
/// SIP-first result. <c>Resolution</c> is attached only for an admitted SIP
/// capture waiting for its matching OpenScape recording; its completion source
/// remains the counted capture admission.
/// </summary>
internal sealed record OpenScapeCstaCorrelationResult(
    string Outcome,
    string Reason,
    IReadOnlyList<OpenScapeCstaCorrelationUpdate> Updates,
    Task<OpenScapeCstaCorrelationResolution>? Resolution = null,
    int Count = 1)
{
    /// <summary>No authoritative progress for the processed observation or record.</summary>
    public static OpenScapeCstaCorrelationResult Empty(
        string outcome,
        string reason,
        Task<OpenScapeCstaCorrelationResolution>? resolution = null,
        int count = 1) => new(outcome, reason, [], resolution, count);
}
