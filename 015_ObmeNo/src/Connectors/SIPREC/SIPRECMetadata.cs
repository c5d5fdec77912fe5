/*
 * Holds the result of parsing SIPREC recording metadata. One session-level record keeps the data
 * mode, session id, association time, the raw root element and any extension parameters. It also
 * maps each stream label to a LabeledStreamData that links the stream to the participants found
 * sending and receiving on it. A session handler can then ask which participant a stream belongs
 * to.
 */
using System.Xml.Linq;

namespace ObmeNo.Connectors.SIPREC;

public class SIPRECMetadata
{
    /// <summary>
    /// Creates a new instance of SIPRECMetadata.
    /// </summary>
    /// <param name="dataMode">The data mode.</param>
    /// <param name="sessionId">The session id.</param>
    /// <param name="associateTime">The associated time.</param>
    /// <param name="rawMetadata">The raw metadata.</param>
    /// <param name="streamsByLabel">The streams by label.</param>
    /// <param name="extensionParametersByNamespace">The extension parameters by namespace.</param>
    public SIPRECMetadata(string dataMode, string sessionId, DateTime? associateTime, XElement rawMetadata, Dictionary<string, LabeledStreamData> streamsByLabel, Dictionary<string, Dictionary<string, string>> extensionParametersByNamespace)
    {
        DataMode = dataMode;
        SessionId = sessionId;
        AssociateTime = associateTime;
        RawMetadata = rawMetadata;
        StreamsByLabel = streamsByLabel;
        ExtensionParametersByNamespace = extensionParametersByNamespace;
    }

    /// <summary>
    /// DataMode and SessionId come from optional XML elements, so they may be null even though the
    /// constructor takes them as non-nullable strings.
    /// </summary>
    public string? DataMode { get; set; }
    public string? SessionId { get; set; }
    public DateTime? AssociateTime { get; set; }
    public XElement RawMetadata { get; set; }
    /// <summary>
    /// Keyed by the stream's label text. A later stream with the same label replaces an earlier one
    /// when the parser fills this map.
    /// </summary>
    public Dictionary<string, LabeledStreamData> StreamsByLabel { get; set; }
    /// <summary>
    /// Outer key is the namespace URI of an ExtensionParameters element; inner map is parameter
    /// name to value.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> ExtensionParametersByNamespace { get; set; }
}

public class LabeledStreamData
{
    public LabeledStreamData(string Label,
        string? StreamId,
        string? SessionId,
        ParticipantInfo? SendingParticipant,
        ParticipantInfo? ReceivingParticipant)
    {
        this.Label = Label;
        this.StreamId = StreamId;
        this.SessionId = SessionId;
        this.SendingParticipant = SendingParticipant;
        this.ReceivingParticipant = ReceivingParticipant;
    }

    public string Label { get; init; }
    public string? StreamId { get; init; }
    public string? SessionId { get; init; }
    public ParticipantInfo? SendingParticipant { get; init; }
    public ParticipantInfo? ReceivingParticipant { get; init; }

    /// <summary>
    /// Prefers the receiving participant and falls back to the sender. A stream with sender A and
    /// receiver B yields B, one with only sender A yields A, and one with neither yields null.
    /// </summary>
    public ParticipantInfo? GetParticipant
    {
        get
        {
            return ReceivingParticipant ?? SendingParticipant;
        }
    }
}
