namespace SolleVia.SipRec.Core.SessionFlavors;

/// <summary>
/// Known SIPREC session flavors.
/// </summary>
public enum SipRecSessionFlavor
{
    /// <summary>Unknown or mixed interoperability session.</summary>
    Generic,

    /// <summary>NGA SIPREC profile.</summary>
    NextGenerationAnalytics,

    /// <summary>Twilio SIPREC profile.</summary>
    Twilio,

    /// <summary>Not known in advance; each dialog's INVITE decides.</summary>
    Ambiguous
}
