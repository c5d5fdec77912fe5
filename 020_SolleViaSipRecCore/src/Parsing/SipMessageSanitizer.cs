using System.Text.RegularExpressions;

namespace SolleVia.SipRec.Core.Parsing;

/// <summary>
/// Produces redacted SIP text suitable for structured diagnostics while preserving the raw bytes
/// needed by SIPREC dialog-level metadata parsers.
/// </summary>
public static partial class SipMessageSanitizer
{
    /// <summary>
    /// Masks user-information components inside SIP and SIPS URIs while preserving the original
    /// scheme, host, separators, and message layout.
    /// </summary>
    /// <param name="rawMessage">Raw SIP text to sanitize.</param>
    /// <returns><see langword="null" /> when <paramref name="rawMessage" /> is <see langword="null" />; otherwise, the redacted text.</returns>
    public static string? RedactSipUserInfo(string? rawMessage) =>
        rawMessage is null
            ? null
            : SipUserInfoRegex().Replace(
                rawMessage,
                match => $"{match.Groups[1].Value}{RedactUserInfo(match.Groups[2].Value)}@");

    /// <summary>
    /// Removes diagnostic-only <c>History-Info</c> headers from SIPREC parser input.
    /// </summary>
    /// <remarks>
    /// Malformed history entries whose accompanying URI is empty—e.g. Genesys
    /// EHC 9.0's Avaya-network <c>&lt;sip:192.0.2.7:5062;lr;...&gt;</c> followed by
    /// a bare <c>&lt;&gt;;index=...</c>—make <see cref="SIPSorcery.SIP.SIPHeaders"/>
    /// throw, which silently loses the whole message including its rs-metadata.
    /// Any entry whose <c>&lt;...&gt;</c> URI is not a valid SIP/SIPS/TEL/URN URI is
    /// dropped; a header left with no valid entries is removed entirely.
    /// </remarks>
    /// <param name="buffer">The complete inbound SIP message.</param>
    /// <returns>The original buffer when no history header requires removal.</returns>
    public static byte[] StripHistoryInfoHeader(byte[] buffer)
    {
        // The original array is returned whenever nothing is removed, so callers may receive the
        // same instance they passed.
        ArgumentNullException.ThrowIfNull(buffer);

        if (buffer.Length == 0)
        {
            return buffer;
        }

        // Only the header block before the first blank line is rewritten; the body is copied byte
        // for byte.
        int headerEnd = buffer.AsSpan().IndexOf(CrLfCrLf);
        if (headerEnd < 0)
        {
            return buffer;
        }

        // A cheap byte scan avoids decoding and splitting the headers when no History-Info header
        // is present.
        if (!ContainsHistoryInfoHeader(buffer.AsSpan(0, headerEnd)))
        {
            return buffer;
        }

        // Latin1 maps every byte to one char and back, so non-ASCII header bytes round-trip
        // unchanged.
        string headers = System.Text.Encoding.Latin1.GetString(buffer, 0, headerEnd);

        List<string> kept = [];
        List<string> currentGroup = [];
        bool groupIsHistoryInfo = false;
        bool anyStripped = false;

        // A group is a header line plus its folded continuation lines; History-Info groups are
        // joined with spaces and filtered as one value.
        void FlushGroup()
        {
            if (currentGroup.Count == 0)
            {
                return;
            }

            if (!groupIsHistoryInfo)
            {
                kept.AddRange(currentGroup);
            }
            else
            {
                string? replacement = FilterMalformedHistoryInfoEntries(
                    string.Join(' ', currentGroup),
                    out bool changed);

                // A group whose URIs all parse cleanly is kept verbatim,
                // matching the header's historical round-trip behavior.
                if (!changed)
                {
                    kept.AddRange(currentGroup);
                }
                else
                {
                    // Set even when the whole header is removed (replacement is null), so the
                    // rebuilt buffer is still produced.
                    anyStripped = true;

                    if (replacement is not null)
                    {
                        kept.Add(replacement);
                    }
                }
            }

            currentGroup.Clear();
        }

        foreach (string line in headers.Split("\r\n"))
        {
            // Lines starting with a space or tab are folded continuations and stay with the
            // preceding header.
            bool isContinuation = line.Length > 0 && (line[0] == ' ' || line[0] == '\t');
            if (!isContinuation)
            {
                FlushGroup();
                groupIsHistoryInfo = IsHistoryInfoHeader(line);
            }

            currentGroup.Add(line);
        }

        FlushGroup();

        if (!anyStripped)
        {
            return buffer;
        }

        byte[] strippedHeaderBytes =
            System.Text.Encoding.Latin1.GetBytes(string.Join("\r\n", kept));

        // Length is new headers plus everything from the CRLFCRLF onward. For example, 300 header
        // bytes shrinking to 250 in a 1000-byte message with headerEnd 300 gives 250 + 700 = 950.
        byte[] sanitized = new byte[strippedHeaderBytes.Length + buffer.Length - headerEnd];
        Buffer.BlockCopy(strippedHeaderBytes, 0, sanitized, 0, strippedHeaderBytes.Length);
        Buffer.BlockCopy(
            buffer,
            headerEnd,
            sanitized,
            strippedHeaderBytes.Length,
            buffer.Length - headerEnd);

        return sanitized;
    }

    /// <summary>
    /// Combines repeated Call-Info headers into one comma-separated header.
    /// </summary>
    /// <remarks>
    /// Avaya emits SIPREC metadata (Call-Info: &lt;sip:...?...=recording-session&gt;;purpose=recording-session)
    /// as a separate Call-Info header ahead of the media stream's own header
    /// (Call-Info: &lt;sip:.../s35&gt;). SIPSorcery's header collection is a list
    /// and serializes both headers verbatim, but both clients silently keep only
    /// the FIRST Call-Info they see while scanning for metadata — GenesysEHC 9.0
    /// (metadata dropped) and Zoom's SIPREC implementation (no metadata retrieval,
    /// masked-recording label falls back to the host's randomized hostname) both
    /// behave this way. RFC 3261 §7.3.3 allows comma-combining repeated headers,
    /// so this fixes the interop gap without changing the metadata document's own
    /// identity, purpose, MIME type, or XML within it.
    /// </remarks>
    /// <param name="buffer">The complete SIP message produced when the call connected.</param>
    /// <returns>The original buffer when no combining is needed; otherwise a combined copy.</returns>
    internal static byte[] CombineCallInfoHeaders(byte[] buffer)
    {
        // Without a blank line ending the headers, the message is returned unchanged.
        int headerEnd = buffer.AsSpan().IndexOf(CrLfCrLf);
        if (headerEnd < 0)
        {
            return buffer;
        }

        // The headers are taken with their final CRLF, so the regex, which requires a trailing
        // CRLF, also matches the last header.
        string headers = System.Text.Encoding.Latin1.GetString(buffer, 0, headerEnd + 2);
        MatchCollection matches = CallInfoHeaderRegex().Matches(headers);
        // A single Call-Info header needs no merging.
        if (matches.Count < 2)
        {
            return buffer;
        }

        // Folded continuation lines in a value are kept verbatim inside the combined header, and
        // the original order is preserved.
        string combined = "Call-Info: " + string.Join(
            ", ",
            matches.Select(match => match.Groups["value"].Value.Trim())) + "\r\n";
        bool first = true;
        // The first match is replaced with the combined header and later matches are deleted, so
        // the combined header sits where the first one was.
        string updatedHeaders = CallInfoHeaderRegex().Replace(headers, _ =>
        {
            string replacement = first ? combined : string.Empty;
            first = false;
            return replacement;
        });

        byte[] updatedHeaderBytes = System.Text.Encoding.Latin1.GetBytes(updatedHeaders);
        // The body span starts at the second CRLF of the separator, so that CRLF pair is still
        // present after the rewritten headers.
        ReadOnlySpan<byte> body = buffer.AsSpan(headerEnd + 2);
        byte[] sanitized = new byte[updatedHeaderBytes.Length + body.Length];
        updatedHeaderBytes.CopyTo(sanitized, 0);
        body.CopyTo(sanitized.AsSpan(updatedHeaderBytes.Length));
        return sanitized;
    }

    private static readonly byte[] CrLfCrLf = [0x0D, 0x0A, 0x0D, 0x0A];
    private static readonly string[] AcceptedUriSchemes = ["sip:", "sips:", "tel:", "urn:"];

    /// <summary>
    /// Matches the user-info portion up to '@', stopping at whitespace or '&gt;' so the match does
    /// not run into the following header text or URI brackets.
    /// </summary>
    [GeneratedRegex("(sips?:)([^@\\s>]+)@", RegexOptions.IgnoreCase)]
    private static partial Regex SipUserInfoRegex();

    [GeneratedRegex(
        @"^Call-Info[ \t]*:[ \t]*(?<value>[^\r\n]*(?:\r\n[ \t]+[^\r\n]*)*)\r\n",
        RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CallInfoHeaderRegex();

    /// <summary>
    /// Keeps the last two characters, so "alice" becomes "***ce"; values of two or fewer characters
    /// are masked completely.
    /// </summary>
    private static string RedactUserPart(string value) =>
        value.Length > 2
            ? new string('*', value.Length - 2) + value[^2..]
            : new string('*', value.Length);

    private static string RedactUserInfo(string value)
    {
        // Everything after the first ':' is treated as a password and masked entirely; the user
        // part keeps its last two characters.
        int passwordSeparator = value.IndexOf(':');
        return passwordSeparator >= 0
            ? RedactUserPart(value[..passwordSeparator]) + ":" + new string('*', value.Length - passwordSeparator - 1)
            : RedactUserPart(value);
    }

    /// <summary>
    /// Drops <c>History-Info</c> entries whose accompanying URI does not start
    /// with an accepted SIP-family scheme.
    /// </summary>
    /// <returns>
    /// A normalized replacement header when at least one accepted entry survives,
    /// or <see langword="null" /> when every entry was malformed and the header
    /// must be removed entirely.
    /// </returns>
    private static string? FilterMalformedHistoryInfoEntries(
        string headerGroupText,
        out bool changed)
    {
        // Called only for groups that IsHistoryInfoHeader accepted, so a colon is always present.
        int colon = headerGroupText.IndexOf(':');
        string name = headerGroupText[..colon];

        List<string> entries = SplitTopLevelCommaList(headerGroupText[(colon + 1)..]);
        string[] acceptedEntries = [.. entries
            .Where(entry => !IsMalformedHistoryInfoUri(entry))
            .Select(entry => entry.Trim())];

        // Changed only when an entry was dropped; trimming alone does not count, so the caller
        // keeps the original lines.
        changed = acceptedEntries.Length != entries.Count;
        return changed && acceptedEntries.Length > 0
            ? name + ": " + string.Join(", ", acceptedEntries)
            : null;
    }

    /// <summary>
    /// Splits a comma-separated value list, ignoring commas nested inside
    /// <c>&lt;...&gt;</c> URIs and quoted strings.
    /// </summary>
    private static List<string> SplitTopLevelCommaList(string value)
    {
        List<string> entries = [];
        int angleDepth = 0;
        int tokenStart = 0;
        bool inQuotedString = false;

        // Commas inside quoted display names or <...> URIs do not split entries; backslash escapes
        // inside quotes are skipped.
        for (int index = 0; index < value.Length; index++)
        {
            char character = value[index];

            if (inQuotedString)
            {
                if (character == '\\' && index + 1 < value.Length)
                {
                    index++;
                }
                else if (character == '"')
                {
                    inQuotedString = false;
                }

                continue;
            }

            switch (character)
            {
                case '"':
                    inQuotedString = true;
                    break;
                case '<':
                    angleDepth++;
                    break;
                case '>':
                    // Clamped at zero so a stray '>' cannot make depth negative and block later
                    // splitting.
                    angleDepth = Math.Max(0, angleDepth - 1);
                    break;
                case ',' when angleDepth == 0:
                    entries.Add(value[tokenStart..index]);
                    tokenStart = index + 1;
                    break;
            }
        }

        // The trailing segment is always added, so input with no commas yields one entry, and a
        // trailing comma yields an empty entry that counts as malformed.
        entries.Add(value[tokenStart..]);
        return entries;
    }

    /// <summary>
    /// Reports whether an entry's first <c>&lt;...&gt;</c> URI is missing, empty,
    /// or does not start with an accepted SIP-family scheme.
    /// </summary>
    private static bool IsMalformedHistoryInfoUri(string entry)
    {
        // An entry with no bracketed URI is malformed and dropped; brackets inside quoted display
        // names are ignored.
        int open = IndexOfUnquoted(entry, '<');
        if (open < 0)
        {
            return true;
        }

        string afterOpen = entry[(open + 1)..];
        int close = IndexOfUnquoted(afterOpen, '>');
        if (close < 0)
        {
            return true;
        }

        // Leading whitespace inside the brackets is tolerated; an empty URI "<>" matches no scheme
        // and is dropped.
        string uri = afterOpen[..close].TrimStart();
        return !AcceptedUriSchemes.Any(scheme => uri.StartsWith(
            scheme,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Locates the first occurrence of <paramref name="target"/> that is outside a
    /// quoted string, honoring backslash escapes.
    /// </summary>
    private static int IndexOfUnquoted(string text, char target)
    {
        bool inQuotedString = false;

        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];

            if (inQuotedString)
            {
                if (character == '\\' && index + 1 < text.Length)
                {
                    index++;
                }
                else if (character == '"')
                {
                    inQuotedString = false;
                }

                continue;
            }

            if (character == '"')
            {
                inQuotedString = true;
                continue;
            }

            if (character == target)
            {
                return index;
            }
        }

        return -1;
    }

    private static bool ContainsHistoryInfoHeader(
        ReadOnlySpan<byte> headerSpan)
    {
        ReadOnlySpan<byte> lowerHeader =
            "history-info"u8;

        // The loop bound leaves room for index + 1 and the name length; a header on the very first
        // line, with no preceding '\n', is never matched, though the first line of a SIP message
        // is the start line.
        for (int index = 0;
             index < headerSpan.Length - lowerHeader.Length;
             index++)
        {
            if (headerSpan[index] != (byte)'\n')
            {
                continue;
            }

            byte firstNameByte = headerSpan[index + 1];
            if (firstNameByte is not ((byte)'H') and not ((byte)'h'))
            {
                continue;
            }

            int nameStart = index + 1;
            if (!AsciiEqualsIgnoreCase(
                    headerSpan[nameStart..],
                    lowerHeader))
            {
                continue;
            }

            int cursor = nameStart + lowerHeader.Length;
            while (cursor < headerSpan.Length &&
                   (headerSpan[cursor] is ((byte)' ') or ((byte)'\t')))
            {
                cursor++;
            }

            if (cursor < headerSpan.Length &&
                headerSpan[cursor] == (byte)':')
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsHistoryInfoHeader(string line)
    {
        const string historyInfo = "History-Info";

        if (!line.StartsWith(
            historyInfo,
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        int cursor = historyInfo.Length;
        while (cursor < line.Length &&
               (line[cursor] is '\t' or ' '))
        {
            cursor++;
        }

        return cursor < line.Length && line[cursor] == ':';
    }

    private static bool AsciiEqualsIgnoreCase(
        ReadOnlySpan<byte> source,
        ReadOnlySpan<byte> lowercase)
    {
        if (source.Length < lowercase.Length)
        {
            return false;
        }

        for (int index = 0; index < lowercase.Length; index++)
        {
            byte value = source[index];
            byte expected = lowercase[index];

            // Only the lowercase expected bytes are compared. OR-ing 0x20 folds ASCII uppercase
            // letters; ':' and '-' pass only on an exact match.
            if (value != expected &&
                (value | 0x20) != expected)
            {
                return false;
            }
        }

        return true;
    }
}
