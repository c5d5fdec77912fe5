using SolleVia.SipRec.Core.Metadata;
using SolleVia.SipRec.Core.Parsing;

namespace SolleVia.SipRec.Core.SessionFlavors;

/// <summary>
/// Flavor-specific rules for telling the call taker's stream apart. Generic and Ambiguous
/// sessions have no such rule, so their streams are never inferred to be the call taker.
/// </summary>
public static class SipRecSessionFlavorRules
{
    /// <summary>The stream label Twilio gives the call taker's leg.</summary>
    public const string TwilioCallTakerLabel = "inbound";

    /// <summary>
    /// Twilio labels the call taker's SDP stream "inbound". The SDP alone names no participant,
    /// so NGA needs the labeled metadata stream.
    /// </summary>
    public static bool IsCallTaker(SipRecSessionFlavor flavor, SipRecSdpMediaStream stream) => flavor switch
    {
        SipRecSessionFlavor.Twilio => IsTwilioCallTakerLabel(stream.Label),
        _ => false
    };

    /// <summary>
    /// NGA: the call taker is the stream's participant that is not the calling party (a missing
    /// callingParty flag counts as not calling); a stream without participants is not the call
    /// taker. Twilio: the stream labelled "inbound".
    /// </summary>
    public static bool IsCallTaker(SipRecSessionFlavor flavor, SipRecLabeledStream stream) => flavor switch
    {
        SipRecSessionFlavor.NextGenerationAnalytics => stream.Participant is { } participant && participant.IsCallingParty != true,
        SipRecSessionFlavor.Twilio => IsTwilioCallTakerLabel(stream.Label),
        _ => false
    };

    private static bool IsTwilioCallTakerLabel(string? label)
        => string.Equals(label, TwilioCallTakerLabel, StringComparison.OrdinalIgnoreCase);
}
