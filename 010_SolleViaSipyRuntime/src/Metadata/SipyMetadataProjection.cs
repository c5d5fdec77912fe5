/*
 * Builds a new call snapshot whose business metadata holds an ANI and a position taken from one
 * configured provider: the SIPREC XML participants, a PRR record with a matching X-Call-Id, or
 * correlated I3 log events. Apply first filters the structural metadata for the provider and
 * stamps the provider key. It then picks a raw ANI and workstation, and carries unset keys over
 * from the previous snapshot when that snapshot came from the same provider. Last, it writes the
 * normalized fresh values over them, so a fresh value replaces a carried one. AniUser and
 * NormalizePhoneNumber reduce any ANI to at most ten digits.
 */
using SolleVia.Sipy.Core.SipRec.Contracts;
using SolleVia.Sipy.Metadata;

namespace SolleVia.Sipy.Runtime.Metadata;

public static class SipyMetadataProjection
{
    public const string ProviderKey = "sipy.metadata.provider";
    public const string AniKey = "sipy.metadata.ani";
    public const string PositionKey = "sipy.metadata.position";
    internal const string XmlAniPathKey = "sipy.metadata.xml_ani_path";

    /// <summary>
    /// Trims each colon-separated segment of the configured custom XML path.
    /// A null value means the path is absent or has an empty segment.
    /// </summary>
    public static string? NormalizeXmlPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Each segment is trimmed: " a : b " becomes "a:b", while "a::b" splits to "a", "" and "b"
        // and so returns null.
        var segments = path.Split(':', StringSplitOptions.TrimEntries);
        return segments.Any(string.IsNullOrWhiteSpace) ? null : string.Join(':', segments);
    }

    public static SipRecCallSnapshot Apply(
        SipRecCallSnapshot structural, SipyMetadataOptions options,
        SipyPrrMetadata? prr = null, IReadOnlyCollection<I3LogEvent>? i3 = null,
        SipRecCallSnapshot? previous = null)
    {
        options.Validate();
        // For siprec_xml, every earlier sipy.metadata.* key is dropped, ignoring case, and is
        // rebuilt below. Other providers keep only keys that start with "cloud.", matched
        // case-sensitively.
        var metadata = options.Provider == "siprec_xml"
            ? structural.BusinessMetadata
                .Where(pair => !pair.Key.StartsWith("sipy.metadata.", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
            : structural.BusinessMetadata
                .Where(pair => pair.Key.StartsWith("cloud.", StringComparison.Ordinal))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // The stamped provider is what the next call compares against when deciding whether to
        // carry values forward.
        metadata[ProviderKey] = options.Provider;

        string? aniSource = null;
        string? durableWorkstation = null;
        if (options.Provider == "siprec_xml")
        {
            // The recorded party is the caller for Inbound calls and the call taker otherwise.
            var role = structural.Direction == SipRecCallDirection.Inbound
                ? SipRecParticipantRole.Caller
                : SipRecParticipantRole.CallTaker;
            // If no participant has the role, participant is null and no XML ANI is found.
            var participant = structural.Participants.FirstOrDefault(item => item.Role == role);

            if (options.AniSource == "SIPREC_CUSTOM")
            {
                // Resolve the configured parsed leaf on every delta and never
                // fall back to the participant identity.
                var customPath = NormalizeXmlPath(options.AniPath);
                // If no participant matches, or customPath is null, the lookup yields a default
                // pair whose Value is null, so no fresh ANI is set.
                metadata[XmlAniPathKey] = customPath;
                aniSource = participant?.ExtensionMetadata
                    .FirstOrDefault(pair => pair.Key.Equals(customPath, StringComparison.OrdinalIgnoreCase))
                    .Value;
            }
            else
            {
                // The participant ID is used as a fallback only when the nameId gives no user and
                // the ID is not opaque; the raw ID is used if it has no AOR user either.
                aniSource = SipRecXmlIdentity.AorUser(participant?.NameId);
                if (aniSource is null
                    && participant is not null
                    && !SipRecXmlIdentity.IsOpaqueParticipantId(participant.ParticipantId))
                {
                    // Compatibility with non conformant opaque nameId values.
                    aniSource = SipRecXmlIdentity.AorUser(participant.ParticipantId)
                        ?? participant.ParticipantId;
                }
            }
        }
        else if (options.Provider == "prr" &&
                 prr is not null &&
                 string.Equals(prr.XCallId, structural.XCallId, StringComparison.OrdinalIgnoreCase))
        {
            // A PRR record is used only when its XCallId equals the snapshot's XCallId, ignoring
            // case.
            aniSource = prr.Ani;
            durableWorkstation = PrrPositionIdentifier.Resolve(
                options.PrrPositionSource,
                options.PrrPositionPath,
                prr.UserName,
                prr.StationName,
                prr.Metadata);
        }
        else if (options.Provider == "i3" && i3 is not null)
        {
            // The corroborated set holds the recorded media ID and the label of the first active
            // stream, when these are non-blank.
            var corroborated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(structural.RecordedMediaId))
                corroborated.Add(structural.RecordedMediaId);
            if (!string.IsNullOrWhiteSpace(structural.MediaStreams.FirstOrDefault(item => item.IsActive)?.Label))
                corroborated.Add(structural.MediaStreams.First(item => item.IsActive).Label!);
            // An event is kept if it matches the NENA call ID or the recorded media ID. Answer
            // events must also name a corroborated media label or workstation: an Answer with
            // workstation "WS1" is dropped unless the recorded media ID or the active label is
            // "WS1". Other event types pass the second filter.
            var relevant = i3.Where(evt =>
                    (!string.IsNullOrWhiteSpace(structural.NenaIdentifiers?.CallId) &&
                     string.Equals(evt.CallIdentifier, structural.NenaIdentifiers!.CallId,
                         StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(structural.RecordedMediaId) &&
                     string.Equals(evt.MediaLabel, structural.RecordedMediaId,
                         StringComparison.OrdinalIgnoreCase)))
                .Where(evt =>
                    !string.Equals(evt.EventType, "Answer", StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrWhiteSpace(evt.MediaLabel) && corroborated.Contains(evt.MediaLabel) ||
                    !string.IsNullOrWhiteSpace(evt.Workstation) && corroborated.Contains(evt.Workstation))
                .ToArray();
            var projected = I3MetadataProjector.Project(relevant,
                structural.RecordedMediaId, options.AniSource);
            if (projected is not null)
            {
                // Projected pairs are written before the carry-forward, so they win over the
                // previous snapshot's i3.* values.
                foreach (var pair in projected)
                    metadata[pair.Key] = pair.Value;
                aniSource = projected.GetValueOrDefault("i3.ani");
                durableWorkstation = projected.GetValueOrDefault("i3.workstation");
            }
        }

        // Keep previously resolved values from the same provider; for I3 only
        // within the same recorded media.
        if (previous?.BusinessMetadata.GetValueOrDefault(ProviderKey) == options.Provider &&
            (options.Provider != "i3" || string.Equals(
                previous.RecordedMediaId, structural.RecordedMediaId,
                StringComparison.OrdinalIgnoreCase)))
        {
            // TryAdd fills only the keys that this pass left unset. When previous is null, its
            // provider lookup is null and never equals options.Provider, so nothing is carried.
            foreach (var pair in previous.BusinessMetadata.Where(pair =>
                pair.Key.Equals(AniKey, StringComparison.Ordinal) ||
                pair.Key.Equals(PositionKey, StringComparison.Ordinal) ||
                pair.Key.StartsWith("i3.", StringComparison.Ordinal)))
                metadata.TryAdd(pair.Key, pair.Value);
        }
        // A "." counts as no value. If AniUser returns an empty string, any carried ANI stays.
        if (!string.IsNullOrWhiteSpace(aniSource) && aniSource != ".")
        {
            var value = AniUser(aniSource);
            if (value is { Length: > 0 })
                metadata[AniKey] = value;
        }
        if (!string.IsNullOrWhiteSpace(durableWorkstation) && durableWorkstation != ".")
            metadata[PositionKey] = durableWorkstation.Trim();

        // The role that matches the direction gets i3.caller_name and the opposite role gets
        // i3.agent; other roles get null. For prr, i3.* keys exist only if they were carried from
        // the previous metadata.
        var participants = options.Provider == "siprec_xml"
            ? structural.Participants
            // Mirror the I3 caller name and agent beneath the matching roles.
            : structural.Participants.Select(participant => new SipRecCallParticipant(
                participant.ParticipantId, participant.Role, participant.NameId,
                participant.Role == (structural.Direction == SipRecCallDirection.Inbound
                    ? SipRecParticipantRole.Caller : SipRecParticipantRole.CallTaker)
                    ? metadata.GetValueOrDefault("i3.caller_name") :
                    participant.Role == (structural.Direction == SipRecCallDirection.Inbound
                        ? SipRecParticipantRole.CallTaker : SipRecParticipantRole.Caller)
                    ? metadata.GetValueOrDefault("i3.agent") : null)).ToArray();

        // Direction is copied through the initializer because it is not a constructor argument.
        return new SipRecCallSnapshot(
            structural.CallId, structural.StartedAt, structural.TenantRouting,
            structural.MetadataMode, participants, structural.MediaStreams,
            structural.NenaIdentifiers, structural.RecordedMediaId, metadata, structural.XCallId)
        { Direction = structural.Direction };
    }

    /// <summary>
    /// Example: "&lt;sip:+1 (555) 123-4567@host;user=phone&gt;" loses its brackets and scheme, is
    /// cut at '@' to "+1 (555) 123-4567", and then reduces to "5551234567". The result is an empty
    /// string when no digits remain.
    /// </summary>
    internal static string AniUser(string value)
    {
        var trimmed = value.Trim().Trim('<', '>');
        if (trimmed.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[5..];
        else if (trimmed.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[4..];
        var delimiter = trimmed.IndexOfAny(['@', ';', '?']);
        return NormalizePhoneNumber(delimiter < 0 ? trimmed : trimmed[..delimiter]) ?? string.Empty;
    }

    public static string? NormalizePhoneNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return null;

        // Only the last ten digits are kept, so "15551234567" becomes "5551234567"; shorter digit
        // strings are returned whole.
        return digits.Length <= 10 ? digits : digits[^10..];
    }
}
