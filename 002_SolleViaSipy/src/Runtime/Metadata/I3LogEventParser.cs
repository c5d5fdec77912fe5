/*
 * Turns an XML payload into a list of I3LogEvent records and reports whether every piece was read.
 * The text is first split into the outer XML of each LogEvent element, and each fragment is
 * re-read by its own XmlReader that matches element local names at any depth. Route, endMedia,
 * voiceQOS and cdr subtrees are handed whole to helper parsers that fill or overwrite fields
 * passed by ref. Events that fail to parse are dropped and clear the coverage flag, and
 * neighbouring events of one call are then reordered so HELDresponse entries come last.
 */
using System.Xml;

namespace SolleVia.Sipy.Runtime.Metadata;

/// <summary>
/// Parses XML response payloads using XmlReader.
/// </summary>
public sealed class I3LogEventParser
{
    /// <summary>
    /// Optional callback. It is handed only the exception type name of each XmlException caught,
    /// never the message or the input.
    /// </summary>
    private readonly Action<string>? _onParseError;

    /// <summary>
    /// With no argument the callback stays null, and parse errors then pass without notice.
    /// </summary>
    public I3LogEventParser(Action<string>? onParseError = null)
    {
        _onParseError = onParseError;
    }

    /// <summary>
    /// Wrapper that drops the coverage flag; the result is the list ParseLogEventsCore builds,
    /// typed as a sequence.
    /// </summary>
    public IEnumerable<I3LogEvent> ParseLogEvents(string xml)
    {
        return ParseLogEventsCore(xml).events;
    }

    /// <summary>
    /// Returns the parsed events plus a flag that is true only if extraction raised no XmlException
    /// and every fragment produced an event. Example: three fragments where the second is malformed
    /// give two events and false. A payload with no LogEvent element is parsed as one event from
    /// the whole text, and the flag can still be true.
    /// </summary>
    public (List<I3LogEvent> events, bool completeLogEventCoverage) ParseLogEventsCore(string xml)
    {
        // Null, empty or whitespace-only input yields an empty list with the flag false, without
        // invoking the error callback.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return ([], false);
        }

        // complete starts as extraction's verdict and below is only ever lowered, never raised
        // back.
        var fragments = ExtractLogEventFragments(xml, out var complete);
        var events = new List<I3LogEvent>();

        foreach (var fragment in fragments)
        {
            var evt = ParseLogEvent(fragment);
            if (evt is not null)
            {
                events.Add(evt);
            }
            else
            {
                // A fragment that yields null (blank text or an XmlException) is left out, so the
                // event count can be lower than the fragment count.
                complete = false;
            }
        }

        // Reordering sees only the kept events, so a dropped fragment between two events of one
        // call lets them form a single run.
        return (ReorderWithinCalls(events), complete);
    }

    /// <summary>
    /// Within a contiguous run of events sharing a callIdentifier, places all
    /// non-HELDresponse events before the HELDresponse events. Stable two-pass
    /// partition preserves the relative order inside each group, and keeps events
    /// without a callIdentifier and single-event runs in place. Applied only when
    /// at least one HELDresponse is present.
    /// </summary>
    private static List<I3LogEvent> ReorderWithinCalls(List<I3LogEvent> events)
    {
        // Fewer than two events, or no HELDresponse at all in any letter case, returns the same
        // list instance unchanged.
        if (events.Count < 2 || !events.Any(e =>
                string.Equals(e.EventType, "HELDresponse", StringComparison.OrdinalIgnoreCase)))
        {
            return events;
        }

        // Every input event is copied into ordered exactly once: each outer turn consumes either
        // one blank-id event or one whole run, so the final count equals events.Count.
        var ordered = new List<I3LogEvent>(events.Count);
        var i = 0;

        while (i < events.Count)
        {
            // Each outer turn starts a new run at i; start remembers where it begins so the run
            // can be walked twice below.
            var cid = events[i].CallIdentifier;
            var start = i;

            // Events with a null, empty or whitespace call id never group, even when several sit
            // next to each other; each is copied in place.
            if (string.IsNullOrWhiteSpace(cid))
            {
                ordered.Add(events[i]);
                i++;
                continue;
            }

            // Extends the run while the id matches case-insensitively, so "AB1" and "ab1" share a
            // run; a null or different id ends it. Only adjacent events group: ids 1, 2, 1 make
            // three runs.
            while (i < events.Count &&
                   string.Equals(events[i].CallIdentifier, cid, StringComparison.OrdinalIgnoreCase))
            {
                i++;
            }

            // A run of one needs no partition, and i already points past it.
            if (i - start == 1)
            {
                ordered.Add(events[start]);
                continue;
            }

            // Pass 0 copies non-HELDresponse events and pass 1 copies HELDresponse events, each in
            // input order. Example: a run [H1, X1, H2, X2], where the H events are HELDresponse,
            // becomes [X1, X2, H1, H2].
            for (var pass = 0; pass <= 1; pass++)
            {
                for (var k = start; k < i; k++)
                {
                    if (GetEventPriority(events[k]) == pass)
                    {
                        ordered.Add(events[k]);
                    }
                }
            }
        }

        return ordered;
    }

    /// <summary>
    /// Maps an event to the pass that copies it: 1 for HELDresponse in any letter case, 0 for
    /// anything else, including a null type.
    /// </summary>
    private static int GetEventPriority(I3LogEvent evt)
    {
        return string.Equals(evt.EventType, "HELDresponse", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    /// <summary>
    /// Extracts the outer XML of each &lt;LogEvent&gt; element. When none is
    /// found, or the input cannot be parsed, the whole input is returned as
    /// a single fragment.
    /// </summary>
    public List<string> ExtractLogEventFragments(string xml)
    {
        // Discards the completeness flag, so an XmlException here is visible only through the
        // error callback.
        return ExtractLogEventFragments(xml, out _);
    }

    /// <summary>
    /// Extraction with a completeness signal. On <c>XmlException</c> the whole
    /// input is added as a fragment and the result is marked incomplete.
    /// </summary>
    private List<string> ExtractLogEventFragments(string xml, out bool complete)
    {
        // Starts true and only the XmlException handler sets it false; finding no LogEvent does
        // not clear it.
        complete = true;
        var fragments = new List<string>();
        try
        {
            using var sr = new StringReader(xml);
            // Settings repeated for every reader in this class: whitespace, comments and
            // processing instructions are skipped, a DTD raises an exception, no resolver is used,
            // and input over 262,144 characters (256 * 1024) raises XmlException, which lands in
            // the handler below.
            using var reader = XmlReader.Create(sr, new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                DtdProcessing = DtdProcessing.Prohibit,
                MaxCharactersInDocument = 256 * 1024,
                XmlResolver = null
            });

            // The reader starts with NodeType None, so the first turn falls through to Read.
            while (!reader.EOF)
            {
                // Matching uses LocalName, so a prefixed ns:LogEvent still matches. ReadOuterXml
                // consumes the whole element, including any LogEvent nested inside it, and leaves
                // the reader on the following node, which is why the loop continues without
                // calling Read.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "LogEvent")
                {
                    fragments.Add(reader.ReadOuterXml());
                    continue;
                }

                reader.Read();
            }
        }
        catch (XmlException ex)
        {
            // Fragments read before the error stay in the list and the whole input is appended
            // after them, so the next stage parses both.
            complete = false;
            _onParseError?.Invoke(ex.GetType().Name);
            fragments.Add(xml);
        }

        // No LogEvent found: the whole input becomes the single fragment and is parsed as one
        // event.
        if (fragments.Count == 0)
        {
            fragments.Add(xml);
        }

        return fragments;
    }

    /// <summary>
    /// Builds one event from a fragment. Any XmlException, including one thrown inside the route,
    /// endMedia or cdr helpers or by ReadElementContentAsString on an element that holds child
    /// elements, drops the whole event and returns null.
    /// </summary>
    private I3LogEvent? ParseLogEvent(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        try
        {
            // Every field starts null and stays null when its element is absent; the event is
            // built even if no element matched.
            string? timestamp = null, eventType = null, callIdentifier = null, incidentIdentifier = null;
            string? agent = null, agencyOrElement = null, tenantGroup = null, operatorId = null;
            string? workstation = null, agentRole = null, uri = null, mediaLabel = null;
            string? transferTarget = null, targetName = null, method = null, reason = null;
            string? ani = null, dnis = null, callerName = null, callType = null, signallingType = null;
            string? responseCode = null, disconnectReason = null, rawHeld = null;

            string? routeRule = null, routeRuleName = null, routeReason = null, routeAttempt = null;
            string? routePriority = null, routeUri = null;

            I3VoiceQos? voiceQos = null;

            string? cdrStartTime = null, cdrPresentedTime = null, cdrAnsweredTime = null;
            string? cdrEndTime = null, cdrTransferTime = null, cdrJobNumber = null;
            string? cdrExternalTransferAttempts = null;

            using var sr = new StringReader(xml);
            using var reader = XmlReader.Create(sr, new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                DtdProcessing = DtdProcessing.Prohibit,
                MaxCharactersInDocument = 256 * 1024,
                XmlResolver = null
            });

            // Walks every node of the fragment. The root element and any unknown element fall to
            // the default case, whose Read steps into their children, so known names are found at
            // any depth. The other cases consume their element and leave the reader past it, so
            // they must not Read again.
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }

                var localName = reader.LocalName;

                switch (localName)
                {
                    case "timestamp":
                        // A repeated element overwrites the earlier value, so the last timestamp
                        // in document order wins; the same holds for every simple case below.
                        timestamp = reader.ReadElementContentAsString().Trim();
                        break;
                    case "eventType":
                        eventType = reader.ReadElementContentAsString().Trim();
                        break;
                    case "callIdentifier":
                        callIdentifier = reader.ReadElementContentAsString().Trim();
                        break;
                    case "incidentIdentifier":
                        incidentIdentifier = reader.ReadElementContentAsString().Trim();
                        break;
                    case "agent":
                        agent = reader.ReadElementContentAsString().Trim();
                        break;
                    case "agencyOrElement":
                        agencyOrElement = reader.ReadElementContentAsString().Trim();
                        break;
                    case "tenantGroup":
                        tenantGroup = reader.ReadElementContentAsString().Trim();
                        break;
                    case "operatorId":
                        operatorId = reader.ReadElementContentAsString().Trim();
                        break;
                    case "workstation":
                        workstation = reader.ReadElementContentAsString().Trim();
                        break;
                    case "agentRole":
                        agentRole = reader.ReadElementContentAsString().Trim();
                        break;
                    case "uri":
                        uri = reader.ReadElementContentAsString().Trim();
                        break;
                    case "mediaLabel":
                        mediaLabel = reader.ReadElementContentAsString().Trim();
                        break;
                    case "transferTarget":
                        transferTarget = reader.ReadElementContentAsString().Trim();
                        break;
                    case "targetName":
                        targetName = reader.ReadElementContentAsString().Trim();
                        break;
                    case "method":
                        method = reader.ReadElementContentAsString().Trim();
                        break;
                    case "reason":
                        reason = reader.ReadElementContentAsString().Trim();
                        break;
                    case "ani":
                        ani = reader.ReadElementContentAsString().Trim();
                        break;
                    case "dnis":
                        dnis = reader.ReadElementContentAsString().Trim();
                        break;
                    case "callerName":
                        callerName = reader.ReadElementContentAsString().Trim();
                        break;
                    case "callType":
                        callType = reader.ReadElementContentAsString().Trim();
                        break;
                    case "signallingType":
                        signallingType = reader.ReadElementContentAsString().Trim();
                        break;
                    case "responseCode":
                        responseCode = reader.ReadElementContentAsString().Trim();
                        break;
                    case "disconnectReason":
                        disconnectReason = reader.ReadElementContentAsString().Trim();
                        break;
                    case "held":
                        // held is kept as raw outer XML and not parsed; its children are consumed
                        // with it, so they cannot set top-level fields.
                        rawHeld = reader.ReadOuterXml();
                        break;
                    case "route":
                        // The route subtree is read whole, so its uri, reason and other children
                        // go to route fields and not to the top-level ones of the same name.
                        var routeFragment = reader.ReadOuterXml();
                        // A second route element resets all six route outputs, so only the last
                        // route survives. mediaLabel, ani, dnis and callerName are filled from the
                        // route only if still empty, and a later top-level element of the same
                        // name still overwrites them.
                        ParseRouteFragment(routeFragment, out routeRule, out routeRuleName, out routeReason, out routeAttempt, out routePriority, out routeUri,
                            ref mediaLabel, ref ani, ref dnis, ref callerName);
                        break;
                    case "endMedia":
                        // endMedia overwrites mediaLabel, responseCode and disconnectReason
                        // whenever it holds them, and resets voiceQos, so a later endMedia without
                        // voiceQOS leaves it null.
                        var endMediaFragment = reader.ReadOuterXml();
                        ParseEndMediaFragment(endMediaFragment, ref mediaLabel, ref responseCode, ref disconnectReason, out voiceQos);
                        break;
                    case "cdr":
                    case "cdrType1":
                        // Both element names go through the same CDR reader. Its seven outputs
                        // reset on each such element, while operatorId, ani, dnis and
                        // disconnectReason are filled only when still empty.
                        var cdrFragment = reader.ReadOuterXml();
                        ParseCdrType1Fragment(cdrFragment, out cdrStartTime, out cdrPresentedTime, out cdrAnsweredTime,
                            out cdrEndTime, out cdrTransferTime, out cdrJobNumber, out cdrExternalTransferAttempts,
                            ref operatorId, ref ani, ref dnis, ref disconnectReason);
                        break;
                    default:
                        reader.Read();
                        break;
                }
            }

            // The fragment text itself is stored on the event as its raw XML.
            return new I3LogEvent(
                timestamp, eventType, callIdentifier, incidentIdentifier,
                agent, agencyOrElement, tenantGroup, operatorId,
                workstation, agentRole, uri, mediaLabel,
                transferTarget, targetName, method, reason,
                ani, dnis, callerName, callType, signallingType,
                responseCode, disconnectReason, xml,
                rawHeld, routeRule, routeRuleName, routeReason, routeAttempt,
                routePriority, routeUri, voiceQos,
                cdrStartTime, cdrPresentedTime, cdrAnsweredTime, cdrEndTime,
                cdrTransferTime, cdrJobNumber, cdrExternalTransferAttempts);
        }
        catch (XmlException ex)
        {
            // Only the exception type name reaches the callback.
            _onParseError?.Invoke(ex.GetType().Name);
            return null;
        }
    }

    private static void ParseRouteFragment(string fragment, out string? rule, out string? ruleName,
        out string? reason, out string? attempt, out string? priority, out string? routeUri,
        ref string? mediaLabel, ref string? ani, ref string? dnis, ref string? callerName)
    {
        // All outputs are cleared first, so a route lacking priority yields null for it even if an
        // earlier route had one.
        rule = ruleName = reason = attempt = priority = routeUri = null;

        using var sr = new StringReader(fragment);
        using var reader = XmlReader.Create(sr, new XmlReaderSettings
        {
            IgnoreWhitespace = true,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersInDocument = 256 * 1024,
            XmlResolver = null
        });

        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                continue;
            }

            // The root route element is not a case, so the default Read steps into it; unknown
            // children are walked the same way.
            switch (reader.LocalName)
            {
                case "rule":
                    rule = reader.ReadElementContentAsString().Trim();
                    break;
                case "ruleName":
                    ruleName = reader.ReadElementContentAsString().Trim();
                    break;
                case "reason":
                    reason = reader.ReadElementContentAsString().Trim();
                    break;
                case "attempt":
                    attempt = reader.ReadElementContentAsString().Trim();
                    break;
                case "priority":
                    priority = reader.ReadElementContentAsString().Trim();
                    break;
                case "uri":
                    routeUri = reader.ReadElementContentAsString().Trim();
                    break;
                case "mediaLabel":
                    // Fill-only-if-empty: a value already set, such as a top-level mediaLabel read
                    // before the route, is kept and the route copy is skipped as a whole subtree.
                    if (string.IsNullOrEmpty(mediaLabel))
                    {
                        mediaLabel = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                case "ani":
                    if (string.IsNullOrEmpty(ani))
                    {
                        ani = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                case "dnis":
                    if (string.IsNullOrEmpty(dnis))
                    {
                        dnis = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                case "callerName":
                    if (string.IsNullOrEmpty(callerName))
                    {
                        callerName = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                default:
                    reader.Read();
                    break;
            }
        }
    }

    /// <summary>
    /// Unlike the route and CDR readers, mediaLabel, responseCode and disconnectReason here
    /// overwrite whatever the event already had, even with an empty string.
    /// </summary>
    private static void ParseEndMediaFragment(string fragment,
        ref string? mediaLabel, ref string? responseCode, ref string? disconnectReason,
        out I3VoiceQos? voiceQos)
    {
        // Cleared on entry, so each endMedia element decides voiceQos afresh.
        voiceQos = null;

        using var sr = new StringReader(fragment);
        using var reader = XmlReader.Create(sr, new XmlReaderSettings
        {
            IgnoreWhitespace = true,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersInDocument = 256 * 1024,
            XmlResolver = null
        });

        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                continue;
            }

            var localName = reader.LocalName;

            switch (localName)
            {
                case "mediaLabel":
                    mediaLabel = reader.ReadElementContentAsString().Trim();
                    break;
                case "responseCode":
                    responseCode = reader.ReadElementContentAsString().Trim();
                    break;
                case "disconnectReason":
                    disconnectReason = reader.ReadElementContentAsString().Trim();
                    break;
                case "voiceQOS":
                    // voiceQOS is read whole, which keeps its children away from the cases above;
                    // a second voiceQOS replaces the first.
                    var voiceQosFragment = reader.ReadOuterXml();
                    voiceQos = ParseVoiceQosFragment(voiceQosFragment);
                    break;
                default:
                    reader.Read();
                    break;
            }
        }
    }

    /// <summary>
    /// Each field stays null when absent, blank or rejected by the helpers below, so a QoS record
    /// is always returned, possibly with every field null.
    /// </summary>
    private static I3VoiceQos ParseVoiceQosFragment(string fragment)
    {
        string? mediaIpSourceAddr = null, mediaIpDestAddr = null;
        int? mediaUdpRtpSourcePort = null, mediaUdpRtpDestPort = null;
        int? mediaNumOfIpPktRxed = null, mediaNumOfIpPktTxed = null, mediaNumOfIpErroredPktRxed = null;
        int? mediaNumOfRtpPktRxed = null, mediaNumOfRtpPktTxed = null, mediaNumOfRtpPktLost = null;
        int? mediaNumOfRtpPktDiscarded = null, mediaRtpJitter = null, mediaRtpLatency = null;
        int? mediaNumOfRtcpPktRxed = null, mediaNumOfRtcpPktTxed = null;
        int? mediaFarEndPacketLostPercentage = null, mediaFarEndCumulativePacketLost = null, mediaFarEndInterarrivalJitter = null;

        using var sr = new StringReader(fragment);
        using var reader = XmlReader.Create(sr, new XmlReaderSettings
        {
            IgnoreWhitespace = true,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersInDocument = 256 * 1024,
            XmlResolver = null
        });

        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                continue;
            }

            var localName = reader.LocalName;

            switch (localName)
            {
                // Addresses go through SanitizeQosString and all other values through ParseQosInt,
                // so a malformed number becomes null instead of failing the event.
                case "mediaIpSourceAddr":
                    mediaIpSourceAddr = SanitizeQosString(reader.ReadElementContentAsString());
                    break;
                case "mediaIpDestAddr":
                    mediaIpDestAddr = SanitizeQosString(reader.ReadElementContentAsString());
                    break;
                case "mediaUdpRtpSourcePort":
                    mediaUdpRtpSourcePort = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaUdpRtpDestPort":
                    mediaUdpRtpDestPort = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfIpPktRxed":
                    mediaNumOfIpPktRxed = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfIpPktTxed":
                    mediaNumOfIpPktTxed = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfIpErroredPktRxed":
                    mediaNumOfIpErroredPktRxed = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfRtpPktRxed":
                    mediaNumOfRtpPktRxed = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfRtpPktTxed":
                    mediaNumOfRtpPktTxed = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfRtpPktLost":
                    mediaNumOfRtpPktLost = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfRtpPktDiscarded":
                    mediaNumOfRtpPktDiscarded = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaRtpJitter":
                    mediaRtpJitter = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaRtpLatency":
                    mediaRtpLatency = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfRtcpPktRxed":
                    mediaNumOfRtcpPktRxed = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaNumOfRtcpPktTxed":
                    mediaNumOfRtcpPktTxed = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaFarEndPacketLostPercentage":
                    mediaFarEndPacketLostPercentage = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaFarEndCumulativePacketLost":
                    mediaFarEndCumulativePacketLost = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                case "mediaFarEndInterarrivalJitter":
                    mediaFarEndInterarrivalJitter = ParseQosInt(reader.ReadElementContentAsString());
                    break;
                default:
                    reader.Read();
                    break;
            }
        }

        return new I3VoiceQos(
            mediaIpSourceAddr, mediaIpDestAddr,
            mediaUdpRtpSourcePort, mediaUdpRtpDestPort,
            mediaNumOfIpPktRxed, mediaNumOfIpPktTxed, mediaNumOfIpErroredPktRxed,
            mediaNumOfRtpPktRxed, mediaNumOfRtpPktTxed, mediaNumOfRtpPktLost,
            mediaNumOfRtpPktDiscarded, mediaRtpJitter, mediaRtpLatency,
            mediaNumOfRtcpPktRxed, mediaNumOfRtcpPktTxed,
            mediaFarEndPacketLostPercentage, mediaFarEndCumulativePacketLost, mediaFarEndInterarrivalJitter);
    }

    /// <summary>
    /// Returns null for blank text, for text int.TryParse rejects (letters, decimals, or values
    /// beyond int range such as 3000000000) and for -1; " 42 " becomes 42.
    /// </summary>
    private static int? ParseQosInt(string raw)
    {
        var trimmed = raw.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        if (!int.TryParse(trimmed, out var val))
        {
            return null;
        }

        return val == -1 ? null : val;
    }

    private static string? SanitizeQosString(string raw)
    {
        var trimmed = raw.Trim();
        return string.IsNullOrEmpty(trimmed) || trimmed == "." ? null : trimmed;
    }

    private static void ParseCdrType1Fragment(string fragment,
        out string? startTime, out string? presentedTime, out string? answeredTime,
        out string? endTime, out string? transferTime, out string? jobNumber,
        out string? externalTransferAttempts,
        ref string? operatorId, ref string? ani, ref string? dnis, ref string? disconnectReason)
    {
        // All seven CDR outputs reset here, so a later cdr element without startTime clears an
        // earlier one.
        startTime = presentedTime = answeredTime = endTime = transferTime = jobNumber = null;
        externalTransferAttempts = null;

        using var sr = new StringReader(fragment);
        using var reader = XmlReader.Create(sr, new XmlReaderSettings
        {
            IgnoreWhitespace = true,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersInDocument = 256 * 1024,
            XmlResolver = null
        });

        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                continue;
            }

            // The root cdr or cdrType1 element falls to default and is stepped into.
            switch (reader.LocalName)
            {
                case "startTime":
                    startTime = reader.ReadElementContentAsString().Trim();
                    break;
                case "presentedTime":
                    presentedTime = reader.ReadElementContentAsString().Trim();
                    break;
                case "answeredTime":
                    answeredTime = reader.ReadElementContentAsString().Trim();
                    break;
                case "endTime":
                    endTime = reader.ReadElementContentAsString().Trim();
                    break;
                case "transferTime":
                    transferTime = reader.ReadElementContentAsString().Trim();
                    break;
                case "jobNumber":
                    jobNumber = reader.ReadElementContentAsString().Trim();
                    break;
                case "externalTransferAttempts":
                    externalTransferAttempts = reader.ReadElementContentAsString().Trim();
                    break;
                case "operatorId":
                    // These four ref fields keep an earlier non-empty value and skip the CDR copy;
                    // a null or empty value is replaced.
                    if (string.IsNullOrEmpty(operatorId))
                    {
                        operatorId = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                case "ani":
                    if (string.IsNullOrEmpty(ani))
                    {
                        ani = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                case "dnis":
                    if (string.IsNullOrEmpty(dnis))
                    {
                        dnis = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                case "disconnectReason":
                    if (string.IsNullOrEmpty(disconnectReason))
                    {
                        disconnectReason = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                default:
                    reader.Read();
                    break;
            }
        }
    }
}
