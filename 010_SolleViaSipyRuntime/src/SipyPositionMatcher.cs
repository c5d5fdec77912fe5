/*
 * Picks the platform position that a SIPREC call belongs to by pulling an identifier from the call
 * or one of its participants and comparing it with the identifiers configured on each position.
 * Resolve chooses between two paths. If the provider metadata names a profile, it does a direct
 * position lookup. Otherwise it walks the participants in role order and tries each configured
 * matcher group. The private helpers turn a participant into an identifier (SIP user, host,
 * agent-name leaf, AOR or a custom metadata path) and normalize SIP URIs so that both sides
 * compare in the same form.
 */
using System.Globalization;
using SolleVia.PlatformClient;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace SolleVia.Sipy.Runtime;

/// <summary>Platform position selected for a SIPREC call participant.</summary>
public sealed record SipyPositionSelection(
    PlatformPosition Position,
    string MatchedIdentifier,
    string? MatchedParticipantId = null);

public static class SipyPositionMatcher
{
    /// <summary>
    /// Matcher keys are compared in their normalized form (trimmed, upper-invariant), so a position
    /// configured with " sip_user " lands in this group.
    /// </summary>
    private const string MatcherSipUser = "SIP_USER";
    private const string MatcherIpAddress = "IP_ADDRESS";
    private const string MatcherSiprecAmAgentName = "SIPREC_AM_AGENT_NAME";
    private const string MatcherSiprecAor = "SIPREC_AOR";
    private const string MatcherSiprecCustom = "SIPREC_CUSTOM";

    /// <summary>Finds the unique matching position for one dual-stream SIPREC call snapshot.</summary>
    public static SipyPositionSelection? Resolve(
        SipRecCallSnapshot call,
        IEnumerable<PlatformPosition> positions,
        string? identifierSourceOverride = null,
        string? customMetadataPath = null)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(positions);

        var providerProfile = call.BusinessMetadata.GetValueOrDefault("sipy.metadata.provider");
        // For these two profiles the participants are ignored, and only User-type positions
        // listing the metadata position value (case-insensitive) can match.
        if (providerProfile is "prr" or "i3")
        {
            var identifier = call.BusinessMetadata.GetValueOrDefault("sipy.metadata.position");
            if (string.IsNullOrWhiteSpace(identifier))
                return null;

            // Take(2) is enough to tell a unique hit from an ambiguous one without scanning every
            // position.
            var candidates = positions
                .Where(position => position.Type == PlatformPositionType.User
                    && position.Identifiers.Any(value => string.Equals(
                        value, identifier, StringComparison.OrdinalIgnoreCase)))
                .Take(2)
                .ToArray();

            // Zero candidates or two or more candidates both yield null, so an ambiguous
            // identifier never picks a position arbitrarily.
            return candidates.Length == 1
                ? new SipyPositionSelection(candidates[0], identifier)
                : null;
        }

        // Inbound calls try the Caller first and every other direction tries the CallTaker first;
        // the opposite role is the fallback.
        var preferredRole = call.Direction == SipRecCallDirection.Inbound
            ? SipRecParticipantRole.Caller
            : SipRecParticipantRole.CallTaker;
        var fallbackRole = preferredRole == SipRecParticipantRole.Caller
            ? SipRecParticipantRole.CallTaker
            : SipRecParticipantRole.Caller;

        // Participants with any other role are dropped, and ParticipantId breaks ties so the order
        // does not depend on input order.
        var participants = call.Participants
            .Where(participant => participant.Role == preferredRole || participant.Role == fallbackRole)
            .OrderBy(participant => participant.Role == preferredRole ? 0 : 1)
            .ThenBy(participant => participant.ParticipantId, StringComparer.Ordinal)
            .ToArray();
        // GroupBy keeps groups in the order each matcher first appears, which sets which matcher
        // wins when several could match one participant.
        var positionGroups = positions
            .GroupBy(position => NormalizeMatcher(position.PositionMatcher))
            .ToArray();

        foreach (var participant in participants)
        {
            // An override matcher is applied across all positions regardless of their configured
            // matcher. If it finds nothing for this participant, the per-group matching below is
            // skipped and the next participant is tried.
            if (!string.IsNullOrWhiteSpace(identifierSourceOverride))
            {
                var overrideIdentifier = ResolveIdentifier(
                    participant,
                    identifierSourceOverride,
                    customMetadataPath);
                var overrideMatch = TryMatch(
                    positionGroups.SelectMany(group => group),
                    overrideIdentifier,
                    identifierSourceOverride);
                if (overrideMatch is null)
                    continue;

                return new SipyPositionSelection(
                    overrideMatch,
                    overrideIdentifier!,
                    MatchedParticipantId: participant.ParticipantId);
            }

            foreach (var group in positionGroups)
            {
                var identifier =
                    ResolveIdentifier(participant, group.Key, customMetadataPath);
                var match = TryMatch(group, identifier, group.Key);
                if (match is not null)
                    return new SipyPositionSelection(
                        match,
                        identifier!,
                        MatchedParticipantId: participant.ParticipantId);
            }
        }

        return null;
    }

    private static PlatformPosition? TryMatch(
        IEnumerable<PlatformPosition> positions,
        string? identifier,
        string matcher)
    {
        if (string.IsNullOrWhiteSpace(identifier))
            return null;

        // For AOR, both sides are compared after removing angle brackets and a sip:/sips: scheme,
        // so "<sip:a@b>" matches a configured "a@b".
        if (NormalizeMatcher(matcher) == MatcherSiprecAor)
        {
            var normalized = SipAddress(identifier);
            return normalized is null
                ? null
                : positions.FirstOrDefault(position => position.Identifiers.Any(
                    configured => string.Equals(
                        SipAddress(configured),
                        normalized,
                        StringComparison.OrdinalIgnoreCase)));
        }

        return positions.FirstOrDefault(position => position.Identifiers.Any(configured =>
            string.Equals(configured, identifier, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Gets the raw value for one normalized matcher key. An unknown key yields an empty string,
    /// which ResolveIdentifier turns into null, so that group never matches.
    /// </summary>
    private static string ResolveMatcher(
        SipRecCallParticipant participant,
        string matcher) => matcher switch
        {
            MatcherSipUser => SipUser(participant.NameId ?? participant.ParticipantId)
                ?? string.Empty,
            MatcherIpAddress => SipHost(participant.NameId ?? participant.ParticipantId)
                ?? string.Empty,
            MatcherSiprecAmAgentName => MetadataLeafValue(
                participant,
                "AgentName") ?? string.Empty,
            MatcherSiprecAor => participant.NameId?.Trim() ?? string.Empty,
            _ => string.Empty
        };

    private static string? ResolveIdentifier(
        SipRecCallParticipant participant,
        string matcher,
        string? customMetadataPath)
    {
        var normalized = NormalizeMatcher(matcher);
        // A custom matcher with no configured path yields null rather than reading some default
        // key.
        if (normalized == MatcherSiprecCustom)
            return string.IsNullOrWhiteSpace(customMetadataPath)
                ? null
                : MetadataValue(participant, customMetadataPath.Trim());

        var standardValue = ResolveMatcher(participant, normalized);
        return string.IsNullOrWhiteSpace(standardValue) ? null : standardValue.Trim();
    }

    /// <summary>
    /// A blank matcher counts as SIP_USER.
    /// </summary>
    private static string NormalizeMatcher(string matcher) => string.IsNullOrWhiteSpace(matcher)
        ? MatcherSipUser
        : matcher.Trim().ToUpperInvariant();

    private static string? MetadataValue(SipRecCallParticipant participant, string key)
    {
        // A missing key gives a pair with a null value, which normalizes to null.
        return NormalizeMetadataValue(participant.ExtensionMetadata.FirstOrDefault(
            pair => string.Equals(
                pair.Key,
                Metadata.SipyMetadataProjection.NormalizeXmlPath(key),
                StringComparison.OrdinalIgnoreCase)).Value);
    }

    private static string? MetadataLeafValue(
        SipRecCallParticipant participant,
        string leafName)
    {
        // Picks among keys whose last colon-separated segment equals the leaf name. The shallowest
        // key (fewest colons) wins, then case-insensitive key order, with ordinal order as the
        // final tie-break. The first non-null value is returned, so a deeper key is used when
        // shallower ones are blank.
        return participant.ExtensionMetadata
            .Where(pair =>
            {
                var key = pair.Key;
                // LastIndexOf returns -1 when there is no colon, so start is 0 and the whole key
                // is compared.
                var start = pair.Key.LastIndexOf(':') + 1;
                return string.Equals(
                    key[start..],
                    leafName,
                    StringComparison.OrdinalIgnoreCase);
            })
            .OrderBy(pair => pair.Key.Count(character => character == ':'))
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => NormalizeMetadataValue(pair.Value))
            .FirstOrDefault(candidate => candidate is not null);
    }

    private static string? NormalizeMetadataValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = value.Trim();
        // A literal "Null" text value is treated the same as a missing value.
        return normalized.Equals("Null", StringComparison.OrdinalIgnoreCase)
            ? null
            : normalized;
    }

    /// <summary>
    /// Example: "&lt;sip:1001;user=phone@host&gt;" becomes "1001;user=phone@host" and then "1001".
    /// When '@' is absent or first, the whole address is treated as user info.
    /// </summary>
    private static string? SipUser(string? value)
    {
        var address = SipAddress(value);
        if (address is null)
            return null;

        var atIndex = address.IndexOf('@');
        var userInfo = atIndex > 0 ? address[..atIndex] : address;
        var parameterIndex = userInfo.IndexOf(';');
        return (parameterIndex >= 0 ? userInfo[..parameterIndex] : userInfo).Trim();
    }

    private static string? SipHost(string? value)
    {
        var address = SipAddress(value);
        if (address is null)
            return null;

        var atIndex = address.IndexOf('@');
        if (atIndex < 0 || atIndex == address.Length - 1)
            return null;

        var host = address[(atIndex + 1)..];
        var parameterIndex = host.IndexOfAny([';', '?']);
        var withoutParameters = (parameterIndex >= 0 ? host[..parameterIndex] : host).Trim();
        if (withoutParameters.Length == 0)
            return null;

        // In bracketed IPv6, closing <= 1 covers both a missing ']' (-1) and an empty "[]". Only
        // an empty remainder or a valid ":port" may follow the bracket.
        if (withoutParameters[0] == '[')
        {
            var closing = withoutParameters.IndexOf(']');
            if (closing <= 1)
                return null;

            var suffix = withoutParameters.AsSpan(closing + 1);
            if (!suffix.IsEmpty && !IsPortSuffix(suffix))
                return null;

            return withoutParameters[1..closing];
        }

        // A port is stripped only when there is exactly one colon, so an unbracketed IPv6 host
        // such as "fe80::1" is returned whole.
        var port = withoutParameters.LastIndexOf(':');
        return port > 0
            && port == withoutParameters.IndexOf(':')
            && IsPortSuffix(withoutParameters.AsSpan(port))
            ? withoutParameters[..port]
            : withoutParameters;
    }

    /// <summary>
    /// Accepts ':' followed by one or more ASCII digits that fit in a ushort, so ":5060" passes and
    /// ":65536" or ":" fails.
    /// </summary>
    private static bool IsPortSuffix(ReadOnlySpan<char> suffix)
    {
        if (suffix.Length <= 1 || suffix[0] != ':')
            return false;

        var digits = suffix[1..];
        foreach (var character in digits)
        {
            if (!char.IsAsciiDigit(character))
                return false;
        }

        return ushort.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Only whitespace, surrounding angle brackets and the scheme are removed; parameters stay.
    /// Input such as "&lt;&gt;" returns an empty string, not null.
    /// </summary>
    private static string? SipAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = value.Trim().Trim('<', '>');
        if (normalized.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[5..];
        else if (normalized.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[4..];

        return normalized;
    }
}
