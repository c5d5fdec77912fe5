/*
 * Reads line-type discovery settings into a policy that classifies calls as "911", "ADMIN" or
 * "UNKNOWN", and keeps a per-instance state that refines that classification as call data arrives.
 * The policy builds a regex discovery from configuration, lists the INVITE headers its rules need,
 * and normalizes and merges results carried as connector or platform records. The state is guarded
 * by one lock and feeds accumulated number and headers to the policy. Once a known value is held,
 * an unknown result never replaces it. Each accepted change bumps the revision.
 */
using System.Linq;

namespace SolleVia.DataAgent.SipyLineTypes;
internal sealed class SipyLineTypePolicy(SolleVia.Sipy.Runtime.ICallLineTypeDiscovery? discovery, System.Collections.Generic.IReadOnlyList<string>? requiredInviteHeaders = null) {
    /// <summary>
    /// Every setting key is this prefix plus a name, such as "Sipy:LineType:DiscoveryMethod" or
    /// "Sipy:LineType:EmergencyPattern".
    /// </summary>
    internal const string Prefix = "Sipy:LineType:";
    internal static SipyLineTypePolicy Disabled { get; } = new(null);
    internal bool Enabled => discovery is not null;
    internal SolleVia.Sipy.Runtime.ICallLineTypeDiscovery? Discovery => discovery;
    internal System.Collections.Generic.IReadOnlyList<string> RequiredInviteHeaders { get; } = requiredInviteHeaders ?? [];
    internal static bool TryCreate(System.Func<string, string?> read, out SipyLineTypePolicy policy, out string? error) {
        policy = Disabled; error = null;
        string? method = read($"{Prefix}DiscoveryMethod");
        // A missing, blank or "Disabled" method is valid and yields the disabled policy, so
        // returning true with no error is the normal off state.
        if (System.String.IsNullOrWhiteSpace(method) || method.Equals("Disabled", System.StringComparison.OrdinalIgnoreCase)) return true;
        if (!method.Equals("Regex", System.StringComparison.OrdinalIgnoreCase)) { error = "Call source discovery supports Disabled or Regex."; return false; }
        var emergency = Rule("Emergency", read); var admin = Rule("Admin", read);
        // Discovery validation decides whether the rules are usable, and its error is passed
        // straight out.
        if (!SolleVia.Sipy.Runtime.CallLineTypeDiscovery.TryCreate(new SolleVia.Sipy.Runtime.CallLineTypeDiscoveryOptions { Method = SolleVia.Sipy.Runtime.CallLineTypeDiscoveryMethod.Regex, EmergencyRule = emergency, AdminRule = admin }, out SolleVia.Sipy.Runtime.CallLineTypeDiscovery created, out error)) return false;
        // Only rules reading an INVITE header contribute names, each expanded to its long and
        // compact form, deduplicated case-insensitively.
        string[] requiredHeaders = [.. new[] { emergency, admin }.Where(rule => rule?.InputField == SolleVia.Sipy.Runtime.CallLineTypeInputField.InviteHeader).SelectMany(rule => HeaderCaptureNames(rule!.HeaderName)).Distinct(System.StringComparer.OrdinalIgnoreCase)];
        policy = new SipyLineTypePolicy(created, requiredHeaders); return true;
    }
    /// <summary>
    /// Configured names come first, then required ones; names are trimmed and blanks dropped, and
    /// on a case-insensitive duplicate the first spelling is kept, so "to", "To", "t" gives "to",
    /// "t".
    /// </summary>
    internal System.Collections.Generic.List<string> IncludeRequiredInviteHeaders(System.Collections.Generic.IEnumerable<string>? configuredHeaders) => [.. (configuredHeaders ?? []).Concat(RequiredInviteHeaders).Select(name => name?.Trim()).Where(name => !System.String.IsNullOrEmpty(name))!.Distinct(System.StringComparer.OrdinalIgnoreCase)];
    /// <summary>
    /// A rule naming "t" or "To" needs both spellings captured, because either may appear on the
    /// wire; unknown names pass through unchanged.
    /// </summary>
    private static string[] HeaderCaptureNames(string value) => value.ToLowerInvariant() switch {
        "to" or "t" => ["To", "t"],
        "from" or "f" => ["From", "f"],
        "call-id" or "i" => ["Call-ID", "i"],
        "contact" or "m" => ["Contact", "m"],
        _ => [value]
    };
    internal SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? Discover(string? number, System.Collections.Generic.IReadOnlyDictionary<string, string>? headers, long revision = 0) {
        if (discovery is null) return null;
        try {
            var value = discovery.Discover(new SolleVia.Sipy.Runtime.CallLineTypeInputs(number, headers), revision);
            return new(value.Value, value.Method, value.Reason, value.RuleId, value.InputField, value.Revision);
        } catch (System.Exception) { return new("UNKNOWN", "REGEX", "DISCOVERY_FAILED", null, null, revision); }
    }
    internal static bool Known(SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? value) => value?.Value is "911" or "ADMIN";
    /// <summary>
    /// A negative revision forces UNKNOWN with reason INVALID_REVISION and is clamped to 0.
    /// InputField survives only as "calledNumber" or "inviteHeader:" plus 1 to 128 header-token
    /// characters, since 141 minus the 13-character prefix is 128.
    /// </summary>
    internal static SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? Normalize(SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? value) => value is null ? null : new(Known(value) && value.Revision >= 0 ? value.Value : "UNKNOWN", Token(value.Method, 32), value.Revision < 0 ? "INVALID_REVISION" : Token(value.Reason, 64), value.RuleId is { Length: > 0 and <= 64 } id && id.All(c => System.Char.IsAsciiLetterOrDigit(c) || "_.:-".Contains(c)) ? id : null, value.InputField == "calledNumber" || value.InputField is { Length: <= 141 } input && input.StartsWith("inviteHeader:", System.StringComparison.Ordinal) && input.Length > 13 && input[13..].All(c => System.Char.IsAsciiLetterOrDigit(c) || "-.!%*_+`'~".Contains(c)) ? value.InputField : null, System.Math.Max(0, value.Revision));
    internal static SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? Merge(SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? stored, SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? incoming) {
        incoming = Normalize(incoming);
        if (incoming is null) return stored;
        if (stored is null) return incoming;
        // The first test groups as (known stored and unknown incoming) or older incoming. Stored
        // ADMIN at revision 2 beats incoming UNKNOWN at revision 5.
        if (Known(stored) && !Known(incoming) || incoming.Revision < stored.Revision) return stored;
        // At equal revisions incoming wins only when it is known and stored is not; stored UNKNOWN
        // at 1 yields to incoming 911 at 1.
        if (incoming.Revision == stored.Revision && (Known(stored) || !Known(incoming))) return stored;
        return incoming;
    }
    internal static SolleVia.PlatformClient.PlatformCallLineType? ToPlatform(SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? value) => value is null ? null : new() { Value = value.Value, Method = value.Method, Reason = value.Reason, RuleId = value.RuleId, InputField = value.InputField, Revision = value.Revision };
    internal static SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? FromPlatform(SolleVia.PlatformClient.PlatformCallLineType? value) => value is null ? null : new(value.Value, value.Method, value.Reason, value.RuleId, value.InputField, value.Revision);
    private static SolleVia.Sipy.Runtime.CallLineTypeRegexRule? Rule(string category, System.Func<string, string?> read) {
        // An unset input defaults to the called number.
        string? input = read($"{Prefix}{category}Input"); if (System.String.IsNullOrWhiteSpace(input)) input = "CalledNumber";
        // A numeric string that parses but names no enum member also gives no rule.
        if (!System.Enum.TryParse<SolleVia.Sipy.Runtime.CallLineTypeInputField>(input, true, out var field) || !System.Enum.IsDefined(field)) return null;
        // The header name is read only for INVITE-header rules; a missing pattern becomes an empty
        // one.
        return new(field, read($"{Prefix}{category}Pattern") ?? "", field == SolleVia.Sipy.Runtime.CallLineTypeInputField.InviteHeader ? read($"{Prefix}{category}Header")?.Trim() : null);
    }
    /// <summary>
    /// Any value that is empty, longer than the maximum or outside ASCII letters, digits and
    /// underscore collapses to "UNKNOWN"; otherwise it is uppercased.
    /// </summary>
    internal static string Token(string? text, int maximum) => System.String.IsNullOrEmpty(text) || text.Length > maximum || !text.All(c => System.Char.IsAsciiLetterOrDigit(c) || c == '_') ? "UNKNOWN" : text.ToUpperInvariant();
}
internal sealed class SipyLineTypeState(SipyLineTypePolicy policy) {
    /// <summary>
    /// Values over 1024 characters are replaced by this 1025-character marker, so the oversize
    /// remains visible without storing the text.
    /// </summary>
    private readonly object _gate = new(); private readonly System.Collections.Generic.Dictionary<string, string> _headers = new(System.StringComparer.OrdinalIgnoreCase); private static readonly string Oversized = new('?', 1025);
    /// <summary>
    /// The first source to report owns the state; the number is captured once; after inheritance,
    /// observations are ignored.
    /// </summary>
    private string? _source, _number; private bool _observed, _inherited;
    internal SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? Current { get; private set; }
    /// <summary>
    /// A report with more than 32 headers is classified from those headers directly and not stored.
    /// Otherwise the first value per key is kept up to 32 keys, and discovery reruns only when the
    /// number, a header or the first observation changed.
    /// </summary>
    internal SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? Observe(string source, string? number, System.Collections.Generic.IReadOnlyDictionary<string, string>? headers) { lock (_gate) { if (_inherited || !policy.Enabled) return Current; _source ??= source; if (_source != source) return Current; bool changed = !_observed; if (_number is null && !System.String.IsNullOrWhiteSpace(number)) { _number = number.Length > 1024 ? Oversized : number; changed = true; } if (headers?.Count > 32) return Accept(policy.Discover(_number, headers)); if (headers is not null) foreach (var pair in headers) if (_headers.Count < 32 && _headers.TryAdd(pair.Key, pair.Value.Length > 1024 ? Oversized : pair.Value)) changed = true; if (!changed) return Current; _observed = true; return Accept(policy.Discover(_number, _headers)); } }
    /// <summary>
    /// The first result keeps its own revision; a result equal apart from revision is ignored; any
    /// other accepted change sets revision to current plus one, throwing on overflow.
    /// </summary>
    private SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? Accept(SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? candidate) { if (candidate is null || SipyLineTypePolicy.Known(Current) && !SipyLineTypePolicy.Known(candidate)) return Current; if (Current is null) return Current = candidate; if (candidate with { Revision = Current.Revision } == Current) return Current; var accepted = candidate with { Revision = checked(Current.Revision + 1) }; return Current = accepted; }
    /// <summary>
    /// Inheriting freezes the state against later observations. A null original is replaced by
    /// discovery with no inputs, and the revision restarts at 0 only when nothing was held.
    /// </summary>
    internal SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? Inherit(SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType? original) { lock (_gate) { if (!policy.Enabled && original is null) return null; _inherited = true; var chosen = original ?? policy.Discover(null, null)!; return Current = chosen with { Revision = Current is null ? 0 : checked(Current.Revision + 1) }; } }
}
