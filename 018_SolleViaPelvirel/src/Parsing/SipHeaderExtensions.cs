using SIPSorcery.SIP;
using SolleVia.Sipy.Core.SIP;
using Microsoft.Extensions.Logging;

namespace SolleVia.Pelvirel.Parsing;

/// <summary>
/// Extension methods for extracting SIP headers relevant to Pelvirel LRDI correlation.
/// </summary>
public static class SipHeaderExtensions
{
    /// <summary>
    /// Default SIP-To-LRDI header name (Pelvirel custom header for position correlation).
    /// </summary>
    private const string DefaultSipToLrdiHeaderName = "X-MaxCT-GUID";

    /// <summary>
    /// Extracts the SIP-To-LRDI ID from a SIP packet's custom header.
    /// Checks both request and response messages.
    /// </summary>
    /// <param name="packet">The SIP packet to extract from.</param>
    /// <param name="headerName">The name of the header containing the SIP-To-LRDI ID (default: "X-MaxCT-GUID").</param>
    /// <returns>SIP-To-LRDI ID, or null if not found.</returns>
    public static string? GetSipToLrdiId(this SIPPacket packet, string? headerName = null)
    {
        // A request is checked first; the response is read only when no request is present.
        if (packet.Request != null)
        {
            return packet.Request.GetSipToLrdiId(headerName);
        }
        else if (packet.Response != null)
        {
            return packet.Response.GetSipToLrdiId(headerName);
        }
        return null;
    }

    /// <summary>
    /// Extracts the SIP-To-LRDI ID from a SIP request's custom header.
    /// </summary>
    /// <param name="request">The SIP request to extract from.</param>
    /// <param name="headerName">The name of the header containing the SIP-To-LRDI ID (default: "X-MaxCT-GUID").</param>
    /// <returns>SIP-To-LRDI ID, or null if not found.</returns>
    public static string? GetSipToLrdiId(this SIPRequest request, string? headerName = null)
    {
        // A null header name falls back to the default header name.
        return ExtractHeaderValue(request.Header, headerName ?? DefaultSipToLrdiHeaderName);
    }

    /// <summary>
    /// Extracts the SIP-To-LRDI ID from a SIP response's custom header.
    /// </summary>
    /// <param name="response">The SIP response to extract from.</param>
    /// <param name="headerName">The name of the header containing the SIP-To-LRDI ID (default: "X-MaxCT-GUID").</param>
    /// <returns>SIP-To-LRDI ID, or null if not found.</returns>
    public static string? GetSipToLrdiId(this SIPResponse response, string? headerName = null)
    {
        return ExtractHeaderValue(response.Header, headerName ?? DefaultSipToLrdiHeaderName);
    }

    /// <summary>
    /// Helper method to extract custom header values case-insensitively.
    /// Checks UnknownHeaders list for headers not directly accessible from SIPSorcery library.
    /// </summary>
    /// <param name="header">The SIP header to extract from.</param>
    /// <param name="headerName">The exact name of the custom header to look for (case-insensitive).</param>
    /// <param name="logger">Optional logger for diagnostic output.</param>
    /// <returns>The header value or null if not found.</returns>
    private static string? ExtractHeaderValue(SIPHeader? header, string headerName, ILogger? logger = null)
    {
        if (header == null)
        {
            logger?.LogTrace("SIPHeader is null, cannot extract {HeaderName}", headerName);
            return null;
        }

        // Custom headers that SIPSorcery does not parse are read from UnknownHeaders as raw "Name:
        // value" strings.
        if (header.UnknownHeaders == null || header.UnknownHeaders.Count == 0)
        {
            logger?.LogTrace("UnknownHeaders is null or empty, cannot extract {HeaderName}", headerName);
            return null;
        }

        logger?.LogTrace("Searching for {HeaderName} in {Count} unknown headers: {Headers}",
            headerName, header.UnknownHeaders.Count,
            string.Join("; ", header.UnknownHeaders));

        // The colon is part of the prefix, so a header whose name merely begins with the wanted
        // name does not match. With duplicates, the first one wins.
        var customHeader = header.UnknownHeaders.FirstOrDefault(h =>
            h.StartsWith(headerName + ":", StringComparison.OrdinalIgnoreCase));

        if (customHeader == null)
        {
            logger?.LogDebug("Header {HeaderName} not found in UnknownHeaders", headerName);
            return null;
        }

        // The first colon ends the name, so any further colons stay in the value, e.g.
        // "X-MaxCT-GUID: a:b" yields "a:b".
        var colonIndex = customHeader.IndexOf(':');
        if (colonIndex < 0)
        {
            logger?.LogWarning("Header {HeaderName} found but has no colon: {HeaderValue}", headerName, customHeader);
            return null;
        }

        var value = customHeader.Substring(colonIndex + 1).Trim();
        // A header that is present but holds only whitespace is treated the same as a missing
        // header.
        if (string.IsNullOrWhiteSpace(value))
        {
            logger?.LogWarning("Header {HeaderName} found but value is empty", headerName);
            return null;
        }

        logger?.LogTrace("Successfully extracted {HeaderName} = {Value}", headerName, value);
        return value;
    }
}
