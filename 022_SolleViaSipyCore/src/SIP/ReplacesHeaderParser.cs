using System.Text.RegularExpressions;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Parses Replaces header values into a DialogKey and early-only flag.
/// </summary>
internal static partial class ReplacesHeaderParser
{
    /// <summary>
    /// Strips optional surrounding double-quotes, angle brackets and whitespace from a token.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:""(?<content>.+?)""|<(?<content>.+?)>|(?<content>.+?))\s*$", RegexOptions.Singleline)]
    private static partial Regex NormalizeTokenRegex();

    /// <summary>
    /// The value runs to the next semicolon, so trailing spaces are captured here and trimmed by
    /// NormalizeToken.
    /// </summary>
    [GeneratedRegex(@"from-tag\s*=\s*(?<value>[^;]+)", RegexOptions.IgnoreCase)]
    private static partial Regex FromTagRegex();

    [GeneratedRegex(@"to-tag\s*=\s*(?<value>[^;]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ToTagRegex();

    [GeneratedRegex(@"\bearly-only\b", RegexOptions.IgnoreCase)]
    private static partial Regex EarlyOnlyRegex();

    /// <summary>
    /// The Call-ID is everything before the first semicolon. A value that starts with ';' fails to
    /// match.
    /// </summary>
    [GeneratedRegex(@"^(?<callid>[^;]+)")]
    private static partial Regex CallIdRegex();

    /// <summary>
    /// Attempts to parse a Replaces header value into a DialogKey.
    /// Returns false if the header is malformed or missing required components.
    /// </summary>
    /// <param name="headerValue">Raw Replaces header value, e.g. <c>callid;to-tag=t1;from-tag=f1</c>.</param>
    /// <param name="dialogKey">Populated DialogKey if parsing succeeds; default otherwise.</param>
    /// <param name="earlyOnly">True if the <c>early-only</c> flag is present.</param>
    /// <returns>True if the Call-ID was successfully extracted.</returns>
    public static bool TryParse(string? headerValue, out DialogKey dialogKey, out bool earlyOnly)
    {
        // Outputs are reset first, so each early false return leaves a default key and earlyOnly
        // false.
        dialogKey = default;
        earlyOnly = false;

        if (string.IsNullOrWhiteSpace(headerValue))
        {
            return false;
        }

        // Step 1: extract the Call-ID (everything before the first semicolon).
        var callIdMatch = CallIdRegex().Match(headerValue);
        if (!callIdMatch.Success)
        {
            return false;
        }

        var rawCallId = NormalizeToken(callIdMatch.Groups["callid"].Value);
        if (rawCallId == null)
        {
            return false;
        }

        // Step 2: extract from-tag and to-tag if present.
        string? fromTag = null;
        string? toTag = null;

        var fromTagMatch = FromTagRegex().Match(headerValue);
        if (fromTagMatch.Success)
        {
            fromTag = NormalizeToken(fromTagMatch.Groups["value"].Value);
        }

        var toTagMatch = ToTagRegex().Match(headerValue);
        if (toTagMatch.Success)
        {
            toTag = NormalizeToken(toTagMatch.Groups["value"].Value);
        }

        // This is set before the tag check, so earlyOnly can be true even when TryParse returns
        // false.
        earlyOnly = EarlyOnlyRegex().IsMatch(headerValue);

        // Require at least one tag for the DialogKey to be useful.
        if (fromTag == null && toTag == null)
        {
            return false;
        }

        dialogKey = DialogKey.Create(rawCallId, fromTag, toTag);
        return dialogKey.CallId != null;
    }

    /// <summary>
    /// For example, "abc" and &lt;abc&gt; both yield abc. "a" b fits no wrapper and is passed whole
    /// to AsNormalized.
    /// </summary>
    private static string? NormalizeToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // Strip surrounding quotes or angle brackets and trim whitespace.
        var match = NormalizeTokenRegex().Match(token);
        if (match.Success)
        {
            return match.Groups["content"].Value.AsNormalized();
        }

        return null;
    }
}
