using SolleVia.SipRec.Core.Metadata;

namespace SolleVia.SipRec.Core.SessionFlavors;

/// <summary>
/// Tells the flavor of a SIPREC dialog from its raw INVITE text.
/// </summary>
public static class SipRecSessionFlavorDetector
{
    /// <summary>
    /// A plain substring test for each profile's namespace URI anywhere in the message. NGA is
    /// checked before Twilio because it is the more conclusive; Generic when neither appears.
    /// </summary>
    public static SipRecSessionFlavor Detect(string rawSip)
    {
        if (string.IsNullOrEmpty(rawSip))
            return SipRecSessionFlavor.Generic;

        if (rawSip.Contains(SipRecNgaExtensionData.NamespaceUri, StringComparison.Ordinal))
            return SipRecSessionFlavor.NextGenerationAnalytics;

        if (rawSip.Contains(SipRecTwilioExtensionData.NamespaceUri, StringComparison.Ordinal))
            return SipRecSessionFlavor.Twilio;

        return SipRecSessionFlavor.Generic;
    }
}
