/*
 * Session handling for INVITEs that contain the NGA namespace URI. It parses NGA extension XML
 * into NgaExtensionData and treats a stream as calltaker input unless its participant is flagged
 * as the calling party. It also finds NGA extension data across parsed metadata streams. Its
 * pre-processing and call-specific hooks do nothing and return true.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using SIPSorcery.SIP;
using System.Xml.Linq;
using System.Net;
using System.Collections.Generic;
using System;
using System.Linq;

namespace ObmeNo.Connectors.SIPREC.Sessions;



public class NGASession : SIPRECSession
{
    public const string SessionTypeName = "NGA";

    /// <summary>
    /// The same URI serves as the detection marker in raw INVITE text and as the Namespace of
    /// NgaExtensionData.
    /// </summary>
    private static readonly string _sessionIdentifier = "http://nga911.com/siprec";
    public static string SessionIdentifier => _sessionIdentifier;

    public NGASession(string sessionType, ILogger logger) : base(sessionType, logger)
    {
    }

    public static bool IsThisSessionType(string rawInvite)
    {
        // Ordinal, case-sensitive substring search over the whole raw text, so the URI appearing
        // anywhere counts.
        return rawInvite.Contains(_sessionIdentifier);
    }

    public class NgaExtensionData : IExtensionData
    {
        public string Namespace => NGASession._sessionIdentifier;
        public string? UserAgent { get; set; }
        public bool? CallingParty { get; set; }
        public string? CallId { get; set; }
        public string? NenaCallId { get; set; }
        public string? NenaIncidentId { get; set; }
        public string? To { get; set; }
        public string? From { get; set; }
        public string? PAssertedIdentity { get; set; }
        /// <summary>
        /// True only when CallingParty is explicitly true. Both null and false give false.
        /// </summary>
        public bool IsCallingParty => CallingParty == true;
    }

    /// <summary>
    /// Session-type-specific handling to check if an inbound RTP stream is a 
    /// calltaker input.  
    /// </summary>
    /// <param name="mediaStream"></param>
    /// <returns>True if this RTP stream is a calltaker input</returns>
    protected override bool DoSessionTypeCheckIsCalltaker(RTPMediaStream mediaStream)
    {
        // GetParticipant prefers the receiver. A stream whose receiving participant has
        // callingParty true is therefore not calltaker input, and a stream with no participant
        // returns false.
        var participant = mediaStream.StreamData?.GetParticipant;
        if (participant == null)
            return false;

        return !participant.IsCallingParty; // Calling party = NOT calltaker input for NGA
    }

    protected override bool DoSessionTypeInvitePreProcessing(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest, IPAddress sipExternalIP)
    {
        return true;
    }

    /// <summary>
    /// Session-type-specific handling 
    /// </summary>
    protected override bool DoSessionTypeCallSpecificProcessing(SIPEndPoint localEndPoint,
        SIPEndPoint remoteEndPoint,
        SIPRequest sipRequest,
        IPAddress sipExternalIP,
        SIPRECSession session)
    {
        // NGA doesn't really have much to do at this point, let's stay out of the way
        return true;
    }

    /// <summary>
    /// Parses NGA extension data from the provided XML element.
    /// </summary>
    /// <param name="extensionElement">The XML element containing NGA extension data.</param>
    /// <returns>An instance of <see cref="NgaExtensionData"/> if parsing succeeds, otherwise null.</returns>
    public static NgaExtensionData? ParseNgaExtensionData(XElement extensionElement)
    {
        // Stays false unless at least one field is found. Then null is returned instead of an
        // empty record.
        var ext = new NgaExtensionData();
        var hasData = false;

        var userAgent = GetElementValue(extensionElement, "user-agent");
        if (!string.IsNullOrEmpty(userAgent))
        {
            ext.UserAgent = userAgent;
            hasData = true;
        }

        var callingParty = GetElementValue(extensionElement, "callingParty");
        // Boolean.TryParse accepts only "true" or "false", ignoring case and surrounding
        // whitespace. A value such as "yes" is ignored and does not count as data.
        if (!string.IsNullOrEmpty(callingParty) && Boolean.TryParse(callingParty, out var isCallingParty))
        {
            ext.CallingParty = isCallingParty;
            hasData = true;
        }

        var callId = GetElementValue(extensionElement, "callid");
        if (!string.IsNullOrEmpty(callId))
        {
            ext.CallId = callId;
            hasData = true;
        }

        var nenaCallId = GetElementValue(extensionElement, "nena_callid");
        if (!string.IsNullOrEmpty(nenaCallId))
        {
            ext.NenaCallId = nenaCallId;
            hasData = true;
        }

        var nenaIncidentId = GetElementValue(extensionElement, "nena_incidentid");
        if (!string.IsNullOrEmpty(nenaIncidentId))
        {
            ext.NenaIncidentId = nenaIncidentId;
            hasData = true;
        }

        var to = GetElementValue(extensionElement, "to");
        if (!string.IsNullOrEmpty(to))
        {
            ext.To = to;
            hasData = true;
        }

        var from = GetElementValue(extensionElement, "from");
        if (!string.IsNullOrEmpty(from))
        {
            ext.From = from;
            hasData = true;
        }

        var pai = GetElementValue(extensionElement, "pai");
        if (!string.IsNullOrEmpty(pai))
        {
            ext.PAssertedIdentity = pai;
            hasData = true;
        }

        return hasData ? ext : null;
    }

    private static string? GetElementValue(XElement parent, string localName)
    {
        // Searches all descendants, not just direct children, in any namespace, and takes the
        // first match in document order.
        return parent.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
    }

    /// <summary>
    /// Determines if the provided SIPREC metadata contains NGA extension data.
    /// </summary>
    public static bool IsNga(SIPRECMetadata metadata)
    {
        // Checks both participants of every stream and stops at the first one with NGA extension
        // data.
        return metadata.StreamsByLabel.Values.Any(stream =>
            stream.SendingParticipant?.GetExtensionData<NgaExtensionData>() != null ||
            stream.ReceivingParticipant?.GetExtensionData<NgaExtensionData>() != null);
    }

    /// <summary>
    /// Gets all NGA extension data from the SIPREC metadata.
    /// </summary>
    public static IEnumerable<NgaExtensionData> GetNgaExtensionData(SIPRECMetadata metadata)
    {
        var extensions = new List<NgaExtensionData>();

        foreach (var stream in metadata.StreamsByLabel.Values)
        {
            var senderExt = stream.SendingParticipant?.GetExtensionData<NgaExtensionData>();
            var receiverExt = stream.ReceivingParticipant?.GetExtensionData<NgaExtensionData>();

            if (senderExt != null) extensions.Add(senderExt);
            if (receiverExt != null) extensions.Add(receiverExt);
        }

        // The list holds the sender's then the receiver's data for each stream. NgaExtensionData
        // overrides no Equals, so Distinct drops only repeated references to the same instance.
        return extensions.Distinct();
    }
}
