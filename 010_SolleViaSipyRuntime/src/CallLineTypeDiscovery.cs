/*
 * Classifies a call as 911, ADMIN or UNKNOWN by running two configured regex rules against either
 * the called number or a named INVITE header. TryCreate validates the options once and compiles
 * both rules. Discover then picks each rule's input and turns away inputs that are oversized,
 * ambiguous or missing before matching. Input problems, timeouts and disabled discovery come back
 * as a PlatformCallLineType with a reason code and the caller's revision, not as exceptions.
 */
using System.Text.RegularExpressions;
using SolleVia.PlatformClient;

namespace SolleVia.Sipy.Runtime;

public sealed record CallLineTypeRegexRule(CallLineTypeInputField InputField, string Pattern, string? HeaderName = null);
public sealed record CallLineTypeDiscoveryOptions
{
    public CallLineTypeDiscoveryMethod Method { get; init; } = CallLineTypeDiscoveryMethod.Disabled;
    public CallLineTypeRegexRule? EmergencyRule { get; init; }
    public CallLineTypeRegexRule? AdminRule { get; init; }
}
public sealed record CallLineTypeInputs(string? CalledNumber = null, IReadOnlyDictionary<string, string>? InviteHeaders = null);
public sealed class CallLineTypeDiscovery : ICallLineTypeDiscovery
{
    /// <summary>
    /// Inputs longer than this, or more than MaximumHeaderCount headers, yield UNKNOWN with
    /// INPUT_TOO_LONG instead of being matched.
    /// </summary>
    public const int MaximumInputLength = 1024;
    public const int MaximumPatternLength = 1024;
    public const int MaximumHeaderCount = 32;
    /// <summary>
    /// Bounds each IsMatch call, so a costly pattern ends in a TIMEOUT result rather than stalling
    /// the caller.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(100);
    private sealed record CompiledRule(CallLineTypeInputField Field, string? Header, Regex Pattern);
    private readonly CompiledRule? _emergency;
    private readonly CompiledRule? _admin;
    /// <summary>
    /// Both rules null means discovery is disabled; Discover checks this first.
    /// </summary>
    private CallLineTypeDiscovery(CompiledRule? emergency, CompiledRule? admin) { _emergency = emergency; _admin = admin; }
    public static bool TryCreate(CallLineTypeDiscoveryOptions options, out CallLineTypeDiscovery discovery, out string? error)
    {
        ArgumentNullException.ThrowIfNull(options); discovery = null!; error = null;
        if (options.Method == CallLineTypeDiscoveryMethod.Disabled) { discovery = new CallLineTypeDiscovery(null, null); return true; }
        if (options.Method != CallLineTypeDiscoveryMethod.Regex) { error = "Unsupported call line type discovery method."; return false; }
        // Compile throws for either missing rule, so regex mode needs both. An invalid pattern
        // also throws an ArgumentException from the Regex constructor and lands in the same error.
        try { discovery = new CallLineTypeDiscovery(Compile(options.EmergencyRule), Compile(options.AdminRule)); return true; }
        catch (Exception exception) when (exception is ArgumentException) { error = "Regex discovery requires two valid rules with supported fields, header names and bounded patterns."; return false; }
    }
    private static CompiledRule Compile(CallLineTypeRegexRule? rule)
    {
        if (rule is null || string.IsNullOrWhiteSpace(rule.Pattern) || rule.Pattern.Length > MaximumPatternLength || !Enum.IsDefined(rule.InputField)) throw new ArgumentException("Invalid rule.");
        string? header = rule.HeaderName?.Trim();
        // Header names must be 1 to 128 token characters after trimming; for example, "X-Line
        // Type" fails because of the space.
        if (rule.InputField == CallLineTypeInputField.InviteHeader && (string.IsNullOrEmpty(header) || header.Length > 128 || !header.All(IsHeaderToken))) throw new ArgumentException("Invalid header.");
        if (rule.InputField == CallLineTypeInputField.CalledNumber && !string.IsNullOrEmpty(header)) throw new ArgumentException("Called-number rules do not select a header.");
        // The stored header is canonical, so a rule naming "t" selects the same header as one
        // naming "To".
        return new CompiledRule(rule.InputField, CanonicalHeader(header), new Regex(rule.Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout));
    }
    private static bool IsHeaderToken(char value) => char.IsAsciiLetterOrDigit(value) || "-.!%*_+`'~".Contains(value);
    /// <summary>
    /// For example, "i" and "CALL-ID" both become "Call-ID", while an unlisted name such as
    /// "X-Line" passes through unchanged; callers compare the result ignoring case.
    /// </summary>
    private static string? CanonicalHeader(string? name) => name?.ToLowerInvariant() switch { "t" => "To", "f" => "From", "i" => "Call-ID", "m" => "Contact", "to" => "To", "from" => "From", "call-id" => "Call-ID", "contact" => "Contact", _ => name };
    public PlatformCallLineType Discover(CallLineTypeInputs inputs, long revision = 0)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));
        if (_emergency is null || _admin is null) return Result("UNKNOWN", "DISABLED", "DISABLED", revision);
        // Checked before any header is read, so a large header set is never scanned.
        if (inputs.InviteHeaders?.Count > MaximumHeaderCount) return Result("UNKNOWN", "REGEX", "INPUT_TOO_LONG", revision);
        // Holds the emergency rule's input, which is a header value when that rule targets a
        // header.
        string? called = Input(inputs, _emergency, out var calledAmbiguous);
        string? admin = Input(inputs, _admin, out var adminAmbiguous);
        if (called?.Length > MaximumInputLength || admin?.Length > MaximumInputLength) return Result("UNKNOWN", "REGEX", "INPUT_TOO_LONG", revision);
        if (calledAmbiguous || adminAmbiguous) return Result("UNKNOWN", "REGEX", "AMBIGUOUS_INPUT", revision);
        // Whitespace-only counts as missing, and both inputs are needed even if only one rule
        // would match.
        if (string.IsNullOrWhiteSpace(called) || string.IsNullOrWhiteSpace(admin)) return Result("UNKNOWN", "REGEX", "MISSING_INPUT", revision);
        try
        {
            // Both patterns run, so a call matching both is reported as CONFLICT instead of
            // favouring one.
            bool emergency = _emergency.Pattern.IsMatch(called), admin911 = _admin.Pattern.IsMatch(admin);
            if (emergency && admin911) return Result("UNKNOWN", "REGEX", "CONFLICT", revision);
            if (emergency) return Result("911", "REGEX", "MATCHED", revision, "911", _emergency);
            if (admin911) return Result("ADMIN", "REGEX", "MATCHED", revision, "admin", _admin);
            return Result("UNKNOWN", "REGEX", "NO_MATCH", revision);
        }
        catch (RegexMatchTimeoutException) { return Result("UNKNOWN", "REGEX", "TIMEOUT", revision); }
    }
    /// <summary>
    /// For header rules, every header whose canonical name matches is checked. If "t" and "To"
    /// carry the same value, that value is returned; if they differ, ambiguous is set and null is
    /// returned. Null means no such header.
    /// </summary>
    private static string? Input(CallLineTypeInputs inputs, CompiledRule rule, out bool ambiguous)
    {
        ambiguous = false;
        if (rule.Field == CallLineTypeInputField.CalledNumber) return inputs.CalledNumber;
        if (inputs.InviteHeaders is null) return null;
        string? match = null;
        foreach (var (name, value) in inputs.InviteHeaders)
        {
            if (!string.Equals(CanonicalHeader(name), rule.Header, StringComparison.OrdinalIgnoreCase)) continue;
            if (match is not null && !string.Equals(match, value, StringComparison.Ordinal)) { ambiguous = true; return null; }
            match = value;
        }
        return match;
    }
    /// <summary>
    /// InputField records where the matched value came from, for example "calledNumber" or
    /// "inviteHeader:To", and is null when no rule matched.
    /// </summary>
    private static PlatformCallLineType Result(string value, string method, string reason, long revision, string? ruleId = null, CompiledRule? rule = null) => new() { Value = value, Method = method, Reason = reason, Revision = revision, RuleId = ruleId, InputField = rule is null ? null : rule.Field == CallLineTypeInputField.CalledNumber ? "calledNumber" : "inviteHeader:" + rule.Header };
}
