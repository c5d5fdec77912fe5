using System.Xml.Linq;
using ObmeNo.Connectors.SIPREC.Sessions;
using Serilog;

namespace ObmeNo.Connectors.SIPREC.Sessions;

/// <summary>
/// Data extracted from Twilio SIPREC extension element
/// </summary>
public class TwilioExtensionData
{
    /// <summary>
    /// Gets the call direction (inbound or outbound)
    /// </summary>
    public string CallDirection { get; set; }

    /// <summary>
    /// Gets the stream identifiers (inbound or outbound)
    /// </summary>
    public string StreamType { get; set; }
}

/// <summary>
/// Session type chosen when the INVITE text contains the identifier URI.
/// </summary>
public class TwilioSession : SIPRECSession
{
    private static readonly string _sessionIdentifier = "http://twilio.com/siprec";
    public static string SessionIdentifier => _sessionIdentifier;

    public const string SessionTypeName = "Twilio";

    public TwilioSession(string sessionType, ILogger logger) : base(sessionType, logger)
    {

    }


    public static bool IsThisSessionType(string rawInvite)
    {
        return rawInvite.Contains(_sessionIdentifier);
    }


    protected override bool DoSessionTypeCheckIsCalltaker(RTPMediaStream mediaStream)
    {
        // The stream labelled "inbound" is the call taker. Throws if a stream has no label.
        return mediaStream.Label.Equals("inbound", StringComparison.InvariantCultureIgnoreCase);
    }


    public static SIPREC.TwilioExtensionData? ParseTwilioExtensionData(XElement extensionElement)
    {
        return null;
    }
}
