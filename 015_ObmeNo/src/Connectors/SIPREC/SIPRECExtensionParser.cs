/*
 * Turns the extensiondata elements found anywhere under a SIPREC participant element into typed
 * extension objects, keyed by namespace. ParseExtensionData collects every descendant with that
 * local name and asks FindParser for a parser by the element's namespace URI. It keeps each
 * non-null result. The static parser table is shared by all callers, and RegisterParser can add to
 * it or override it.
 */
using System.Xml.Linq;
using ObmeNo.Connectors.SIPREC.Sessions;
using Microsoft.Extensions.Logging;

namespace ObmeNo.Connectors.SIPREC;

public static class SIPRECExtensionParser
{
    public static void RegisterParser(string namespaceUri, Func<XElement, IExtensionData> parser)
    {
        // Indexer assignment replaces any parser already registered for the same URI, so the most
        // recent registration wins.
        _parsers[namespaceUri] = parser;
    }

    public static Dictionary<string, IExtensionData> ParseExtensionData(XElement participantElement, ILogger? logger = null)
    {
        var extensionData = new Dictionary<string, IExtensionData>();

        // Find extension data elements
        var extensionElements = participantElement
            .Descendants()
            .Where(e => e.Name.LocalName == "extensiondata")
            .ToList();

        foreach (var extensionElement in extensionElements)
        {
            var namespaceUri = extensionElement.Name.NamespaceName;

            var parser = FindParser(namespaceUri, logger);
            if (parser != null)
            {
                try
                {
                    var result = parser(extensionElement);
                    if (result != null)
                    {
                        // Keyed by the namespace the result reports rather than the element's URI,
                        // so if two elements yield the same namespace, only the last one is kept.
                        extensionData[result.Namespace] = result;
                    }
                }
                catch (Exception ex)
                {
                    // A throwing parser only skips this element; the remaining extension elements
                    // are still parsed.
                    logger?.Warning(ex, "Failed to parse extension data for namespace {Namespace}", namespaceUri);
                }
            }
            else
            {
                logger?.Warning("No parser found for extension namespace: {Namespace}", namespaceUri);
            }
        }

        return extensionData;
    }

    private static Func<XElement, IExtensionData>? FindParser(string namespaceUri, ILogger? logger)
    {
        // First try exact match
        if (_parsers.TryGetValue(namespaceUri, out var exactParser))
        {
            return exactParser;
        }

        // Then try partial match for common SIPREC namespaces
        if (namespaceUri.Contains("nga911.com") && namespaceUri.Contains("siprec"))
        {
            logger?.Debug("Using NGA parser for flexible namespace match: {Namespace}", namespaceUri);
            // Fallback: a namespace containing both marker substrings reuses the parser registered
            // under this exact key, which stays in the table because registration never removes
            // entries.
            return _parsers["http://nga911.com/siprec"];
        }

        return null;
    }

    private static readonly Dictionary<string, Func<XElement, IExtensionData>> _parsers = new()
    {
        ["http://nga911.com/siprec"] = NGASession.ParseNgaExtensionData,
        ["http://twilio.com/siprec"] = TwilioSession.ParseTwilioExtensionData,
    };
}
