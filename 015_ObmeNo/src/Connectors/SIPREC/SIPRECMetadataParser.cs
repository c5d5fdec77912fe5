/*
 * Turns SIPREC metadata XML into a SIPRECMetadata. It checks the root element, then reads the data
 * mode, the first session's id, the association time and the session's extension parameters.
 * Participants are parsed first into a map keyed by participant_id. Stream parsing needs that map
 * to attach the sending and receiving participant to each stream, so the order of the two calls
 * matters. The root element itself is kept as the raw metadata.
 */
using System.Xml.Linq;
using ObmeNo.Connectors.SIPREC.Sessions;
using Microsoft.Extensions.Logging;

namespace ObmeNo.Connectors.SIPREC;

public static class SIPRECMetadataParser
{
    private const string SIPREC_NAMESPACE = "urn:ietf:params:xml:ns:recording:1";

    public static SIPRECMetadata ParseSiprecMetadata(string xmlContent, ILogger? logger = null)
    {
        // Malformed XML makes XDocument.Parse throw, and that exception is not caught here.
        var doc = XDocument.Parse(xmlContent);
        var root = doc.Root;
        // A missing root makes the left side null, which differs from "recording", so it also
        // throws.
        if (root?.Name.LocalName != "recording" || root.Name.NamespaceName != SIPREC_NAMESPACE)
        {
            throw new ArgumentException("Invalid SIPREC metadata format");
        }

        // Extract basic metadata
        var dataMode = root.Element(XName.Get("datamode", SIPREC_NAMESPACE))?.Value;
        // Element returns only the first match, so with several session elements only the first
        // supplies the id and extensions.
        var sessionElement = root.Element(XName.Get("session", SIPREC_NAMESPACE));
        var sessionId = sessionElement?.Attribute("session_id")?.Value;

        // Extract associate time
        var associateTimeElement = root.Element(XName.Get("sessionrecordingassoc", SIPREC_NAMESPACE));
        var associateTime = ParseDateTime(associateTimeElement?.Element(XName.Get("associate-time", SIPREC_NAMESPACE))?.Value);

        // Extract extension parameters from session element
        var extensionParams = ParseExtensionParameters(sessionElement);

        // Parse participants and their streams
        var participantsBySessionId = ParseParticipants(root, logger);

        // Parse streams and map them to participants
        var streamsByLabel = ParseStreamsAndAssociations(
            root,
            participantsBySessionId);

        return new SIPRECMetadata(
            dataMode: dataMode,
            sessionId: sessionId,
            associateTime: associateTime,
            rawMetadata: root,
            streamsByLabel: streamsByLabel,
            extensionParametersByNamespace: extensionParams
        );
    }

    /// <summary>
    /// Elements are matched by local name in any namespace and grouped by that namespace. For
    /// example, one block in namespace "urn:a" holding Parameter name="k" value="1" yields
    /// {"urn:a": {"k": "1"}}. Parameters lacking either attribute are skipped, and a repeated name
    /// keeps the last value. A second block in the same namespace replaces the first, and blocks
    /// with no usable parameters are left out.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ParseExtensionParameters(XElement? sessionElement)
    {
        var extensionParams = new Dictionary<string, Dictionary<string, string>>();

        if (sessionElement == null)
            return extensionParams;

        var extensionElements = sessionElement.Elements()
            .Where(e => e.Name.LocalName == "ExtensionParameters");

        foreach (var ext in extensionElements)
        {
            var ns = ext.Name.NamespaceName;
            var parameters = new Dictionary<string, string>();

            foreach (var param in ext.Elements())
            {
                if (param.Name.LocalName == "Parameter")
                {
                    var name = param.Attribute("name")?.Value;
                    var value = param.Attribute("value")?.Value;
                    if (name != null && value != null)
                    {
                        parameters[name] = value;
                    }
                }
            }

            if (parameters.Any())
            {
                extensionParams[ns] = parameters;
            }
        }

        return extensionParams;
    }

    private static Dictionary<string, ParticipantInfo> ParseParticipants(XElement root, ILogger? logger = null)
    {
        var participants = new Dictionary<string, ParticipantInfo>();

        // Parse participant information
        var participantElements = root.Elements(XName.Get("participant", SIPREC_NAMESPACE));
        // This is a lazy query and is re-run for each participant. Only the first association
        // whose participant_id matches is used.
        var sessionAssocs = root.Elements(XName.Get("participantsessionassoc", SIPREC_NAMESPACE));

        foreach (var participant in participantElements)
        {
            var participantId = participant.Attribute("participant_id")?.Value;
            var nameID = participant.Element(XName.Get("nameID", SIPREC_NAMESPACE));
            var aor = nameID?.Attribute("aor")?.Value;

            var assoc = sessionAssocs.FirstOrDefault(a => a.Attribute("participant_id")?.Value == participantId);
            var associateTime = ParseDateTime(assoc?.Element(XName.Get("associate-time", SIPREC_NAMESPACE))?.Value);

            var participantExtensions = SIPRECExtensionParser.ParseExtensionData(participant, logger);

            // Determine if this is the calling party (NGA-specific)
            var isCallingParty = false;
            // The calling-party flag is read only when exactly one extension entry exists and it
            // is NGA data. Anything else leaves the participant as not calling.
            if (participantExtensions.Count == 1)
            {
                var ngaExt = participantExtensions.First().Value as NGASession.NgaExtensionData;
                if (ngaExt != null)
                {
                    isCallingParty = ngaExt.IsCallingParty;
                }
            }

            // Participants without a participant_id are dropped. A duplicate id keeps the last
            // one.
            if (participantId != null)
            {
                participants[participantId] = new ParticipantInfo(
                    ParticipantId: participantId,
                    Aor: aor,
                    AssociateTime: associateTime,
                    IsCallingParty: isCallingParty,
                    ExtensionData: participantExtensions.Count > 0 ? participantExtensions : null
                );
            }
        }

        return participants;
    }

    /// <summary>
    /// Streams lacking stream_id or label are skipped. Every stream association is scanned for each
    /// stream, and a later association naming the same stream overwrites an earlier sender or
    /// receiver. Associations whose participant is absent from the map are ignored. For example, P1
    /// with send S1 and P2 with recv S1 give stream S1 sender P1 and receiver P2.
    /// </summary>
    private static Dictionary<string, LabeledStreamData> ParseStreamsAndAssociations(
        XElement root,
        Dictionary<string, ParticipantInfo> participants)
    {
        var streamData = new Dictionary<string, LabeledStreamData>();

        // Parse streams
        var streamElements = root.Elements(XName.Get("stream", SIPREC_NAMESPACE));
        var streamAssocs = root.Elements(XName.Get("participantstreamassoc", SIPREC_NAMESPACE));

        foreach (var stream in streamElements)
        {
            var streamId = stream.Attribute("stream_id")?.Value;
            var sessionId = stream.Attribute("session_id")?.Value;
            var label = stream.Element(XName.Get("label", SIPREC_NAMESPACE))?.Value;

            if (streamId != null && label != null)
            {
                ParticipantInfo? sendingParticipant = null;
                ParticipantInfo? receivingParticipant = null;

                // Find associated participant and determine if stream is sending or receiving
                foreach (var assoc in streamAssocs)
                {
                    var participantId = assoc.Attribute("participant_id")?.Value;
                    // These yield streamId when a matching send or recv element exists and null
                    // otherwise, so the equality checks below act as presence tests.
                    var sendId = assoc.Elements(XName.Get("send", SIPREC_NAMESPACE)).Select(e => e.Value).FirstOrDefault(v => v == streamId);
                    var recvId = assoc.Elements(XName.Get("recv", SIPREC_NAMESPACE)).Select(e => e.Value).FirstOrDefault(v => v == streamId);

                    if (participantId != null && participants.TryGetValue(participantId, out var currentParticipant))
                    {
                        // Check if this stream is the 'send' stream for this participant
                        if (sendId == streamId)
                        {
                            sendingParticipant = currentParticipant; // Participant is SENDING on this stream
                        }
                        // Check if this stream is the 'recv' stream for this participant
                        if (recvId == streamId)
                        {
                            receivingParticipant = currentParticipant; // Participant is RECEIVING on this stream
                        }
                    }
                }

                streamData[label] = new LabeledStreamData(
                    Label: label,
                    StreamId: streamId,
                    SessionId: sessionId,
                    SendingParticipant: sendingParticipant,
                    ReceivingParticipant: receivingParticipant
                );
            }
        }

        return streamData;
    }

    /// <summary>
    /// Null, empty or unparseable text becomes null. DateTime.TryParse uses the current culture,
    /// and a value carrying a UTC offset is converted to local time.
    /// </summary>
    private static DateTime? ParseDateTime(string? dateTimeString)
    {
        if (string.IsNullOrEmpty(dateTimeString))
            return null;

        return DateTime.TryParse(dateTimeString, out var result) ? result : null;
    }
}
