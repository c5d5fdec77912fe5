/*
 * Holds parsed SIPREC recording metadata as an immutable snapshot. The constructor copies the
 * caller's XML and dictionaries, so later changes to those inputs do not show through. It also
 * re-keys every lookup with an ordinal, case-sensitive comparer. Labeled streams refer to
 * participant objects, and each stream reports the participant it is linked to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace SolleVia.SipRec.Core.Metadata;

public sealed class SipRecMetadata
{
    public SipRecMetadata(
        string? dataMode,
        string? sessionId,
        DateTime? associateTime,
        XElement rawMetadata,
        IReadOnlyDictionary<string, SipRecLabeledStream> streamsByLabel,
        IReadOnlyDictionary<string, SipRecParticipant> participantsById,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> extensionParametersByNamespace,
        DateTime? sessionStartTime = null)
    {
        // The optional text and time values may be null, but the XML and the three lookups are
        // required; an empty dictionary is accepted.
        ArgumentNullException.ThrowIfNull(rawMetadata);
        ArgumentNullException.ThrowIfNull(streamsByLabel);
        ArgumentNullException.ThrowIfNull(participantsById);
        ArgumentNullException.ThrowIfNull(extensionParametersByNamespace);

        DataMode = dataMode;
        SessionId = sessionId;
        AssociateTime = associateTime;
        SessionStartTime = sessionStartTime;
        // The XElement copy constructor clones the whole element tree, so edits to the caller's
        // element after construction do not change RawMetadata.
        RawMetadata = new XElement(rawMetadata);
        // Copying into a new Dictionary with StringComparer.Ordinal makes lookups case-sensitive
        // whatever comparer the caller used, e.g. a key "A1" will not match "a1".
        StreamsByLabel = new ReadOnlyDictionary<string, SipRecLabeledStream>(new Dictionary<string, SipRecLabeledStream>(streamsByLabel, StringComparer.Ordinal));
        ParticipantsById = new ReadOnlyDictionary<string, SipRecParticipant>(new Dictionary<string, SipRecParticipant>(participantsById, StringComparer.Ordinal));
        // Both the outer map and each inner parameter map are copied and wrapped, so neither level
        // can be modified through this object.
        ExtensionParametersByNamespace = new ReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>(extensionParametersByNamespace.ToDictionary(
            item => item.Key,
            item => (IReadOnlyDictionary<string, string>)new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(item.Value, StringComparer.Ordinal)),
            StringComparer.Ordinal));
    }

    public string? DataMode { get; }

    public string? SessionId { get; }

    public DateTime? AssociateTime { get; }

    public DateTime? SessionStartTime { get; }

    public XElement RawMetadata { get; }

    public IReadOnlyDictionary<string, SipRecLabeledStream> StreamsByLabel { get; }

    public IReadOnlyDictionary<string, SipRecParticipant> ParticipantsById { get; }

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ExtensionParametersByNamespace { get; }
}

public sealed record SipRecLabeledStream(
    string Label,
    string? StreamId,
    string? SessionId,
    SipRecParticipant? SendingParticipant,
    SipRecParticipant? ReceivingParticipant)
{
    /// <summary>
    /// When a stream has both a sender and a receiver, the sending participant wins; the result is
    /// null only when neither is set.
    /// </summary>
    public SipRecParticipant? Participant => SendingParticipant ?? ReceivingParticipant;
}
