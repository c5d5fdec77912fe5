/*
 * Sorts SIPREC body content by its Content-Type. A multipart/mixed body is split on its boundary
 * and each part is handled according to its own headers. An application/rs-metadata body goes
 * straight to the metadata parser. Anything else is parsed as SDP, but only if it begins with
 * "v=". Results come back as a SipRecContent holding media streams and optional metadata, and the
 * diagnostic callback and raw message are passed to the metadata parser unchanged.
 */
using SolleVia.SipRec.Core.Metadata;

namespace SolleVia.SipRec.Core.Parsing;

/// <summary>
/// Parses SIPREC multipart, SDP-only, and metadata-only content.
/// </summary>
public static class SipRecContentParser
{
    /// <summary>
    /// Parses SDP, rs-metadata, or multipart/mixed content.
    /// </summary>
    public static SipRecContent Parse(
        string contentType,
        string content,
        Action<SolleVia.SipRec.Core.Metadata.SipRecMetadataDiagnostic>? diagnostic = null,
        string? rawSipRecMessage = null)
    {
        // Null, empty or whitespace arguments throw before any content type is examined.
        ArgumentException.ThrowIfNullOrWhiteSpace(contentType, nameof(contentType));
        ArgumentException.ThrowIfNullOrWhiteSpace(content, nameof(content));

        if (contentType.StartsWith("multipart/mixed", StringComparison.OrdinalIgnoreCase))
        {
            return ParseMultipart(contentType, content, diagnostic, rawSipRecMessage);
        }

        if (contentType.StartsWith("application/rs-metadata", StringComparison.OrdinalIgnoreCase))
        {
            // There is no try/catch on this path, so an exception from the metadata parser reaches
            // the caller; only the multipart path turns such failures into diagnostics.
            return new SipRecContent([], SipRecMetadataParser.Parse(content, diagnostic, rawSipRecMessage));
        }

        // Content that isn't multipart or metadata and doesn't begin with "v=" after leading
        // whitespace never reaches the SDP parser; it gives empty streams and no metadata.
        if (!content.TrimStart().StartsWith("v=", StringComparison.Ordinal))
        {
            return new SipRecContent([], null);
        }

        return new SipRecContent(SipRecSdpParser.Parse(content), null);
    }

    private static SipRecContent ParseMultipart(
        string contentType,
        string content,
        Action<SolleVia.SipRec.Core.Metadata.SipRecMetadataDiagnostic>? diagnostic,
        string? rawSipRecMessage)
    {
        string? boundary = GetBoundary(contentType);
        // If the boundary parameter is missing or unusable, the result has no streams and no
        // metadata.
        if (boundary is null)
        {
            return new SipRecContent([], null);
        }

        List<SipRecSdpMediaStream> mediaStreams = [];
        SipRecMetadata? metadata = null;

        // The rs-metadata part is best effort: when it is malformed the call
        // setup must still proceed with the SDP media description; the caller
        // logs a diagnostic instead of rejecting the whole INVITE.
        foreach (string part in content.Split("--" + boundary, StringSplitOptions.RemoveEmptyEntries))
        {
            (string partHeaders, string partBody) = SplitMimePart(part);

            // The SDP check comes first, so a part whose headers mention both types is read as
            // SDP. Parts matching neither type are ignored, such as the closing "--" remainder,
            // which has no blank line and so has empty headers.
            if (partHeaders.Contains("application/sdp", StringComparison.OrdinalIgnoreCase))
            {
                // Streams from several SDP parts build up in part order.
                mediaStreams.AddRange(SipRecSdpParser.Parse(partBody));
            }
            else if (partHeaders.Contains("application/rs-metadata", StringComparison.OrdinalIgnoreCase))
            {
                string metadataXml = partBody.Trim();
                // A whitespace-only metadata part is skipped, leaving metadata null.
                if (!string.IsNullOrEmpty(metadataXml))
                {
                    try
                    {
                        // If several metadata parts parse, the last one wins.
                        metadata = SipRecMetadataParser.Parse(metadataXml, diagnostic, rawSipRecMessage);
                    }
                    catch (Exception exception)
                    {
                        // When no callback is supplied, the failure is dropped with no trace and
                        // metadata stays null.
                        diagnostic?.Invoke(new SipRecMetadataDiagnostic(
                            "Unable to parse SIPREC rs-metadata; retaining the SDP media description.",
                            string.Empty,
                            rawSipRecMessage,
                            exception));
                    }
                }
            }
        }

        return new SipRecContent(mediaStreams, metadata);
    }

    private static string? GetBoundary(string contentType)
    {
        // Skip(1) drops the media type itself. For example, 'multipart/mixed; boundary="b1"'
        // yields the parameter ' boundary="b1"', whose value is b1.
        foreach (string parameter in contentType.Split(';').Skip(1))
        {
            int equalsIndex = parameter.IndexOf('=');
            if (equalsIndex >= 0 &&
                string.Equals(parameter[..equalsIndex].Trim(), "boundary", StringComparison.OrdinalIgnoreCase))
            {
                string value = parameter[(equalsIndex + 1)..].Trim();
                if (value.StartsWith('"'))
                {
                    // A quoted value with no closing quote gives null rather than a partial
                    // boundary.
                    int closingQuote = value.IndexOf('"', 1);
                    return closingQuote > 0 ? value[1..closingQuote] : null;
                }

                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        return null;
    }

    private static (string Headers, string Body) SplitMimePart(string part)
    {
        // A CRLF blank line is preferred, with a bare-LF blank line as the fallback. A part with
        // neither is treated as all body with empty headers.
        int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        int delimiterLength = 4;
        if (headerEnd < 0)
        {
            headerEnd = part.IndexOf("\n\n", StringComparison.Ordinal);
            delimiterLength = 2;
        }

        return headerEnd >= 0
            ? (part[..headerEnd], part[(headerEnd + delimiterLength)..])
            : (string.Empty, part);
    }
}

/// <summary>
/// Combined SIPREC SDP media descriptions and rs-metadata.
/// </summary>
public sealed record SipRecContent(
    IReadOnlyList<SipRecSdpMediaStream> MediaStreams,
    SipRecMetadata? Metadata);
