/*
 * Turns one captured CSTA XML payload into a normalized call message, or into an Unsupported or
 * Malformed result with a short reason code. Parse reads the bytes twice with the same restricted
 * reader settings. The first pass streams the document only to enforce the depth limit, and the
 * second loads it into an XDocument. It then checks the root's namespace and element name, picks
 * the connection child that holds the call ID for that message type, and reads the optional device
 * and metadata fields. XML, limit, argument and invalid-operation exceptions are caught and
 * returned as Malformed results.
 */
using System.Xml;
using System.Xml.Linq;

namespace SolleVia.OpenScape.Csta;

/// <summary>
/// Namespace-qualified, non-resolving CSTA parser for supported call messages.
/// </summary>
internal sealed class OpenScapeCstaParser
{
    private const string CstaNamespacePrefix = "http://www.ecma-international.org/standards/ecma-323/csta/";
    private const string SiemensCstaNamespace = "http://www.siemens.com/schema/csta";

    /// <summary>
    /// Compared against XmlReader.Depth, where the root element is depth 0.
    /// </summary>
    private readonly int _maximumXmlDepth;
    private readonly long _maximumXmlCharacters;

    /// <summary>
    /// Initializes bounded parser limits.
    /// </summary>
    public OpenScapeCstaParser(int maximumXmlDepth, int maximumRecordBytes)
    {
        _maximumXmlDepth = maximumXmlDepth;
        // The record byte limit is reused as the reader's MaxCharactersInDocument limit.
        _maximumXmlCharacters = maximumRecordBytes;
    }

    /// <summary>
    /// Parses one preserved stream payload into a non-authoritative normalized message.
    /// </summary>
    public OpenScapeCstaParseResult Parse(OpenScapeCstaRecord record)
    {
        try
        {
            // Streaming the depth check before loading means an over-deep document is rejected
            // before any tree is built. The thrown message becomes the reason
            // "xml_depth_exceeded".
            ValidateXml(record.Xml);
            XDocument document = LoadDocument(record.Xml);
            XElement? root = document.Root;
            if (root is null)
            {
                return Malformed("missing_root");
            }

            // Only the exact ed3 or ed4 CSTA namespace URIs pass, compared ordinally.
            if (!IsSupportedNamespace(root.Name.NamespaceName))
            {
                return new OpenScapeCstaParseResult(
                    OpenScapeCstaParseOutcome.Unsupported,
                    reason: "unsupported_namespace",
                    eventType: root.Name.LocalName);
            }

            // The root's local name must match an enum member name exactly, with case-sensitive
            // matching.
            if (!TryGetMessageType(root.Name.LocalName, out OpenScapeCstaMessageType type))
            {
                return new OpenScapeCstaParseResult(
                    OpenScapeCstaParseOutcome.Unsupported,
                    reason: "unsupported_event",
                    eventType: root.Name.LocalName);
            }

            // Each message type keeps its callID under a differently named child. A type without
            // an arm throws here, and the InvalidOperationException handler below reports it as
            // "invalid_xml".
            string connectionName = type switch
            {
                OpenScapeCstaMessageType.EstablishedEvent => "establishedConnection",
                OpenScapeCstaMessageType.JoinCall => "activeCall",
                OpenScapeCstaMessageType.JoinCallResponse => "conferencedCall",
                OpenScapeCstaMessageType.ServiceInitiatedEvent => "initiatedConnection",
                OpenScapeCstaMessageType.HeldEvent => "heldConnection",
                OpenScapeCstaMessageType.RetrievedEvent => "retrievedConnection",
                OpenScapeCstaMessageType.ConnectionClearedEvent => "droppedConnection",
                OpenScapeCstaMessageType.ClearConnection => "connectionToBeCleared",
                _ => throw new InvalidOperationException("Unsupported CSTA message type.")
            };
            // A missing connection element yields null. Value then returns null, so the result is
            // "missing_call_id" rather than an exception.
            XElement? connection = Child(root, connectionName);
            string? callId = Value(connection, "callID");
            if (string.IsNullOrWhiteSpace(callId))
            {
                return Malformed("missing_call_id", root.Name.LocalName);
            }

            // Absent optional fields become null. ParseRelatedCallId can throw
            // InvalidDataException, and its message becomes the Malformed reason.
            var message = new OpenScapeCstaMessage(
                type,
                record.TransactionToken,
                record.CaptureTimestamp,
                record.Connection,
                record.Association,
                callId,
                Value(connection, "deviceID"),
                Value(root, "monitorCrossRefID"),
                ParseNestedDevice(root, "answeringDevice", "deviceIdentifier"),
                ParseNestedDevice(root, "callingDevice", "deviceIdentifier"),
                ParseNestedDevice(root, "calledDevice", "deviceIdentifier"),
                ParseNestedDevice(root, "lastRedirectionDevice", "numberDialed"),
                ParseNestedDevice(root, "networkCalledDevice", "deviceIdentifier"),
                ParseDevice(Value(root, "joiningDevice")),
                ParseRelatedCallId(root),
                Value(root, "localConnectionInfo"),
                Value(root, "direction"),
                Value(root, "cause"));
            // JoinCall is only accepted when the inline joiningDevice string supplied both a
            // primary number and an ond metadata value.
            if (type == OpenScapeCstaMessageType.JoinCall
                && (string.IsNullOrWhiteSpace(message.JoiningDevice?.PrimaryNumber)
                    || string.IsNullOrWhiteSpace(message.JoiningDevice?.Ond)))
            {
                return Malformed("missing_joining_device", root.Name.LocalName);
            }

            return new OpenScapeCstaParseResult(
                OpenScapeCstaParseOutcome.Decoded,
                message,
                "decoded",
                root.Name.LocalName);
        }
        catch (XmlException)
        {
            // This also covers DOCTYPE declarations, which the reader settings prohibit.
            return Malformed("malformed_xml");
        }
        catch (InvalidDataException exception)
        {
            return Malformed(exception.Message);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return Malformed("invalid_xml");
        }
    }

    /// <summary>
    /// Parses inline or structured device identifiers without treating them as CTI facts.
    /// </summary>
    internal static OpenScapeCstaDevice? ParseDevice(string? value)
    {
        // Splits an address section from semicolon-separated key=value metadata. For example,
        // "N<+100200>Desk;displayNumber=55;ond=+300" gives address "100200", displayed "Desk",
        // display number "55" and ond "300". Blank input returns null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string trimmed = value.Trim();
        int metadataIndex = trimmed.IndexOf(';');
        string addressSection = metadataIndex < 0 ? trimmed : trimmed[..metadataIndex];
        string metadataSection = metadataIndex < 0 ? string.Empty : trimmed[(metadataIndex + 1)..];
        string address;
        string? displayed;
        if (addressSection.StartsWith("N<", StringComparison.OrdinalIgnoreCase))
        {
            // The search starts after "N<". Without a closing '>', the whole device is discarded
            // as null.
            int close = addressSection.IndexOf('>', 2);
            if (close < 0)
            {
                return null;
            }

            // Text after '>' is the displayed part. "N<100>" gives a null displayed value.
            address = NormalizeDialedAddress(addressSection.Substring(2, close - 2))!;
            displayed = NullIfEmpty(addressSection[(close + 1)..]);
        }
        else
        {
            address = NormalizeDialedAddress(addressSection)!;
            displayed = null;
        }

        string? parsedDisplayedNumber = null;
        string? parsedOnd = null;
        string? parsedUid = null;
        string? parsedNoa = null;
        // Keys match case-insensitively. A repeated key overwrites the earlier value, and unknown
        // keys are ignored.
        foreach (string item in metadataSection.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = item.IndexOf('=');
            // Skips items with no '=' and items whose key would be empty, such as "=5".
            if (equals <= 0)
            {
                continue;
            }

            string key = item[..equals].Trim();
            string rawValue = item[(equals + 1)..].Trim();
            if (key.Equals("displayNumber", StringComparison.OrdinalIgnoreCase))
            {
                parsedDisplayedNumber = NullIfEmpty(rawValue);
            }
            else if (key.Equals("ond", StringComparison.OrdinalIgnoreCase))
            {
                parsedOnd = NormalizeDialedAddress(rawValue);
            }
            else if (key.Equals("uid", StringComparison.OrdinalIgnoreCase))
            {
                parsedUid = NullIfEmpty(rawValue);
            }
            else if (key.Equals("noa", StringComparison.OrdinalIgnoreCase))
            {
                parsedNoa = NullIfEmpty(rawValue);
            }
        }

        return new OpenScapeCstaDevice(
            address,
            displayed,
            parsedDisplayedNumber,
            parsedOnd,
            parsedUid,
            parsedNoa);
    }

    /// <summary>
    /// Removes a leading plus from digits while preserving other non-numeric forms.
    /// </summary>
    internal static string? NormalizeDialedAddress(string? value)
    {
        // Trims first, so " +49 " becomes "49". A lone "+" becomes null because the remainder is
        // empty.
        string? normalized = NullIfEmpty(value);
        if (normalized?.StartsWith('+') == true)
        {
            normalized = NullIfEmpty(normalized[1..]);
        }

        return normalized;
    }

    /// <summary>
    /// Reading to the end also surfaces any XmlException for malformed content before the document
    /// is loaded.
    /// </summary>
    private void ValidateXml(byte[] xml)
    {
        using var stream = new MemoryStream(xml, writable: false);
        using XmlReader reader = XmlReader.Create(stream, CreateSettings());
        while (reader.Read())
        {
            if (reader.Depth > _maximumXmlDepth)
            {
                throw new InvalidDataException("xml_depth_exceeded");
            }
        }
    }

    /// <summary>
    /// Uses a fresh stream and reader, because the validation pass has already consumed its own
    /// stream.
    /// </summary>
    private XDocument LoadDocument(byte[] xml)
    {
        using var stream = new MemoryStream(xml, writable: false);
        using XmlReader reader = XmlReader.Create(stream, CreateSettings());
        return XDocument.Load(reader, LoadOptions.None);
    }

    /// <summary>
    /// Prohibiting DTDs and removing the resolver means no external resources are fetched.
    /// MaxCharactersFromEntities of 0 allows no characters from entity expansion.
    /// </summary>
    private XmlReaderSettings CreateSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        MaxCharactersInDocument = _maximumXmlCharacters,
        MaxCharactersFromEntities = 0
    };

    private static bool IsSupportedNamespace(string value) =>
        string.Equals(value, CstaNamespacePrefix + "ed3", StringComparison.Ordinal)
        || string.Equals(value, CstaNamespacePrefix + "ed4", StringComparison.Ordinal);

    private static bool TryGetMessageType(string rootName, out OpenScapeCstaMessageType type) =>
        Enum.TryParse(rootName, ignoreCase: false, out type);

    private static OpenScapeCstaDevice? ParseNestedDevice(XElement root, string containerName, string valueName) =>
        ParseDevice(Value(Child(root, containerName), valueName));

    /// <summary>
    /// Looks the child up in the parent's own namespace, so children in a different namespace are
    /// not found.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Element(parent.Name.Namespace + localName);

    private static string? Value(XElement? parent, string localName) =>
        NullIfEmpty(Child(parent, localName)?.Value);

    private static string? ParseRelatedCallId(XElement root)
    {
        // Follows extensions/privateData/private. Any missing level yields null, which produces an
        // empty array below.
        XElement? privateData = Child(Child(Child(root, "extensions"), "privateData"), "private");
        XName relatedName = XName.Get("relatedCLD", SiemensCstaNamespace);
        // Taking two elements is enough to tell one relatedCLD from several without reading the
        // rest.
        XElement[] related = privateData?.Elements(relatedName).Take(2).ToArray() ?? [];
        if (related.Length > 1)
        {
            throw new InvalidDataException("ambiguous_related_call_id");
        }
        return NullIfEmpty(related.FirstOrDefault()?.Value);
    }

    /// <summary>
    /// Whitespace-only and empty strings both become null, and non-empty values are returned
    /// trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        string? trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// The event type is optional because failures before the root is inspected have no element
    /// name to report.
    /// </summary>
    private static OpenScapeCstaParseResult Malformed(string reason, string? eventType = null) =>
        new(OpenScapeCstaParseOutcome.Malformed, reason: reason, eventType: eventType);
}
