/*
 * Turns SIPREC recording metadata XML into a SipRecMetadata object holding the data mode, the
 * session id and times, participants, labelled streams and session extension parameters. Parse
 * checks the root element first. It then builds participants before streams, because stream
 * parsing resolves participant ids against that dictionary. Vendor extension blocks inside each
 * participant are split into chunks by EnumerateExtensionElements and given to parsers looked up
 * by namespace in the static ExtensionParsers registry. RegisterExtensionParser can add to that
 * registry at runtime, and it is shared by every call. Extension failures go to the optional
 * diagnostic callback and do not throw.
 */
namespace SolleVia.SipRec.Core.Metadata;

using System.Collections.Concurrent;
using System.Globalization;
using System.Xml.Linq;

/// <summary>
/// Keeps no state apart from the ExtensionParsers registry, so a parser registered anywhere in the
/// process affects every later Parse call.
/// </summary>
public static class SipRecMetadataParser
{
    /// <summary>
    /// Adds a parser or replaces an existing one, with keys matched case-insensitively. Replacing
    /// one of the three seeded keys also changes UsesBuiltInWrapperParser for that namespace, and
    /// so changes how EnumerateExtensionElements groups its elements. Replacing the key that
    /// FindExtensionParser falls back to changes the result for every URI that reaches that
    /// fallback.
    /// </summary>
    public static void RegisterExtensionParser(string namespaceUri, Func<XElement, ISipRecExtensionData?> parser)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(namespaceUri);
        ArgumentNullException.ThrowIfNull(parser);

        // Uses indexer assignment, so registering the same namespace twice overwrites the first
        // parser and does not throw.
        ExtensionParsers[namespaceUri] = parser;
    }

    /// <summary>
    /// Throws ArgumentException for empty input or a wrong root, and XDocument.Parse throws on
    /// malformed XML. rawSipRecMessage is only copied into diagnostics so callbacks can see the
    /// original message.
    /// </summary>
    public static SipRecMetadata Parse(string xmlContent, Action<SipRecMetadataDiagnostic>? diagnostic = null, string? rawSipRecMessage = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(xmlContent);

        XDocument document = XDocument.Parse(xmlContent);
        XElement? root = document.Root;
        // The root must have local name "recording" and one of the two SIPREC namespaces, compared
        // case-sensitively. Either mismatch aborts the whole parse.
        if (root?.Name.LocalName != "recording" || !SipRecNamespaces.Contains(root.Name.NamespaceName))
        {
            throw new ArgumentException(
                $"Invalid SIPREC metadata format (root={root?.Name.LocalName ?? "<null>"}, ns={root?.Name.NamespaceName ?? "<null>"})",
                nameof(xmlContent));
        }

        // Every later child lookup uses the root's own namespace, so a child element in any other
        // namespace is not found by these lookups.
        XNamespace xmlNamespace = root.Name.Namespace;
        XElement? session = root.Element(xmlNamespace + "session");
        // Participants are parsed first because ParseStreamsAndAssociations needs this dictionary
        // to resolve send and recv participant ids.
        IReadOnlyDictionary<string, SipRecParticipant> participants = ParseParticipants(root, xmlNamespace, diagnostic, rawSipRecMessage);
        // A missing session id becomes an empty string, and the raw root element is passed along
        // so callers can read anything not mapped here.
        return new SipRecMetadata(
            NormalizeDataMode(root.Element(xmlNamespace + "datamode")?.Value),
            GetAttributeValue(session, "session_id", "id") ?? string.Empty,
            ParseDateTime(root.Element(xmlNamespace + "sessionrecordingassoc")?.Element(xmlNamespace + "associate-time")?.Value),
            root,
            ParseStreamsAndAssociations(root, xmlNamespace, participants),
            participants,
            ParseExtensionParameters(session),
            ParseSessionStartTime(root, session, xmlNamespace));
    }

    /// <summary>
    /// Matches ExtensionParameters and Parameter elements by local name in any namespace, and keys
    /// each block by its namespace URI. A block in no namespace uses the empty string as its key. A
    /// later block in the same namespace replaces the earlier one whole. Inside one block, a
    /// repeated parameter name keeps its last value. Blocks with no Parameter carrying both
    /// attributes are dropped.
    /// </summary>
    static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ParseExtensionParameters(XElement? sessionElement)
    {
        var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        if (sessionElement == null)
        {
            return parameters;
        }

        foreach (XElement block in sessionElement.Elements().Where(element => element.Name.LocalName == "ExtensionParameters"))
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XElement parameter in block.Elements().Where(element => element.Name.LocalName == "Parameter"))
            {
                string? name = parameter.Attribute("name")?.Value;
                string? value = parameter.Attribute("value")?.Value;
                if (name != null && value != null)
                {
                    values[name] = value;
                }
            }

            if (values.Count > 0)
            {
                parameters[block.Name.NamespaceName] = values;
            }
        }

        return parameters;
    }

    /// <summary>
    /// Tries three sources in order and uses the first that parses: root start-time, then session
    /// start-time, then session associate-time. It returns null when none parses.
    /// </summary>
    static DateTime? ParseSessionStartTime(XElement root, XElement? sessionElement, XNamespace xmlNamespace)
    {
        return ParseDateTime(root.Element(xmlNamespace + "start-time")?.Value)
            ?? ParseDateTime(sessionElement?.Element(xmlNamespace + "start-time")?.Value)
            ?? ParseDateTime(sessionElement?.Element(xmlNamespace + "associate-time")?.Value);
    }

    /// <summary>
    /// Skips participants without a participant_id or id attribute. A repeated id replaces the
    /// earlier entry. The session association is the first participantsessionassoc whose
    /// participant_id attribute text equals the id exactly.
    /// </summary>
    static IReadOnlyDictionary<string, SipRecParticipant> ParseParticipants(XElement root, XNamespace xmlNamespace, Action<SipRecMetadataDiagnostic>? diagnostic, string? rawSipRecMessage)
    {
        var participants = new Dictionary<string, SipRecParticipant>(StringComparer.Ordinal);
        XElement[] sessionParticipants = root.Elements(xmlNamespace + "participantsessionassoc").ToArray();

        foreach (XElement participantElement in root.Elements(xmlNamespace + "participant"))
        {
            string? participantId = GetAttributeValue(participantElement, "participant_id", "id");
            if (participantId == null)
            {
                continue;
            }

            IReadOnlyDictionary<string, ISipRecExtensionData> extensionData = ParseExtensionData(participantElement, diagnostic, rawSipRecMessage);
            XElement? association = sessionParticipants.FirstOrDefault(association => association.Attribute("participant_id")?.Value == participantId);
            // The calling-party flag is taken from the first typed extension that has a non-null
            // value, checked in the order nga, then twilio, then acme.
            var nga = extensionData.Values.OfType<SipRecNgaExtensionData>().FirstOrDefault();
            var twilio = extensionData.Values.OfType<SipRecTwilioExtensionData>().FirstOrDefault();
            var acme = extensionData.Values.OfType<SipRecAcmeExtensionData>().FirstOrDefault();
            // The aor attribute defaults to an empty string, and the nameID text is trimmed, with
            // blank text turned into null.
            XElement? nameId = participantElement.Element(xmlNamespace + "nameID");
            participants[participantId] = new SipRecParticipant(
                participantId,
                nameId?.Attribute("aor")?.Value ?? string.Empty,
                string.IsNullOrWhiteSpace(nameId?.Value) ? null : nameId.Value.Trim(),
                ParseDateTime(association?.Element(xmlNamespace + "associate-time")?.Value)
                    ?? ParseDateTime(participantElement.Element(xmlNamespace + "associate-time")?.Value),
                nga?.CallingParty
                    ?? twilio?.CallingParty ?? acme?.CallingParty,
                extensionData.Count == 0 ? null : extensionData)
            {
                // Builds a flattened view of the participant's XML as path-to-value pairs,
                // alongside the typed extension data.
                XmlMetadataPaths = ParseParticipantXmlMetadataPaths(participantElement)
            };
        }

        return participants;
    }

    /// <summary>
    /// Collects local-name paths through the participant XML tree from the first element under
    /// <c>participant</c> (e.g. <c>name</c>) to each leaf with a non-empty value, joined with ':'
    /// (e.g. <c>fullName:firstName</c>). The first value found for a path is kept.
    /// </summary>
    static IReadOnlyDictionary<string, string> ParseParticipantXmlMetadataPaths(XElement participantElement)
    {
        // Keys are case-insensitive, so two paths that differ only in case collide and the first
        // one found is kept.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A leaf is any descendant with no child elements. Its Value is its text, checked in
        // document order.
        foreach (XElement leaf in participantElement.Descendants().Where(element => !element.Elements().Any()))
        {
            string value = leaf.Value.Trim();
            if (value.Length == 0)
            {
                continue;
            }

            // Collects the leaf and its ancestors up to, but not including, the participant
            // element, then reverses them into top-down order. For example, a value "x" in
            // participant > nameID > name gives the key "nameID:name". Namespaces are dropped, so
            // vendor elements with the same local names share one key.
            IEnumerable<string> segments =
                leaf.AncestorsAndSelf().TakeWhile(candidate => candidate != participantElement)
                    .Reverse()
                    .Select(candidate => candidate.Name.LocalName);
            string path = string.Join(':', segments); // omit participant itself
            if (path.Length > 0)
            {
                paths.TryAdd(path, value);
            }
        }

        return new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(paths);
    }

    /// <summary>
    /// Streams are keyed by label, not by id. A stream with no id or no label (from an attribute or
    /// a child element) is skipped, and a repeated label replaces the earlier stream.
    /// </summary>
    static IReadOnlyDictionary<string, SipRecLabeledStream> ParseStreamsAndAssociations(
        XElement root,
        XNamespace xmlNamespace,
        IReadOnlyDictionary<string, SipRecParticipant> participants)
    {
        var streams = new Dictionary<string, SipRecLabeledStream>(StringComparer.Ordinal);
        // Both participant and participantstreamassoc elements can declare send and recv, so both
        // are searched as one list.
        XElement[] associationElements = root.Elements(xmlNamespace + "participant")
            .Concat(root.Elements(xmlNamespace + "participantstreamassoc"))
            .ToArray();

        foreach (XElement streamElement in root.Elements(xmlNamespace + "stream"))
        {
            string? streamId = GetAttributeValue(streamElement, "stream_id", "id");
            string? label = streamElement.Attribute("label")?.Value ?? streamElement.Element(xmlNamespace + "label")?.Value;
            if (streamId == null || label == null)
            {
                continue;
            }

            SipRecParticipant? sendingParticipant = null;
            SipRecParticipant? receivingParticipant = null;
            // Every association is checked, and a later match overwrites an earlier one. So if two
            // participants list the same stream under send, the one appearing last becomes the
            // sender.
            foreach (XElement association in associationElements)
            {
                // Associations whose id does not match a parsed participant are ignored, so they
                // never set a sender or receiver.
                string? participantId = GetAttributeValue(association, "participant_id", "id");
                if (participantId == null || !participants.TryGetValue(participantId, out SipRecParticipant? participant))
                {
                    continue;
                }

                // Compares trimmed element text with the already-trimmed stream id. For example,
                // "<send> s1 </send>" matches a stream whose stream_id is "s1".
                if (association.Elements(xmlNamespace + "send").Any(send => send.Value.Trim() == streamId))
                {
                    sendingParticipant = participant;
                }

                if (association.Elements(xmlNamespace + "recv").Any(receive => receive.Value.Trim() == streamId))
                {
                    receivingParticipant = participant;
                }
            }

            // The stream's session reference comes from session_id, falling back to session, and
            // stays null if neither is present.
            streams[label] = new SipRecLabeledStream(
                label,
                streamId,
                GetAttributeValue(streamElement, "session_id", "session"),
                sendingParticipant,
                receivingParticipant);
        }

        return streams;
    }

    /// <summary>
    /// Results are keyed by the Namespace value the parser returns, not by the XML namespace, so
    /// two chunks reporting the same Namespace are merged. A missing parser or a thrown exception
    /// is reported and skipped, so one bad extension does not fail Parse.
    /// </summary>
    static IReadOnlyDictionary<string, ISipRecExtensionData> ParseExtensionData(XElement participantElement, Action<SipRecMetadataDiagnostic>? diagnostic, string? rawSipRecMessage)
    {
        var extensions = new Dictionary<string, ISipRecExtensionData>(StringComparer.Ordinal);

        foreach ((XElement extensionElement, string vendorNamespace) in EnumerateExtensionElements(participantElement))
        {
            Func<XElement, ISipRecExtensionData?>? parser = FindExtensionParser(vendorNamespace);
            if (parser == null)
            {
                diagnostic?.Invoke(new SipRecMetadataDiagnostic($"No parser found for SIPREC extension namespace {vendorNamespace}.", vendorNamespace, rawSipRecMessage));
                continue;
            }

            try
            {
                ISipRecExtensionData? data = parser(extensionElement);
                if (data != null)
                {
                    extensions[data.Namespace] = extensions.TryGetValue(data.Namespace, out ISipRecExtensionData? existing)
                        ? MergeExtensionData(existing, data)
                        : data;
                }
            }
            catch (Exception ex)
            {
                diagnostic?.Invoke(new SipRecMetadataDiagnostic($"Failed to parse SIPREC extension data for namespace {vendorNamespace}.", vendorNamespace, rawSipRecMessage, ex));
            }
        }

        return extensions;
    }

    /// <summary>
    /// Merges field by field only when both values have the same concrete type. A non-blank
    /// incoming string wins, and a non-null incoming CallingParty wins. In every other case the
    /// incoming value replaces the existing one whole.
    /// </summary>
    static ISipRecExtensionData MergeExtensionData(ISipRecExtensionData existing, ISipRecExtensionData incoming)
    {
        if (existing is SipRecNgaExtensionData nga && incoming is SipRecNgaExtensionData ngaUpdate)
        {
            return new SipRecNgaExtensionData(
                MergeValue(nga.UserAgent, ngaUpdate.UserAgent),
                ngaUpdate.CallingParty ?? nga.CallingParty,
                MergeValue(nga.CallId, ngaUpdate.CallId),
                MergeValue(nga.NenaCallId, ngaUpdate.NenaCallId),
                MergeValue(nga.NenaIncidentId, ngaUpdate.NenaIncidentId),
                MergeValue(nga.To, ngaUpdate.To),
                MergeValue(nga.From, ngaUpdate.From),
                MergeValue(nga.PAssertedIdentity, ngaUpdate.PAssertedIdentity));
        }

        if (existing is SipRecTwilioExtensionData twilio && incoming is SipRecTwilioExtensionData twilioUpdate)
        {
            return new SipRecTwilioExtensionData(
                MergeValue(twilio.UserAgent, twilioUpdate.UserAgent),
                twilioUpdate.CallingParty ?? twilio.CallingParty,
                MergeValue(twilio.CallId, twilioUpdate.CallId),
                MergeValue(twilio.NenaCallId, twilioUpdate.NenaCallId),
                MergeValue(twilio.NenaIncidentId, twilioUpdate.NenaIncidentId),
                MergeValue(twilio.To, twilioUpdate.To),
                MergeValue(twilio.From, twilioUpdate.From),
                MergeValue(twilio.PAssertedIdentity, twilioUpdate.PAssertedIdentity));
        }

        if (existing is SipRecAcmeExtensionData acme && incoming is SipRecAcmeExtensionData acmeUpdate)
        {
            return new SipRecAcmeExtensionData(
                MergeValue(acme.UserAgent, acmeUpdate.UserAgent),
                acmeUpdate.CallingParty ?? acme.CallingParty,
                MergeValue(acme.CallId, acmeUpdate.CallId),
                MergeValue(acme.NenaCallId, acmeUpdate.NenaCallId),
                MergeValue(acme.NenaIncidentId, acmeUpdate.NenaIncidentId),
                MergeValue(acme.To, acmeUpdate.To),
                MergeValue(acme.From, acmeUpdate.From),
                MergeValue(acme.PAssertedIdentity, acmeUpdate.PAssertedIdentity));
        }

        return incoming;
    }

    /// <summary>
    /// For example, current "a" with update "  " gives "a", and update "b" gives "b". A winning
    /// update is returned untrimmed.
    /// </summary>
    static string? MergeValue(string? current, string? update)
    {
        return string.IsNullOrWhiteSpace(update) ? current : update;
    }

    /// <summary>
    /// Looks up the registry case-insensitively first. Failing that, any URI containing both
    /// substrings tested below, in any letter case, reuses the parser stored under the first seeded
    /// key. The registry has no removal method, so that key always exists.
    /// </summary>
    static Func<XElement, ISipRecExtensionData?>? FindExtensionParser(string namespaceUri)
    {
        if (ExtensionParsers.TryGetValue(namespaceUri, out Func<XElement, ISipRecExtensionData?>? parser))
        {
            return parser;
        }

        if (namespaceUri.Contains("nga911.com", StringComparison.OrdinalIgnoreCase)
            && namespaceUri.Contains("siprec", StringComparison.OrdinalIgnoreCase))
        {
            return ExtensionParsers["http://nga911.com/siprec"];
        }

        return null;
    }

    /// <summary>
    /// Walks every descendant of the participant. A SIPREC-namespace extensiondata wrapper is split
    /// by vendor namespace, keeping only namespaces served by a built-in parser. Each group becomes
    /// a new extensiondata element holding just that namespace's children, which LINQ to XML copies
    /// because they already have a parent. Wrapper children of other namespaces are reached later
    /// as ordinary descendants.
    /// </summary>
    static IEnumerable<(XElement Element, string VendorNs)> EnumerateExtensionElements(XElement participantElement)
    {
        foreach (XElement element in participantElement.Descendants())
        {
            string namespaceUri = element.Name.NamespaceName;
            if (element.Name.LocalName == "extensiondata"
                && SipRecNamespaces.Contains(namespaceUri))
            {
                foreach (string vendorNamespace in element.Elements().Select(child => child.Name.NamespaceName).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(UsesBuiltInWrapperParser))
                {
                    yield return (new XElement(element.Name, element.Elements().Where(child => string.Equals(child.Name.NamespaceName, vendorNamespace, StringComparison.OrdinalIgnoreCase))), vendorNamespace);
                }

                continue;
            }

            // Skips elements with no namespace, SIPREC elements, and anything inside a SIPREC
            // wrapper whose namespace was already grouped above, so the same data is not yielded
            // twice.
            if (string.IsNullOrEmpty(namespaceUri)
                || SipRecNamespaces.Contains(namespaceUri)
                || element.Ancestors().Any(ancestor =>
                    ancestor.Name.LocalName == "extensiondata"
                    && SipRecNamespaces.Contains(ancestor.Name.NamespaceName)
                    && ancestor.Elements().Any(child => string.Equals(child.Name.NamespaceName, namespaceUri, StringComparison.OrdinalIgnoreCase))
                    && UsesBuiltInWrapperParser(namespaceUri)))
            {
                continue;
            }

            // A vendor-namespace extensiondata element is yielded even with no parser, which is
            // how unknown namespaces reach the no-parser diagnostic.
            if (element.Name.LocalName == "extensiondata")
            {
                yield return (element, namespaceUri);
            }
            else if (FindExtensionParser(namespaceUri) != null
                && !element.Ancestors().Any(ancestor =>
                    string.Equals(ancestor.Name.NamespaceName, namespaceUri, StringComparison.OrdinalIgnoreCase)
                    && FindExtensionParser(ancestor.Name.NamespaceName) != null))
            {
                yield return (element, namespaceUri);
            }
        }
    }

    /// <summary>
    /// Compares delegates against the static method groups, which are equal when they point to the
    /// same method. A custom registration, even a lambda that calls one of these methods, returns
    /// false. URIs that resolve through the fallback count as built-in.
    /// </summary>
    static bool UsesBuiltInWrapperParser(string namespaceUri)
    {
        Func<XElement, ISipRecExtensionData?>? parser = FindExtensionParser(namespaceUri);
        return parser == ParseAcmeExtensionData
            || parser == ParseNgaExtensionData
            || parser == ParseTwilioExtensionData;
    }

    /// <summary>
    /// The primary attribute name is tried first, then the alias. Both are trimmed, and blank
    /// values count as missing, as does a null element.
    /// </summary>
    static string? GetAttributeValue(XElement? element, string name, string alias)
    {
        return NormalizeOptionalValue(element?.Attribute(name)?.Value)
            ?? NormalizeOptionalValue(element?.Attribute(alias)?.Value);
    }

    /// <summary>
    /// Reuses the NGA field extraction and copies the fields into the Acme type. The result
    /// therefore has a different concrete type, which MergeExtensionData and the OfType lookups
    /// treat as separate.
    /// </summary>
    static SipRecAcmeExtensionData? ParseAcmeExtensionData(XElement extensionElement)
    {
        var data = ParseNgaExtensionData(extensionElement);
        return data == null
            ? null
            : new SipRecAcmeExtensionData(
                data.UserAgent,
                data.CallingParty,
                data.CallId,
                data.NenaCallId,
                data.NenaIncidentId,
                data.To,
                data.From,
                data.PAssertedIdentity);
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case with surrounding whitespace.
    /// Anything else, or a missing element, leaves callingParty null. The method returns null when
    /// no field has a value, so an empty chunk adds nothing.
    /// </summary>
    static SipRecNgaExtensionData? ParseNgaExtensionData(XElement extensionElement)
    {
        bool? callingParty = bool.TryParse(GetElementValue(extensionElement, "callingParty"), out bool value) ? value : null;
        var nena = GetNenaIdentifiers(extensionElement);
        var data = new SipRecNgaExtensionData(
            GetElementValue(extensionElement, "user-agent"),
            callingParty,
            GetElementValue(extensionElement, "callid"),
            nena.CallId,
            nena.IncidentId,
            GetElementValue(extensionElement, "to"),
            GetElementValue(extensionElement, "from"),
            GetElementValue(extensionElement, "pai"));

        return HasExtensionData(data) ? data : null;
    }

    static SipRecTwilioExtensionData? ParseTwilioExtensionData(XElement extensionElement)
    {
        bool? callingParty = bool.TryParse(GetElementValue(extensionElement, "callingParty"), out bool value) ? value : null;
        var nena = GetNenaIdentifiers(extensionElement);
        var data = new SipRecTwilioExtensionData(
            GetElementValue(extensionElement, "user-agent"),
            callingParty,
            GetElementValue(extensionElement, "callid"),
            nena.CallId,
            nena.IncidentId,
            GetElementValue(extensionElement, "to"),
            GetElementValue(extensionElement, "from"),
            GetElementValue(extensionElement, "pai"));

        return HasExtensionData(data) ? data : null;
    }

    /// <summary>
    /// Dedicated elements, under either spelling, take priority. Call-Info header values only fill
    /// an identifier that is still null, and the first header value with a matching purpose wins.
    /// </summary>
    static (string? CallId, string? IncidentId) GetNenaIdentifiers(XElement extensionElement)
    {
        string? callId = NormalizeOptionalValue(GetElementValue(extensionElement, "nena_callid", "nena-CallId"));
        string? incidentId = NormalizeOptionalValue(GetElementValue(extensionElement, "nena_incidentid", "nena-IncidentId"));

        foreach (XElement header in extensionElement.Descendants().Where(element =>
                     string.Equals(element.Name.LocalName, "header", StringComparison.OrdinalIgnoreCase)
                     && string.Equals(element.Attribute("label")?.Value, "Call-Info", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (XElement valueElement in header.Descendants().Where(element => string.Equals(element.Name.LocalName, "value", StringComparison.OrdinalIgnoreCase)))
            {
                if (!TryParseNenaCallInfoValue(valueElement.Value, out string? purpose, out string? identifier))
                {
                    continue;
                }

                if (callId == null && string.Equals(purpose, "nena-CallId", StringComparison.OrdinalIgnoreCase))
                {
                    callId = identifier;
                }
                else if (incidentId == null && string.Equals(purpose, "nena-IncidentId", StringComparison.OrdinalIgnoreCase))
                {
                    incidentId = identifier;
                }
            }
        }

        return (callId, incidentId);
    }

    /// <summary>
    /// For example, "&lt;urn:a:b&gt;;purpose=nena-CallId" gives identifier "urn:a:b" and purpose
    /// "nena-CallId".
    /// </summary>
    static bool TryParseNenaCallInfoValue(string value, out string? purpose, out string? identifier)
    {
        purpose = null;
        identifier = null;
        value = value.Trim();

        int identifierEnd = value.IndexOf('>');
        // Rejects values that do not start with '<', that have no '>', or that are just "<>",
        // since identifierEnd is then -1 or 1.
        if (!value.StartsWith('<') || identifierEnd <= 1)
        {
            return false;
        }

        identifier = value[1..identifierEnd].Trim();
        if (string.IsNullOrEmpty(identifier))
        {
            return false;
        }

        // Parts without a name before '=' are skipped. The first purpose parameter decides the
        // result, and a blank purpose returns false.
        foreach (string parameter in value[(identifierEnd + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int equalsIndex = parameter.IndexOf('=');
            if (equalsIndex <= 0)
            {
                continue;
            }

            string name = parameter[..equalsIndex].Trim();
            if (!string.Equals(name, "purpose", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Surrounding double quotes are stripped, so purpose="nena-IncidentId" also matches.
            purpose = parameter[(equalsIndex + 1)..].Trim().Trim('"');
            return !string.IsNullOrEmpty(purpose);
        }

        return false;
    }

    /// <summary>
    /// Returns the full text of the first descendant, in document order, whose local name matches
    /// any given name case-insensitively in any namespace. The text is untrimmed, and the parent
    /// itself is never matched.
    /// </summary>
    static string? GetElementValue(XElement parent, params string[] localNames)
    {
        return parent.Descendants().FirstOrDefault(element => localNames.Any(localName => string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase)))?.Value;
    }

    static string? NormalizeOptionalValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Uses IsNullOrEmpty, so a whitespace-only string still counts as present data.
    /// </summary>
    static bool HasExtensionData(SipRecCallExtensionData data)
    {
        return !string.IsNullOrEmpty(data.UserAgent)
            || data.CallingParty != null
            || !string.IsNullOrEmpty(data.CallId)
            || !string.IsNullOrEmpty(data.NenaCallId)
            || !string.IsNullOrEmpty(data.NenaIncidentId)
            || !string.IsNullOrEmpty(data.To)
            || !string.IsNullOrEmpty(data.From)
            || !string.IsNullOrEmpty(data.PAssertedIdentity);
    }

    /// <summary>
    /// A missing or blank datamode defaults to "complete", and any other value is trimmed but not
    /// otherwise validated.
    /// </summary>
    static string NormalizeDataMode(string? dataMode)
    {
        return string.IsNullOrWhiteSpace(dataMode) ? "complete" : dataMode.Trim();
    }

    /// <summary>
    /// Uses invariant culture. RoundtripKind gives a UTC value for a trailing "Z" and an
    /// unspecified kind when no zone is given. Null or unparsable text returns null.
    /// </summary>
    static DateTime? ParseDateTime(string? value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime result) ? result : null;
    }

    /// <summary>
    /// Compared case-sensitively, unlike the vendor namespace checks in this class, which ignore
    /// case.
    /// </summary>
    static readonly HashSet<string> SipRecNamespaces = new(StringComparer.Ordinal)
    {
        "urn:ietf:params:xml:ns:recording",
        "urn:ietf:params:xml:ns:recording:1",
    };

    /// <summary>
    /// A ConcurrentDictionary, so RegisterExtensionParser can run while other threads call Parse.
    /// Keys ignore case, and it is seeded with the three built-in parsers.
    /// </summary>
    static readonly ConcurrentDictionary<string, Func<XElement, ISipRecExtensionData?>> ExtensionParsers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["http://nga911.com/siprec"] = ParseNgaExtensionData,
        ["http://twilio.com/siprec"] = ParseTwilioExtensionData,
        ["http://acmepacket.com/siprec/extensiondata"] = ParseAcmeExtensionData,
    };
}
