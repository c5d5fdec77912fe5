/*
 * Parses multipart MIME bodies of the kind used in SIPREC, where SDP travels alongside recording
 * metadata. A caller first gets the boundary from the Content-Type header with ParseBoundary and
 * then passes it to TryExtractParts. TryExtractParts walks the body one delimiter at a time. For
 * each part it reads the Content-Type through GetHeaderValue and keeps the first SDP part and the
 * first rs-metadata part.
 */
using System;
using System.Text;

namespace SolleVia.Sipy.Core.SipRec;

internal static class SipRecMultipartHelper
{
    private const string HeaderBodySeparator = "\r\n\r\n";
    private const string HeaderBodySeparatorLf = "\n\n";

    /// <summary>
    /// Scans the semicolon-separated parameters and returns the first one starting with
    /// "boundary=", ignoring case, with one pair of surrounding quotes removed. For example,
    /// multipart/mixed; boundary="abc" gives abc. If no such parameter exists, it returns null.
    /// </summary>
    public static string? ParseBoundary(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
            return null;

        var contentTypeSpan = contentType.AsSpan();
        while (contentTypeSpan.Length > 0)
        {
            var semi = contentTypeSpan.IndexOf(';');
            var tokenSpan = semi >= 0 ? contentTypeSpan[..semi] : contentTypeSpan;
            tokenSpan = tokenSpan.Trim();
            if (tokenSpan.StartsWith("boundary=".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                // 9 is the length of "boundary=".
                var boundarySpan = tokenSpan[9..].Trim();
                if (boundarySpan.Length >= 2 && boundarySpan[0] == '"' && boundarySpan[^1] == '"')
                    boundarySpan = boundarySpan.Slice(1, boundarySpan.Length - 2);

                return boundarySpan.ToString();
            }

            if (semi < 0)
                break;

            contentTypeSpan = contentTypeSpan[(semi + 1)..];
        }

        return null;
    }

    /// <summary>
    /// Returns true when at least one SDP or metadata part was found. multiplePrimaryBodies reports
    /// that more than one SDP part was present, while only the first is returned.
    /// </summary>
    public static bool TryExtractParts(string boundary, string? body, out string? primaryBody, out string? primaryContentType, out string? metadataBody, out bool multiplePrimaryBodies)
    {
        primaryBody = null;
        primaryContentType = null;
        metadataBody = null;
        multiplePrimaryBodies = false;

        if (string.IsNullOrEmpty(boundary) || string.IsNullOrEmpty(body))
            return false;

        var boundaryMarker = "--" + boundary;
        var bodySpan = body.AsSpan();
        var position = 0;

        while (position < bodySpan.Length)
        {
            var markerIndex = bodySpan[position..].IndexOf(boundaryMarker.AsSpan(), StringComparison.Ordinal);
            if (markerIndex < 0)
                break;

            markerIndex += position;
            var segmentStart = markerIndex + boundaryMarker.Length;
            while (segmentStart < bodySpan.Length && char.IsWhiteSpace(bodySpan[segmentStart]))
                segmentStart++;

            // A part runs from just after its delimiter (leading whitespace skipped) up to the
            // next delimiter or the end of the body.
            var nextMarker = bodySpan[segmentStart..].IndexOf(boundaryMarker.AsSpan(), StringComparison.Ordinal);
            var segmentLength = nextMarker >= 0 ? nextMarker : bodySpan.Length - segmentStart;
            var segment = bodySpan.Slice(segmentStart, segmentLength).Trim();

            // After the closing delimiter "--boundary--" the remaining segment is just "--",
            // perhaps with a little trailing text, so a short segment starting with "--" ends the
            // scan.
            if (segment.StartsWith("--".AsSpan()) && segment.Length <= 4)
                break;

            // The scan resumes at the next delimiter, so each delimiter is processed exactly once.
            position = segmentStart + segmentLength;

            var separatorIndex = segment.IndexOf(HeaderBodySeparator.AsSpan(), StringComparison.Ordinal);
            var separatorLength = HeaderBodySeparator.Length;
            if (separatorIndex < 0)
            {
                // Falls back to a bare-LF blank line when no CRLF blank line separates headers
                // from body. If neither is found, the whole part is treated as headers with an
                // empty body.
                separatorIndex = segment.IndexOf(HeaderBodySeparatorLf.AsSpan(), StringComparison.Ordinal);
                separatorLength = HeaderBodySeparatorLf.Length;
            }
            ReadOnlySpan<char> headerSpan;
            ReadOnlySpan<char> partBodySpan;
            if (separatorIndex >= 0)
            {
                headerSpan = segment[..separatorIndex];
                partBodySpan = segment[(separatorIndex + separatorLength)..];
            }
            else
            {
                headerSpan = segment;
                partBodySpan = ReadOnlySpan<char>.Empty;
            }

            var contentType = GetHeaderValue(headerSpan, "Content-Type");
            // Parts without a Content-Type header are skipped and never count as SDP or metadata.
            if (string.IsNullOrEmpty(contentType))
                continue;

            if (metadataBody is null && contentType.Contains("application/rs-metadata+xml", StringComparison.OrdinalIgnoreCase))
            {
                metadataBody = partBodySpan.Trim().ToString();
            }
            else if (contentType.Contains("application/sdp", StringComparison.OrdinalIgnoreCase))
            {
                if (primaryBody is null)
                {
                    primaryBody = partBodySpan.Trim().ToString();
                    primaryContentType = contentType;
                }
                else
                {
                    multiplePrimaryBodies = true;
                }
            }
        }

        return metadataBody is not null || primaryBody is not null;
    }

    /// <summary>
    /// Walks CRLF-separated lines and returns the value after the first colon of the first line
    /// whose start matches the name, ignoring case. Lines starting with whitespace are folded
    /// continuations, trimmed and joined with no separator. For example, "Content-Type:
    /// multipart/mixed;" followed by " boundary=x" yields "multipart/mixed;boundary=x".
    /// </summary>
    private static string? GetHeaderValue(ReadOnlySpan<char> headers, string name)
    {
        if (headers.IsEmpty)
            return null;

        var currentIndex = 0;
        StringBuilder? continuationBuilder = null;
        while (currentIndex < headers.Length)
        {
            var newLineIndex = headers[currentIndex..].IndexOf("\r\n".AsSpan());
            var lineEnd = newLineIndex >= 0 ? currentIndex + newLineIndex : headers.Length;
            var lineSpan = headers[currentIndex..lineEnd];

            if (lineSpan.Length > 0 && char.IsWhiteSpace(lineSpan[0]))
            {
                continuationBuilder?.Append(lineSpan.Trim());
                currentIndex = lineEnd + (newLineIndex >= 0 ? 2 : 0);
                continue;
            }

            // A non-continuation line after a folded match means the folded value is complete.
            if (continuationBuilder is not null)
                return continuationBuilder.ToString();

            if (lineSpan.StartsWith(name.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                var colonIndex = lineSpan.IndexOf(':');
                if (colonIndex >= 0)
                {
                    var valueSpan = lineSpan[(colonIndex + 1)..].Trim();
                    var nextStart = lineEnd + (newLineIndex >= 0 ? 2 : 0);
                    if (nextStart < headers.Length && char.IsWhiteSpace(headers[nextStart]))
                    {
                        continuationBuilder = new StringBuilder();
                        continuationBuilder.Append(valueSpan);
                    }
                    else
                    {
                        return valueSpan.ToString();
                    }
                }
            }

            currentIndex = lineEnd + (newLineIndex >= 0 ? 2 : 0);
        }

        // Reached when the headers end while a folded value is still being collected, or with null
        // when no line matched.
        return continuationBuilder?.ToString();
    }
}
