/*
 * Shared constant key strings for radio-related recording metadata, so code that writes an entry
 * and code that reads it spell the key the same way. Every value except VidaICall is a camelCase
 * or single lowercase word with no separator.
 */
namespace SolleVia.Persist.Recording;

public static class RadioMetadataKeys
{
    public const string Vgid = "vgid";
    public const string CallerUid = "callerUid";
    public const string CallType = "callType";
    public const string TalkgroupAlias = "talkgroupAlias";
    public const string Encrypted = "encrypted";
    public const string AlgorithmId = "algorithmId";
    public const string KeyId = "keyId";
    public const string SpurtStart = "spurtStart";
    public const string SpurtEnd = "spurtEnd";
    public const string Spurts = "spurts";
    /// <summary>
    /// The only hyphenated key; changing any value here changes the key text for every user of the
    /// constant.
    /// </summary>
    public const string VidaICall = "vida-icall";
    public const string Said = "said";
    public const string Caller = "caller";
    public const string Peer = "peer";
    public const string PeerAlias = "peerAlias";
    /// <summary>
    /// A separate key string from AlgorithmId, so the two entries are stored and looked up
    /// independently.
    /// </summary>
    public const string EncAlgorithmId = "encAlgorithmId";
    public const string Emergency = "emergency";
    public const string Gps = "gps";
    public const string TalkerClass = "talkerClass";
    public const string CalleeUid = "calleeUid";
    public const string DispatcherId = "dispatcherId";
    public const string PstnCallerId = "pstnCallerId";
    public const string CallerVini = "callerVini";
    public const string SiteContext = "siteContext";
    public const string CallSeqNum = "callSeqNum";
    public const string VoiceGroupType = "voiceGroupType";
}
