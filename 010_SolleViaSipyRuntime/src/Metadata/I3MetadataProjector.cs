/*
 * Turns the parsed I3 log events for one call into a flat, case-insensitive map of "i3.*" metadata
 * strings, or null when nothing applies. Events are first filtered to the recording leg by media
 * label and grouped by event type. One event is then chosen per type: the matching or earliest
 * Answer, and the latest event of every other type. Fields are read from the chosen events, some
 * falling back across event types in a fixed order. Add drops blank and "." values, so a missing
 * key means the value was not usable.
 */
namespace SolleVia.Sipy.Runtime.Metadata;

public static class I3MetadataProjector
{
    public static IReadOnlyDictionary<string, string>? Project(
        IReadOnlyCollection<I3LogEvent> events,
        string? recordedMediaId,
        string aniSource = "auto")
    {
        // No events gives null rather than an empty map.
        if (events.Count == 0)
        {
            return null;
        }

        // Grouping ignores case, so "answer" and "Answer" fall into one group. A null EventType
        // becomes the empty key, which none of the lookups below read.
        var byType = events
            .Where(evt => IsEventForRecordingLeg(evt, recordedMediaId))
            .GroupBy(evt => evt.EventType ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => SelectEvent(group.Key, group, recordedMediaId),
                StringComparer.OrdinalIgnoreCase);
        // Null is also returned when every event belongs to another leg or is an Answer with no
        // label.
        if (byType.Count == 0)
        {
            return null;
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Types that are absent stay null, and the ?. accesses below then contribute nothing for
        // them.
        byType.TryGetValue("StartCall", out var startCall);
        byType.TryGetValue("Answer", out var answer);
        byType.TryGetValue("TransferCall", out var transferCall);
        byType.TryGetValue("EndCall", out var endCall);
        byType.TryGetValue("Route", out var route);
        byType.TryGetValue("EndMedia", out var endMedia);
        byType.TryGetValue("CDRtype1", out var cdr);
        // The match is case-sensitive: "startcall.ani" and "cdr.ani" each read only one event,
        // while any other value, including the default "auto", tries StartCall and then CDRtype1.
        var ani = aniSource switch
        {
            "startcall.ani" => FirstMeaningful(startCall?.Ani),
            "cdr.ani" => FirstMeaningful(cdr?.Ani),
            _ => FirstMeaningful(startCall?.Ani, cdr?.Ani),
        };

        // The sources are tried in the listed order; for example, with no StartCall, an Answer
        // whose identifier is blank and a TransferCall holding "X", the result is "X".
        Add(fields, "i3.call_identifier", FirstValue(startCall?.CallIdentifier, answer?.CallIdentifier, transferCall?.CallIdentifier, endCall?.CallIdentifier, route?.CallIdentifier, endMedia?.CallIdentifier, cdr?.CallIdentifier));
        Add(fields, "i3.incident_identifier", FirstValue(startCall?.IncidentIdentifier, answer?.IncidentIdentifier, cdr?.IncidentIdentifier));
        Add(fields, "i3.ani", ani);
        Add(fields, "i3.start_time", startCall?.Timestamp);
        Add(fields, "i3.answer_time", answer?.Timestamp);
        Add(fields, "i3.end_time", endCall?.Timestamp);
        Add(fields, "i3.dnis", FirstMeaningful(startCall?.Dnis, cdr?.Dnis));
        Add(fields, "i3.caller_name", startCall?.CallerName);
        Add(fields, "i3.call_type", startCall?.CallType);
        Add(fields, "i3.signalling_type", startCall?.SignallingType);
        Add(fields, "i3.agent", answer?.Agent);
        Add(fields, "i3.workstation", answer?.Workstation);
        Add(fields, "i3.operator_id", FirstMeaningful(answer?.OperatorId, cdr?.OperatorId));
        Add(fields, "i3.tenant_group", answer?.TenantGroup);
        Add(fields, "i3.agent_role", answer?.AgentRole);
        Add(fields, "i3.uri", answer?.Uri);
        // Unlike FirstMeaningful, ?? skips only null, so an Answer labelled "." wins here and Add
        // then drops it, leaving the Route and EndMedia labels unused.
        Add(fields, "i3.media_label", answer?.MediaLabel ?? route?.MediaLabel ?? endMedia?.MediaLabel);
        Add(fields, "i3.transfer_target", transferCall?.TransferTarget);
        Add(fields, "i3.transfer_target_name", transferCall?.TransferTargetName);
        Add(fields, "i3.transfer_method", transferCall?.TransferMethod);
        Add(fields, "i3.transfer_reason", transferCall?.TransferReason);
        Add(fields, "i3.end_call_response_code", endCall?.ResponseCode);
        Add(fields, "i3.disconnect_reason", FirstMeaningful(endCall?.DisconnectReason, cdr?.DisconnectReason));
        Add(fields, "i3.route_rule", route?.RouteRule);
        Add(fields, "i3.route_rule_name", route?.RouteRuleName);
        Add(fields, "i3.route_reason", route?.RouteReason);
        Add(fields, "i3.route_attempt", route?.RouteAttempt);
        Add(fields, "i3.route_priority", route?.RoutePriority);
        Add(fields, "i3.route_uri", route?.RouteUri);
        Add(fields, "i3.route_agent", route?.Agent);
        Add(fields, "i3.end_media_response_code", endMedia?.ResponseCode);
        Add(fields, "i3.end_media_disconnect_reason", endMedia?.DisconnectReason);
        // QoS fields come only from EndMedia.
        AddQos(fields, endMedia?.VoiceQos);
        Add(fields, "i3.cdr_start_time", cdr?.CdrStartTime);
        Add(fields, "i3.cdr_presented_time", cdr?.CdrPresentedTime);
        Add(fields, "i3.cdr_answered_time", cdr?.CdrAnsweredTime);
        Add(fields, "i3.cdr_end_time", cdr?.CdrEndTime);
        Add(fields, "i3.cdr_transfer_time", cdr?.CdrTransferTime);
        Add(fields, "i3.cdr_job_number", cdr?.CdrJobNumber);
        Add(fields, "i3.cdr_external_transfer_attempts", cdr?.CdrExternalTransferAttempts);
        // Can be empty but not null when events matched yet none carried usable values.
        return fields;
    }

    /// <summary>
    /// Sorting by parsed time and then by ordinal RawXml makes the choice independent of input
    /// order.
    /// </summary>
    private static I3LogEvent SelectEvent(string eventType, IEnumerable<I3LogEvent> events, string? recordedMediaId)
    {
        var ordered = events
            .OrderBy(EventTimestamp)
            .ThenBy(evt => evt.RawXml, StringComparer.Ordinal)
            .ToArray();
        // With a recorded media id, the earliest Answer with that label is taken, falling back to
        // the earliest Answer overall. Every other type takes its latest event.
        return string.Equals(eventType, "Answer", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(recordedMediaId)
            ? ordered.FirstOrDefault(evt => string.Equals(evt.MediaLabel, recordedMediaId, StringComparison.OrdinalIgnoreCase)) ?? ordered.First()
            : string.Equals(eventType, "Answer", StringComparison.OrdinalIgnoreCase)
                ? ordered.First()
                : ordered.Last();
    }

    /// <summary>
    /// A label-less Answer is always excluded. Other events are kept when no recorded id is given,
    /// when they carry no label, or when their label matches ignoring case. For example, with id
    /// "m2", Answer "m1" is dropped, Answer "M2" is kept and an unlabelled EndCall is kept.
    /// </summary>
    internal static bool IsEventForRecordingLeg(I3LogEvent evt, string? recordedMediaId)
    {
        if (string.Equals(evt.EventType, "Answer", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(evt.MediaLabel))
        {
            return false;
        }
        return string.IsNullOrWhiteSpace(recordedMediaId) ||
               string.IsNullOrWhiteSpace(evt.MediaLabel) ||
               string.Equals(evt.MediaLabel, recordedMediaId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// TryParse uses the current culture. Unparseable timestamps become MinValue and so sort first,
    /// which means a non-Answer event with a bad timestamp is chosen only when no event of its type
    /// parses.
    /// </summary>
    private static DateTimeOffset EventTimestamp(I3LogEvent evt)
    {
        return DateTimeOffset.TryParse(evt.Timestamp, out var value)
            ? value
            : DateTimeOffset.MinValue;
    }

    private static string? FirstValue(params string?[] values)
    {
        // Like FirstMeaningful, this skips ".", which Add would drop anyway.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value) && value != ".");
    }

    /// <summary>
    /// Returns null when every value is null, whitespace or ".".
    /// </summary>
    private static string? FirstMeaningful(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value) && value != ".");
    }

    /// <summary>
    /// The indexer overwrites rather than throwing if a key is written twice.
    /// </summary>
    private static void Add(IDictionary<string, string> target, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value) && value != ".")
        {
            target[key] = value;
        }
    }

    /// <summary>
    /// Each nullable value is turned into a string with its own ToString, and null ones are skipped
    /// by Add.
    /// </summary>
    private static void AddQos(IDictionary<string, string> target, I3VoiceQos? qos)
    {
        if (qos is null)
        {
            return;
        }

        Add(target, "i3.qos.media_ip_source_addr", qos.MediaIpSourceAddr);
        Add(target, "i3.qos.media_ip_dest_addr", qos.MediaIpDestAddr);
        Add(target, "i3.qos.media_udp_rtp_source_port", qos.MediaUdpRtpSourcePort?.ToString());
        Add(target, "i3.qos.media_udp_rtp_dest_port", qos.MediaUdpRtpDestPort?.ToString());
        Add(target, "i3.qos.media_num_of_ip_pkt_rxed", qos.MediaNumOfIpPktRxed?.ToString());
        Add(target, "i3.qos.media_num_of_ip_pkt_txed", qos.MediaNumOfIpPktTxed?.ToString());
        Add(target, "i3.qos.media_num_of_ip_errored_pkt_rxed", qos.MediaNumOfIpErroredPktRxed?.ToString());
        Add(target, "i3.qos.media_num_of_rtp_pkt_rxed", qos.MediaNumOfRtpPktRxed?.ToString());
        Add(target, "i3.qos.media_num_of_rtp_pkt_txed", qos.MediaNumOfRtpPktTxed?.ToString());
        Add(target, "i3.qos.media_num_of_rtp_pkt_lost", qos.MediaNumOfRtpPktLost?.ToString());
        Add(target, "i3.qos.media_num_of_rtp_pkt_discarded", qos.MediaNumOfRtpPktDiscarded?.ToString());
        Add(target, "i3.qos.media_rtp_jitter", qos.MediaRtpJitter?.ToString());
        Add(target, "i3.qos.media_rtp_latency", qos.MediaRtpLatency?.ToString());
        Add(target, "i3.qos.media_num_of_rtcp_pkt_rxed", qos.MediaNumOfRtcpPktRxed?.ToString());
        Add(target, "i3.qos.media_num_of_rtcp_pkt_txed", qos.MediaNumOfRtcpPktTxed?.ToString());
        Add(target, "i3.qos.media_far_end_packet_lost_percentage", qos.MediaFarEndPacketLostPercentage?.ToString());
        Add(target, "i3.qos.media_far_end_cumulative_packet_lost", qos.MediaFarEndCumulativePacketLost?.ToString());
        Add(target, "i3.qos.media_far_end_interarrival_jitter", qos.MediaFarEndInterarrivalJitter?.ToString());
    }
}
