/*
 * Splits raw SIP header text into lines and reads header values, unfolding continuation lines that
 * start with a space or tab into one value joined by single spaces. ReadLine moves a position from
 * line to line, and ReadValue or TryReadValue takes that header line's colon index and advances
 * the same position past any continuation lines. TryReadValue also caps the unfolded length.
 */
using System;
using System.Text;

namespace SolleVia.Sipy.Core.SIP
{
    /// <summary>Shared raw SIP header traversal helpers.</summary>
    internal static class SipRawHeaders
    {
        /// <summary>
        /// The line ends at the first CR or LF, and nextPos skips one optional CR and then one
        /// optional LF, so CRLF and bare LF both work; for "A\r\nB" at 0, line is "A" and nextPos
        /// is 3.
        /// </summary>
        public static void ReadLine(ReadOnlySpan<char> text, int pos, out ReadOnlySpan<char> line, out int nextPos)
        {
            var remaining = text[pos..];
            var lineEnd = remaining.IndexOfAny('\r', '\n');
            line = lineEnd >= 0 ? remaining[..lineEnd] : remaining;
            nextPos = pos + line.Length;
            if (nextPos < text.Length && text[nextPos] == '\r') nextPos++;
            if (nextPos < text.Length && text[nextPos] == '\n') nextPos++;
        }

        public static string ReadValue(
            ReadOnlySpan<char> text,
            ReadOnlySpan<char> line,
            int colonIdx,
            ref int nextPos)
        {
            var first = line[(colonIdx + 1)..].Trim();
            // Unfolded lines need no builder, so the trimmed span is returned directly.
            if (!IsContinuation(text, nextPos)) return first.ToString();

            var builder = new StringBuilder().Append(first);
            while (IsContinuation(text, nextPos))
            {
                ReadLine(text, nextPos, out var cont, out var next);
                builder.Append(' ').Append(cont.Trim());
                nextPos = next;
            }
            return builder.ToString();
        }

        public static bool TryReadValue(
            ReadOnlySpan<char> text,
            ReadOnlySpan<char> line,
            int colonIdx,
            ref int nextPos,
            int maximumLength,
            out string value)
        {
            var first = line[(colonIdx + 1)..].Trim();
            if (!IsContinuation(text, nextPos))
            {
                var withinLimit = first.Length <= maximumLength;
                value = withinLimit ? first.ToString() : string.Empty;
                return withinLimit;
            }

            var builder = new StringBuilder();
            var fitsWithinLimit = Append(builder, first, maximumLength);
            // After an overflow, reading still goes on so that nextPos ends past the whole header,
            // but the value comes back empty with false.
            while (IsContinuation(text, nextPos))
            {
                ReadLine(text, nextPos, out var cont, out var next);
                fitsWithinLimit = fitsWithinLimit && Append(builder, cont.Trim(), maximumLength);
                nextPos = next;
            }
            value = fitsWithinLimit ? builder.ToString() : string.Empty;
            return fitsWithinLimit;
        }

        private static bool IsContinuation(ReadOnlySpan<char> text, int pos) =>
            pos < text.Length && (text[pos] == ' ' || text[pos] == '\t');

        /// <summary>
        /// Empty segments add nothing, not even a separator. The space counts toward the limit:
        /// with limit 5 and builder "abc", segment "de" needs 3 but only 2 are left, so it fails.
        /// </summary>
        private static bool Append(StringBuilder builder, ReadOnlySpan<char> segment, int maximumLength)
        {
            if (segment.IsEmpty) return true;
            var separatorLength = builder.Length > 0 ? 1 : 0;
            if (segment.Length + separatorLength > maximumLength - builder.Length) return false;
            if (separatorLength > 0) builder.Append(' ');
            builder.Append(segment);
            return true;
        }
    }
}
