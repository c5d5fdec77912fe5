/*
 * Maps SIP call participants to configured positions. UpdatePositions takes a snapshot of the
 * position list and groups it by each position's matcher name, and it can also keep radio and
 * non-radio groups apart. The mapping methods get an identifier from the participant (SIP user,
 * contact host, agent-name metadata, AOR or a custom metadata path) and search the groups for it,
 * trying radio groups first when radio is enabled. For the INVITE_REGEX and OK_REGEX wire sources,
 * the identifier is captured from the raw INVITE or its 200 OK once the dialog is confirmed.
 * Successful participant matches are cached until the next UpdatePositions, and all shared state
 * is read and written under _positionsLock.
 */
using System.Text.RegularExpressions;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Runtime.Metadata;
using ObmeNo.Models.Realtime;
using Serilog;
using Serilog.Events;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Service for mapping SIP participants to positions using SIPY identifier extraction
/// </summary>
public class PositionMapper : IDisposable
{
    /// <summary>
    /// Matcher names are compared against trimmed, upper-cased input in ResolveIdentifier.
    /// Positions with no PositionMatcher fall into the SIP_USER group.
    /// </summary>
    private const string MatcherSipUser = "SIP_USER";
    private const string MatcherIpAddress = "IP_ADDRESS";
    private const string MatcherSiprecAmAgentName = "SIPREC_AM_AGENT_NAME";
    private const string MatcherSiprecAor = "SIPREC_AOR";
    private const string MatcherSiprecCustom = "SIPREC_CUSTOM";
    /// <summary>
    /// ASSIST is the wire source used when none is configured, and it means no identifier source
    /// override. INVITE_REGEX and OK_REGEX send non-synthetic mapping down the raw-message regex
    /// path instead.
    /// </summary>
    internal const string WireAssistMatcher = "ASSIST";
    internal const string WireInviteRegex = "INVITE_REGEX";
    internal const string WireOkRegex = "OK_REGEX";
    /// <summary>
    /// A raw SIP message longer than this is not searched at all, and the regex path returns null
    /// for it.
    /// </summary>
    private const int MaxRegexInputLength = 65_536;

    /// <summary>
    /// Holds the trimmed, upper-cased wire source, or ASSIST when the configured value is blank.
    /// Other values are kept as given and later used as an identifier source override.
    /// </summary>
    private readonly string _wireIdentifierSource;
    /// <summary>
    /// Non-null only when the wire source is INVITE_REGEX or OK_REGEX; CreateWireRegex returns null
    /// for every other source.
    /// </summary>
    private readonly Regex? _wireIdentifierRegex;

    private readonly ILogger _logger;
    /// <summary>
    /// Source and metadata path used for direct SIPREC participants (the SipyCallParticipantContext
    /// overloads). Null means the matcher groups decide.
    /// </summary>
    private readonly string? _directSipRecIdentifierSource;
    private readonly string? _directSipRecIdentifierPath;
    /// <summary>
    /// Source and metadata path used when a SIP participant is flagged as synthetic SIPREC.
    /// </summary>
    private readonly string? _syntheticSipRecIdentifierSource;
    private readonly string? _syntheticSipRecIdentifierPath;
    /// <summary>
    /// Guards the position list, the radio and legacy flags, all three group dictionaries and the
    /// participant cache.
    /// </summary>
    private readonly Lock _positionsLock = new();

    private List<Position> _positions = [];
    private bool _radioEnabled;
    private bool _legacyMatching;
    /// <summary>
    /// Each dictionary maps a matcher name to its positions. Groups are tried in the dictionary's
    /// enumeration order, and the first group that matches wins.
    /// </summary>
    private Dictionary<string, List<Position>> _allGroups = [];
    private Dictionary<string, List<Position>> _radioGroups = [];
    private Dictionary<string, List<Position>> _nonRadioGroups = [];

    // Participant mapping cache, cleared whenever positions are updated.
    // Key: (participantId, role, identifierSource, identifierPath, identifier, agentName, contactHost, aor).
    private readonly Dictionary<(string? ParticipantId, ParticipantRole Role, string? IdentifierSource, string? IdentifierPath,
        string? Identifier, string? AgentName, string? ContactHost, string? Aor), PositionMatch> _participantCache = [];

    /// <summary>
    /// Set at the end of Dispose. Only UpdatePositions checks it; the mapping methods still run,
    /// against the cleared collections.
    /// </summary>
    private bool _disposed;

    public PositionMapper(
        ILogger logger,
        string? directSipRecIdentifierSource = null,
        string? directSipRecIdentifierPath = null,
        string? syntheticSipRecIdentifierSource = null,
        string? syntheticSipRecIdentifierPath = null,
        string? wireIdentifierSource = null,
        string? wireIdentifierPattern = null)
    {
        // Example: " invite_regex " becomes "INVITE_REGEX". CreateWireRegex gets the raw value and
        // normalizes it the same way itself.
        _wireIdentifierSource = string.IsNullOrWhiteSpace(wireIdentifierSource)
            ? WireAssistMatcher : wireIdentifierSource.Trim().ToUpperInvariant();
        // Throws ArgumentException for a regex source without a valid one-group pattern, so a bad
        // configuration fails at construction rather than per call.
        _wireIdentifierRegex = CreateWireRegex(wireIdentifierSource, wireIdentifierPattern);
        _logger = logger.ForContext<PositionMapper>();
        // Blank sources become null so the IsNullOrWhiteSpace override check in
        // MapParticipantToPositionCore falls back to group matching.
        _directSipRecIdentifierSource = string.IsNullOrWhiteSpace(directSipRecIdentifierSource) ? null : directSipRecIdentifierSource.Trim();
        // Paths go through the same NormalizeXmlPath call that ResolveCustomMetadata applies
        // before its metadata lookup.
        _directSipRecIdentifierPath = NormalizeMetadataPath(directSipRecIdentifierPath);
        _syntheticSipRecIdentifierSource = string.IsNullOrWhiteSpace(syntheticSipRecIdentifierSource)
            ? null
            : syntheticSipRecIdentifierSource.Trim();
        _syntheticSipRecIdentifierPath = NormalizeMetadataPath(syntheticSipRecIdentifierPath);
    }

    public void UpdatePositions(
        List<Position> positions,
        bool radioEnabled = false,
        bool legacyMatching = false)
    {
        // Checked outside the lock, so the caller's position list is not copied after Dispose.
        if (_disposed)
        {
            _logger.Warning("Cannot update positions - mapper disposed");
            return;
        }

        lock (_positionsLock)
        {
            // Copies the caller's list so later changes to it do not alter the groups; the
            // Position objects themselves are shared.
            _positions = [.. positions];
            _radioEnabled = radioEnabled;
            _legacyMatching = legacyMatching;

            _allGroups = GroupByMatcher(_positions);
            // With radio enabled, radio and non-radio positions are grouped separately so matching
            // can prefer radio positions. Otherwise both are emptied and only _allGroups is used.
            if (_radioEnabled)
            {
                _radioGroups = GroupByMatcher(_positions.Where(p => p.Type == PositionType.RADIO));
                _nonRadioGroups = GroupByMatcher(_positions.Where(p => p.Type != PositionType.RADIO));
            }
            else
            {
                _radioGroups = [];
                _nonRadioGroups = [];
            }

            // Clear participant cache when positions are updated
            _participantCache.Clear();

            _logger.Information("Updated positions list with {Count} positions",
                _positions.Count);

            // Guarding with IsEnabled avoids looping over every position when debug logging is
            // off.
            if (_logger.IsEnabled(LogEventLevel.Debug))
            {
                foreach (var position in _positions)
                {
                    _logger.Debug("Position: {Position} - IdentifierCount: {Count}",
                        position.Identifier ?? position.Name,
                        position.Identifiers.Count);
                }
            }
        }
    }

    public List<Position> GetPositions()
    {
        lock (_positionsLock)
        {
            // Returns a copy so callers can enumerate it without holding the lock and without
            // seeing later updates.
            return _positions.ToList();
        }
    }

    /// <summary>
    /// Thin wrapper that drops the matched identifier and keeps only the position.
    /// </summary>
    public Position? MapParticipantToPosition(
        SIPParticipant participant,
        ParticipantRole role,
        string? callId = null,
        bool isSyntheticSipRec = false)
        => MapParticipantToPositionMatch(participant, role, callId, isSyntheticSipRec)?.Position;

    internal PositionMatch? MapParticipantToPositionMatch(
        SIPParticipant participant,
        ParticipantRole role,
        string? callId = null,
        bool isSyntheticSipRec = false,
        SIPDialog? dialog = null)
    {
        ArgumentNullException.ThrowIfNull(participant);
        // For non-synthetic participants, regex wire sources bypass participant-based matching and
        // the cache completely. Synthetic SIPREC participants always take the participant path.
        if (!isSyntheticSipRec && _wireIdentifierSource is WireInviteRegex or WireOkRegex)
        {
            // Returns null until the dialog is confirmed. Nothing is cached on this path, so a
            // later call after confirmation can still succeed.
            if (dialog is null || dialog.CurrentState != SolleVia.Sipy.Core.SIP.DialogState.Confirmed) return null;
            // INVITE_REGEX reads the initial INVITE; OK_REGEX reads the 200 OK to that INVITE.
            string? message = _wireIdentifierSource == WireInviteRegex
                ? dialog.InitialInviteRawMessage : dialog.InitialInviteOkRawMessage;
            return MatchWireRegex(role, message, callId);
        }

        // CallTaker maps to the Controller role and every other role maps to Caller. Synthetic
        // calls use the synthetic source and path. Otherwise the wire source is the override
        // unless it is ASSIST; for example, IP_ADDRESS matches ContactHost against every group,
        // whatever each group's own matcher.
        return MapParticipantToPositionCore(
            SipyCallParticipantContext.FromSip(
                participant,
                role is ParticipantRole.CallTaker ? SipyCallParticipantRole.Controller : SipyCallParticipantRole.Caller),
            role,
            callId,
            isSyntheticSipRec
                ? _syntheticSipRecIdentifierSource
                : _wireIdentifierSource is WireAssistMatcher ? null : _wireIdentifierSource,
            isSyntheticSipRec ? _syntheticSipRecIdentifierPath : null);
    }

    /// <summary>
    /// A blank source counts as supported because the constructor turns it into ASSIST. SIPREC
    /// matcher names are not accepted as wire sources.
    /// </summary>
    internal static bool IsSupportedWireIdentifierSource(string? source)
    {
        return string.IsNullOrWhiteSpace(source)
            || source.Trim().ToUpperInvariant() is WireAssistMatcher or MatcherSipUser
                or MatcherIpAddress or WireInviteRegex or WireOkRegex;
    }

    internal static Regex? CreateWireRegex(string? source, string? pattern)
    {
        // A null source becomes ASSIST. A whitespace-only source trims to an empty string, which
        // is not a regex source either, so both return null.
        string selected = source?.Trim().ToUpperInvariant() ?? WireAssistMatcher;
        if (selected is not WireInviteRegex and not WireOkRegex) return null;
        if (string.IsNullOrWhiteSpace(pattern))
            throw new ArgumentException(
                "A SIP message regex with exactly one capture group is required.", nameof(pattern));
        // The 50 ms timeout bounds each match, and MatchWireRegex catches the timeout and returns
        // null.
        var regex = new Regex(
            pattern,
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));
        // GetGroupNumbers includes group 0, the whole match. For example, "sip:(\w+)@" yields [0,
        // 1], which has length 2, while a pattern with two groups yields 3 and is rejected.
        if (regex.GetGroupNumbers().Length != 2)
            throw new ArgumentException(
                "The SIP message regex must have exactly one capture group.", nameof(pattern));
        return regex;
    }

    internal PositionMatch? MatchWireRegex(ParticipantRole role, string? rawMessage, string? callId)
    {
        // Only the call-taker side gets a position from the wire regex; any other role returns
        // null straight away.
        if (role is not ParticipantRole.CallTaker) return null;
        if (_wireIdentifierRegex is null || string.IsNullOrEmpty(rawMessage))
        {
            _logger.CallDebug(callId, "Position identifier source {Source} is not yet available", _wireIdentifierSource);
            return null;
        }
        if (rawMessage.Length > MaxRegexInputLength)
        {
            _logger.CallWarning(callId, "Accepted SIP message exceeds the position regex input limit");
            return null;
        }
        string? identifier;
        try
        {
            var regexMatch = _wireIdentifierRegex.Match(rawMessage);
            identifier = regexMatch.Success
                ? regexMatch.Groups[_wireIdentifierRegex.GetGroupNumbers()[1]].Value.Trim() : string.Empty;
        }
        catch (RegexMatchTimeoutException)
        {
            _logger.CallWarning(callId, "Position identifier regex timed out");
            return null;
        }
        if (string.IsNullOrWhiteSpace(identifier))
        {
            _logger.CallDebug(callId, "Position identifier regex found no captured value ({Source})", _wireIdentifierSource);
            return null;
        }
        // Matching takes the lock because it reads the groups and the radio flag, which
        // UpdatePositions replaces.
        lock (_positionsLock)
        {
            // Uses the same radio-first order as the override path. Each identifier is compared
            // against every position regardless of its group's matcher type.
            Position? position = !_radioEnabled
                ? TryMatchIdentifierAcrossGroups(identifier, _allGroups)
                : TryMatchIdentifierAcrossGroups(identifier, _radioGroups) ?? TryMatchIdentifierAcrossGroups(identifier, _nonRadioGroups);
            if (position is null)
                _logger.CallDebug(callId, "No position matched the selected wire SIP identifier ({Source})", _wireIdentifierSource);
            // The captured identifier is returned along with the position.
            return position is null ? null : new PositionMatch(position, identifier);
        }
    }

    public Position? MapParticipantToPosition(
        SipyCallParticipantContext participant,
        ParticipantRole role,
        string? callId = null) => MapParticipantToPositionMatch(participant, role, callId)?.Position;

    /// <summary>
    /// Direct SIPREC participants are matched with the configured direct source and path rather
    /// than the wire source.
    /// </summary>
    internal PositionMatch? MapParticipantToPositionMatch(
        SipyCallParticipantContext participant,
        ParticipantRole role,
        string? callId = null)
    {
        ArgumentNullException.ThrowIfNull(participant);
        return MapParticipantToPositionCore(participant, role, callId, _directSipRecIdentifierSource, _directSipRecIdentifierPath);
    }

    private PositionMatch? MapParticipantToPositionCore(
        SipyCallParticipantContext participant,
        ParticipantRole role,
        string? callId,
        string? identifierSourceOverride,
        string? identifierPathOverride)
    {
        // Built outside the lock. The key includes the resolved identifier, agent name, contact
        // host and AOR, so any change in participant data misses the cache.
        var cacheKey = BuildCacheKey(participant, role, identifierSourceOverride, identifierPathOverride);
        PositionMatch? result;

        lock (_positionsLock)
        {
            // Check participant cache first.
            if (_participantCache.TryGetValue(cacheKey, out var cached))
                return cached;

            // Priority 1: Use identifier source override when configured
            if (!string.IsNullOrWhiteSpace(identifierSourceOverride))
            {
                // When an override is configured and gives no identifier, the result is null;
                // group matching is not tried as a fallback.
                result = TryMatchUsingIdentifierSource(
                    participant,
                    role,
                    identifierSourceOverride,
                    identifierPathOverride,
                    callId);
            }
            // Radio positions first, then the remaining positions
            else if (_radioEnabled)
            {
                // Non-radio groups are searched only when no radio group yields a match.
                result = TryMatchAcrossGroups(participant, role, _radioGroups, callId)
                      ?? TryMatchAcrossGroups(participant, role, _nonRadioGroups, callId);
            }
            // Match across all matcher groups
            else
            {
                result = TryMatchAcrossGroups(participant, role, _allGroups, callId);
            }

            // Only successful matches are stored, so a participant that failed to match is
            // evaluated again on every call.
            if (result is not null)
                _participantCache[cacheKey] = result;
        }

        if (result is null)
        {
            _logger.CallDebug(callId, "No position match for {Role} participant (contactHost={ContactHost})",
                role,
                participant.ContactHost);
            return null;
        }

        return result;
    }

    private PositionMatch? TryMatchUsingIdentifierSource(
        SipyCallParticipantContext participant,
        ParticipantRole role,
        string identifierSource,
        string? identifierPath,
        string? callId)
    {
        // Resolves one identifier with the override source and path, then compares it against
        // positions in every group.
        var identifier = ResolveIdentifier(participant, identifierSource, identifierPath);

        if (string.IsNullOrWhiteSpace(identifier))
            return null;

        Position? position = !_radioEnabled
            ? TryMatchIdentifierAcrossGroups(identifier, _allGroups)
            : TryMatchIdentifierAcrossGroups(identifier, _radioGroups)
              ?? TryMatchIdentifierAcrossGroups(identifier, _nonRadioGroups);

        if (position != null)
        {
            _logger.CallDebug(callId, "Mapped {Role} participant via {IdentifierSource} to position {Position}",
                role, identifierSource, position.Identifier ?? position.StationId ?? position.Name);
            return new PositionMatch(position, identifier);
        }

        return null;
    }

    /// <summary>
    /// Walks the groups in enumeration order and returns the first position found.
    /// </summary>
    private Position? TryMatchIdentifierAcrossGroups(string identifier, Dictionary<string, List<Position>> groups)
    {
        foreach (var group in groups.Values)
        {
            var position = TryMatchInGroup(group, identifier, _legacyMatching);
            if (position != null)
                return position;
        }

        return null;
    }

    /// <summary>
    /// Returns the first position whose <see cref="Position.StationId"/> equals the given
    /// identifier (case-insensitive).
    /// </summary>
    /// <param name="stationId">Station identifier to look up.</param>
    public Position? GetPositionByStationId(string? stationId)
    {
        // A null or blank station id returns null without taking the lock.
        if (string.IsNullOrWhiteSpace(stationId))
            return null;

        var trimmed = stationId.Trim();
        lock (_positionsLock)
        {
            // Both sides are trimmed and compared ordinal and case-insensitively, and the first
            // position in list order wins.
            return _positions.FirstOrDefault(p =>
                !string.IsNullOrWhiteSpace(p.StationId) &&
                string.Equals(p.StationId.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Matches a caller-supplied identifier without resolving anything from a participant. With
    /// radio enabled, only non-radio positions are searched. The source argument is used only in
    /// log messages.
    /// </summary>
    public Position? MapIdentifierToPosition(string identifier, string source, string? callId = null)
    {
        lock (_positionsLock)
        {
            var groups = _radioEnabled ? _nonRadioGroups : _allGroups;
            foreach (var (_, posGroup) in groups)
            {
                var position = TryMatchInGroup(posGroup, identifier, _legacyMatching);
                if (position != null)
                {
                    _logger.CallDebug(callId, "[{Source}] Matched identifier to position {Position}",
                        source, position.Identifier ?? position.StationId ?? position.Name);
                    return position;
                }
            }

            _logger.CallDebug(callId, "[{Source}] No position match for identifier {Identifier}", source, identifier);
            return null;
        }
    }

    private PositionMatch? TryMatchAcrossGroups(
        SipyCallParticipantContext participant,
        ParticipantRole role,
        Dictionary<string, List<Position>> groups,
        string? callId)
    {
        // Returns early when grouping produced nothing, for example when radio is disabled and the
        // radio dictionaries were emptied.
        if (groups.Count == 0)
            return null;

        foreach (var (matcherType, posGroup) in groups)
        {
            // Each group's key decides what is read from the participant; an IP_ADDRESS group
            // compares ContactHost. A SIPREC_CUSTOM group has no path here, resolves to null and
            // is skipped.
            var identifier = ResolveIdentifier(participant, matcherType);
            if (string.IsNullOrEmpty(identifier))
                continue;

            var position = TryMatchInGroup(posGroup, identifier, _legacyMatching);
            if (position != null)
            {
                _logger.CallDebug(callId, "Mapped {Role} participant via {MatcherType} to position {Position}",
                    role, matcherType, position.Identifier ?? position.StationId ?? position.Name);
                // Group matching returns no identifier in the PositionMatch, unlike the override
                // and regex paths.
                return new PositionMatch(position, null);
            }
        }

        return null;
    }

    /// <summary>
    /// With a null source, ResolveIdentifier falls through to the default case, so the key holds
    /// participant.User. The same participant in two roles gets two entries.
    /// </summary>
    private static (string? ParticipantId, ParticipantRole Role, string? IdentifierSource, string? IdentifierPath,
        string? Identifier, string? AgentName, string? ContactHost, string? Aor) BuildCacheKey(
        SipyCallParticipantContext participant,
        ParticipantRole role,
        string? identifierSourceOverride,
        string? identifierPathOverride)
        => (participant.ParticipantId,
            role,
            identifierSourceOverride,
            identifierPathOverride,
            ResolveIdentifier(participant, identifierSourceOverride, identifierPathOverride),
            ResolveAgentName(participant),
            participant.ContactHost,
            participant.Aor);

    /// <summary>
    /// Keys are not normalized, so "sip_user" and "SIP_USER" form separate groups even though
    /// ResolveIdentifier reads both the same way.
    /// </summary>
    private static Dictionary<string, List<Position>> GroupByMatcher(IEnumerable<Position> positions)
    {
        return positions
            .GroupBy(p => p.PositionMatcher ?? MatcherSipUser)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>
    /// Resolves the identifier for the given matcher type from a SIP participant
    /// </summary>
    internal static string? ResolveIdentifier(SIPParticipant participant, string matcherType)
    {
        ArgumentNullException.ThrowIfNull(participant);
        // Wraps the SIP participant with the Unknown role; role does not affect which identifier
        // is resolved.
        return ResolveIdentifier(SipyCallParticipantContext.FromSip(participant, SipyCallParticipantRole.Unknown), matcherType);
    }

    internal static string? ResolveIdentifier(SipyCallParticipantContext participant, string? matcherType, string? customMetadataPath = null)
    {
        // A null or unknown matcher falls back to participant.User. SIP_USER and IP_ADDRESS return
        // raw values, while the SIPREC cases are trimmed and turn blank values into null.
        return matcherType?.Trim().ToUpperInvariant() switch
        {
            MatcherSipUser => participant.User,
            MatcherIpAddress => participant.ContactHost,
            MatcherSiprecAmAgentName => ResolveAgentName(participant),
            MatcherSiprecAor => NormalizeIdentifier(participant.Aor),
            MatcherSiprecCustom => ResolveCustomMetadata(participant, customMetadataPath),
            _ => participant.User
        };
    }

    private static string? ResolveCustomMetadata(SipyCallParticipantContext participant, string? customMetadataPath)
    {
        var path = NormalizeMetadataPath(customMetadataPath);
        // Returns null when no path is configured or the metadata has no entry for the normalized
        // path.
        if (path == null || !participant.Metadata.TryGetValue(path, out var customValue))
            return null;

        return NormalizeIdentifier(customValue);
    }

    internal static string? NormalizeMetadataPath(string? path) => SipyMetadataProjection.NormalizeXmlPath(path);

    /// <summary>
    /// Trims the value and returns null for empty results, so blank metadata never counts as an
    /// identifier.
    /// </summary>
    private static string? NormalizeIdentifier(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static string? ResolveAgentName(SipyCallParticipantContext participant)
    {
        // Reads the "AgentName" metadata entry. A literal "Null" in any letter case is treated as
        // absent; for example " null " gives null.
        if (!participant.Metadata.TryGetValue("AgentName", out var value))
        {
            return null;
        }

        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Equals("Null", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return trimmed;
    }

    private static Position? TryMatchInGroup(
        List<Position> positions,
        string identifier,
        bool legacyMatching)
    {
        // Exact case-insensitive identifier match first
        var match = positions.FirstOrDefault(p =>
            p.Identifiers.Any(id =>
                string.Equals(id, identifier, StringComparison.OrdinalIgnoreCase)));

        // An exact match returns the first position, in list order, that has any identifier equal
        // to the input.
        if (match != null)
            return match;

        // Legacy matching example: with identifiers "12" and "1234" and input "123456", both are
        // prefixes and "1234" wins as the longer one. On equal lengths, MaxBy keeps the first in
        // position order.
        if (!legacyMatching)
            return null;

        // Legacy matching: longest configured identifier that prefixes the given identifier
        return positions
            .SelectMany(p => p.Identifiers.Select(id => new { Position = p, Id = id }))
            .Where(x => identifier.StartsWith(x.Id, StringComparison.OrdinalIgnoreCase))
            .MaxBy(x => x.Id.Length)?.Position;
    }

    public void Dispose()
    {
        // A second Dispose call returns here and does not log or clear again.
        if (_disposed) return;

        _logger.Debug("Disposing PositionMapper");

        // Clear caches and groups.
        lock (_positionsLock)
        {
            // _positions is the mapper's own copy, so clearing it does not touch the caller's list
            // or lists returned earlier by GetPositions.
            _positions.Clear();
            _allGroups.Clear();
            _radioGroups.Clear();
            _nonRadioGroups.Clear();
            _participantCache.Clear();
        }

        // Set only after clearing, so UpdatePositions refuses further updates from here on.
        _disposed = true;
    }
}
