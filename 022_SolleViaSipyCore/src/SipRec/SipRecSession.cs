namespace SolleVia.Sipy.Core.SipRec;

/// <summary>A SIPREC recording session as read from its rs-metadata (RFC 7865).</summary>
public sealed record SipRecSession(
    string? CallId,
    string? StartTime,
    string? DataMode,
    IReadOnlyList<SipRecParticipant> Participants,
    IReadOnlyList<SipRecStream> Streams,
    string RawMetadata)
{
    /// <summary>Audio streams that carry media; null when the metadata does not say.</summary>
    public int? ActiveAudioStreamCount { get; init; }
}

/// <param name="ParticipantId">The participant's nameID aor.</param>
/// <param name="Label">The participant's display name.</param>
/// <param name="ExtensionData">Values from non-SIPREC namespaced elements (for example NENA).</param>
public sealed record SipRecParticipant(string? ParticipantId, string? Label, Dictionary<string, string>? ExtensionData);

public sealed record SipRecStream(string? StreamId, string? SessionId, string? Label);

public sealed record SipRecCallParticipants(string? FromDisplay, string? FromUser, string? ToDisplay, string? ToUser);

/// <summary>The From/To identity of a synthesized SIPREC dialog, kept to build its BYE.</summary>
public sealed record SipRecSyntheticCallContext(
    string CallId,
    string FromDisplay,
    string FromUri,
    string FromTag,
    string ToDisplay,
    string ToUri,
    string ToTag);

/// <summary>
/// The first metadata participant becomes the synthetic dialog's From side, the second its To side.
/// </summary>
public sealed class SipRecParticipantMapper : ISipRecParticipantMapper
{
    public SipRecCallParticipants MapParticipants(SipRecSession session)
    {
        var from = session.Participants.Count > 0 ? session.Participants[0] : null;
        var to = session.Participants.Count > 1 ? session.Participants[1] : null;
        return new SipRecCallParticipants(
            from?.Label ?? NormalizeUser(from?.ParticipantId),
            NormalizeUser(from?.ParticipantId),
            to?.Label ?? NormalizeUser(to?.ParticipantId),
            NormalizeUser(to?.ParticipantId));
    }

    /// <summary>
    /// The user part of an aor ("sip:911@host" gives "911"), with characters a SIP user may not
    /// hold removed; null when nothing is left.
    /// </summary>
    public static string? NormalizeUser(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim().Trim('<', '>');
        var colon = text.IndexOf(':');
        if (colon >= 0 && text[..colon] is "sip" or "sips" or "tel" or "urn") text = text[(colon + 1)..];
        var at = text.IndexOf('@');
        if (at >= 0) text = text[..at];
        var semi = text.IndexOf(';');
        if (semi >= 0) text = text[..semi];
        var user = new string(text.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or '+' or '*' or '#').ToArray());
        return user.Length == 0 ? null : user;
    }
}

public static class SipRecBridgeContract
{
    public const int CurrentVersion = 1;

    public static bool IsSupported(int contractVersion) => contractVersion == CurrentVersion;
}
