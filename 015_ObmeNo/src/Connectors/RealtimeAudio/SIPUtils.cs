using SIPSorcery.SIP;
using System.Text.RegularExpressions;

namespace ObmeNo.Connectors.RealtimeAudio
{
    /// <summary>
    /// Helpers that turn SIP header text into plain strings used to match calls and dialogs.
    /// </summary>
    public static class SIPUtils
    {
        /// <summary>
        /// Cleans up a SIP address by removing 'sip:' prefix and domain/port suffix
        /// </summary>
        public static string CleanSIPAddress(string sipAddress)
        {
            if (sipAddress == null)
            {
                return null;
            }

            string clean = sipAddress;

            // Remove sip: or SIP: prefix (case insensitive)
            if (clean.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            {
                // "sip:" is 4 characters, so "sip:1001@pbx:5060" becomes "1001@pbx:5060" here.
                clean = clean.Substring(4);
            }

            // Remove domain and port if present
            int atIndex = clean.IndexOf('@');
            // Without an '@' the remainder is returned unchanged, host and port included, for
            // example "pbx:5060".
            if (atIndex != -1)
            {
                clean = clean.Substring(0, atIndex);
            }

            return clean;
        }

        /// <summary>
        /// Represents parsed components of a SIP Replaces header
        /// </summary>
        public class ReplacesHeader
        {
            public required string CallId { get; set; }
            public string FromTag { get; set; }
            public string ToTag { get; set; }
        }

        /// <summary>
        /// Parses a SIP Replaces header into its component parts
        /// </summary>
        /// <param name="replacesHeader">The full Replaces header string</param>
        /// <returns>A ReplacesHeader containing the Call-ID, From-tag, and To-tag, or null if it cannot be parsed</returns>
        public static ReplacesHeader ParseReplacesHeader(string replacesHeader)
        {
            if (string.IsNullOrWhiteSpace(replacesHeader))
            {
                return null;
            }

            // Remove the "Replaces: " prefix if present and trim whitespace
            string content = replacesHeader.Replace("Replaces:", "", StringComparison.OrdinalIgnoreCase).Trim();

            // Extract Call-ID (everything up to the first semicolon)
            var callIdMatch = Regex.Match(content, @"^<?([^>;]+)");
            // Fails only when nothing usable precedes the first ';' or '>', for example
            // ";from-tag=2".
            if (!callIdMatch.Success)
            {
                return null;
            }

            var result = new ReplacesHeader
            {
                CallId = callIdMatch.Groups[1].Value.Trim()
            };

            // Extract from-tag
            var fromTagMatch = Regex.Match(content, @";from-tag=([^;]+)");
            if (fromTagMatch.Success)
            {
                // Tags are matched independently, so parameter order does not matter. Surrounding
                // quotes and spaces are stripped.
                result.FromTag = fromTagMatch.Groups[1].Value.Trim(new[] { '"', ' ' });
            }

            // Extract to-tag
            var toTagMatch = Regex.Match(content, @";to-tag=([^;]+)");
            if (toTagMatch.Success)
            {
                result.ToTag = toTagMatch.Groups[1].Value.Trim(new[] { '"', ' ' });
            }

            return result;
        }

        /// <summary>
        /// Normalizes a P-Asserted-Identity user component (or similar URI user portion) for correlation:
        /// - Removes leading '+'
        /// - Removes leading '1' if it's an 11-digit North American number (1 + 10 digits)
        ///
        /// Examples:
        ///   "+13055551212" -> "3055551212"
        ///   "13055551212"  -> "3055551212"
        ///   "3055551212"   -> "3055551212"
        /// </summary>
        /// <param name="paiUser">The raw P-Asserted-Identity user string.</param>
        /// <returns>A sanitized, internal-format string for correlation.</returns>
        public static string NormalizePaiUserForCorrelation(string paiUser)
        {
            // Returns empty rather than null, so callers can compare results directly.
            if (string.IsNullOrWhiteSpace(paiUser))
            {
                return string.Empty;
            }

            string sanitized = paiUser.Trim();

            // Step 1: Remove leading '+' if present
            if (sanitized.StartsWith("+") && sanitized.Length > 1)
            {
                // Only remove if subsequent chars are digits
                if (sanitized.Substring(1).All(char.IsDigit))
                {
                    sanitized = sanitized.Substring(1);
                }
            }

            // Step 2: Remove leading '1' if it's an 11-digit North American number
            // (i.e., 1 followed by 10 digits)
            if (sanitized.Length == 11 && sanitized.StartsWith("1"))
            {
                // Only remove if it really is '1' plus 10 more digits
                if (sanitized.All(char.IsDigit))
                {
                    sanitized = sanitized.Substring(1);
                }
            }

            return sanitized;
        }

        /// <summary>
        /// Generates a dialog key from a SIP header using Call-ID and tags.
        /// Format: callid|fromtag|totag
        /// </summary>
        /// <param name="header">The SIP header containing Call-ID and tag information</param>
        /// <returns>A string uniquely identifying the SIP dialog</returns>
        /// <exception cref="ArgumentNullException">Thrown when header is null</exception>
        public static string GenerateDialogKey(SIPHeader header)
        {
            ArgumentNullException.ThrowIfNull(header);

            var callId = header.CallId;
            var fromTag = header.From?.FromTag;
            var toTag = header.To?.ToTag;

            // Without a Call-ID no key is built. Callers get empty, not a partial key.
            if (string.IsNullOrEmpty(callId))
                return string.Empty;

            // Missing tags become empty segments, for example "abc|f1|" before the To-tag exists.
            // The key changes once the To-tag is known.
            return $"{callId}|{fromTag ?? ""}|{toTag ?? ""}";
        }
    }
}
