/*
 * Represents one recorded call participant, checking its identifier and address-of-record on
 * construction and keeping extension payloads in a read-only, ordinal-keyed copy. Typed extension
 * data is found by searching the stored values for the first one of the requested type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SolleVia.SipRec.Core.Metadata;

public sealed class SipRecParticipant
{
    /// <summary>
    /// Settable only during object initialization; when not supplied, every instance points to one
    /// shared empty map that uses case-insensitive keys.
    /// </summary>
    internal IReadOnlyDictionary<string, string> XmlMetadataPaths { get; init; } = EmptyXmlMetadataPaths;

    public SipRecParticipant(
        string participantId,
        string aor,
        string? nameId,
        DateTime? associateTime,
        bool? isCallingParty,
        IReadOnlyDictionary<string, ISipRecExtensionData>? extensionData)
    {
        // An id that is null, empty or only whitespace throws, while Aor only rejects null, so an
        // empty string is allowed.
        ArgumentException.ThrowIfNullOrWhiteSpace(participantId);
        ArgumentNullException.ThrowIfNull(aor);

        ParticipantId = participantId;
        Aor = aor;
        NameId = nameId;
        AssociateTime = associateTime;
        IsCallingParty = isCallingParty;
        // A null argument stays null rather than becoming an empty map, so callers can tell absent
        // extension data from an empty set.
        ExtensionData = extensionData is null ? null : new ReadOnlyDictionary<string, ISipRecExtensionData>(new Dictionary<string, ISipRecExtensionData>(extensionData, StringComparer.Ordinal));
    }

    public string ParticipantId { get; }

    public string Aor { get; }

    public string? NameId { get; }

    public DateTime? AssociateTime { get; }

    public bool? IsCallingParty { get; }

    public IReadOnlyDictionary<string, ISipRecExtensionData>? ExtensionData { get; }

    /// <summary>
    /// Returns null when there is no extension data or no value of type T; if several match, the
    /// first one the dictionary enumerates is returned, not one chosen by key.
    /// </summary>
    public T? GetExtensionData<T>() where T : class, ISipRecExtensionData
        => ExtensionData?.Values.OfType<T>().FirstOrDefault();

    private static readonly IReadOnlyDictionary<string, string> EmptyXmlMetadataPaths =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
}
