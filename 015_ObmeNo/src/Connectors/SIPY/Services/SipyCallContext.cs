/*
 * Builds immutable call records from either a SIP dialog (FromSip) or a SIPREC snapshot
 * (FromSipRec), then produces updated copies as more data arrives. RetainInviteHeaders and
 * ApplyMetadata never change the instance; they return `with` copies that carry values forward
 * from an earlier context for the same call. INVITE headers and metadata are merged
 * case-insensitively, but with opposite precedence: earlier headers win, while patch metadata
 * overwrites. Caller and CallTaker choose participants by role and fall back to list position.
 */
using System.Collections.Generic;

using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Call metadata for a SIPY call: participants, media streams, NENA
/// identifiers and business metadata.
/// </summary>
public sealed record SipyCallContext(
    string CallId,
    string CaptureId,
    DateTimeOffset StartedAt,
    IReadOnlyList<SipyCallParticipantContext> Participants,
    IReadOnlyList<SipyCallMediaStreamContext> MediaStreams,
    string? NenaCallId,
    string? NenaIncidentId,
    string? RecordedMediaId,
    IReadOnlyDictionary<string, string> BusinessMetadata,
    string? XCallId = null,
    int? ActiveAudioStreamCount = null,
    SipRecCallDirection Direction = SipRecCallDirection.Unknown)
{
    /// <summary>
    /// Shared empty, case-insensitive default for InviteHeaders, also used as OriginalInviteHeaders
    /// when the dialog reports a SIPREC active audio stream count.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoInviteHeaders =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Indexed copy of the INVITE headers. Empty when the dialog carries none.
    /// Kept separate from <c>BusinessMetadata</c>.
    /// </summary>
    public IReadOnlyDictionary<string, string> InviteHeaders { get; init; } = NoInviteHeaders;

    /// <summary>
    /// The request URI user of the call's <em>initial</em> INVITE, captured once
    /// at first admission. <c>null</c> when the call has no parseable INVITE.
    /// </summary>
    internal string? OriginalCalledNumber { get; init; }

    /// <summary>
    /// SIP headers of the call's <em>initial</em> INVITE.
    /// </summary>
    internal IReadOnlyDictionary<string, string>? OriginalInviteHeaders { get; init; }

    /// <summary>
    /// <c>SIPDialog.EarlyKey.ToString()</c> of the dialog that carried the
    /// call's <em>initial</em> INVITE. Null when unknown.
    /// </summary>
    internal string? InitialDialogCallId { get; init; }

    /// <summary>
    /// Keeps the INVITE headers of the previous context across a re-INVITE,
    /// letting the previous values win on conflicting keys.
    /// </summary>
    public SipyCallContext RetainInviteHeaders(SipyCallContext? previous)
    {
        IReadOnlyDictionary<string, string>? prior = previous?.InviteHeaders;

        // Returns the instance unchanged when there is nothing to carry over, or when this context
        // already holds the same dictionary instance, so no copy is made.
        if (prior is null || prior.Count == 0 || ReferenceEquals(prior, InviteHeaders))
        {
            return this;
        }

        // With no headers of its own, this context reuses the prior dictionary instance as is
        // instead of copying it.
        if (InviteHeaders.Count == 0)
        {
            return this with { InviteHeaders = prior };
        }

        // Seeding with the prior headers and then using TryAdd lets prior values win. For example,
        // prior {"Via":"a"} and current {"via":"b","To":"c"} give {"Via":"a","To":"c"}, because
        // the comparer ignores case.
        var merged = new Dictionary<string, string>(prior, StringComparer.OrdinalIgnoreCase);

        foreach ((string key, string value) in InviteHeaders)
        {
            merged.TryAdd(key, value);
        }

        return this with { InviteHeaders = merged };
    }

    /// <summary>
    /// Picks the first participant with the Caller role, else the first in the list, else null. A
    /// lone participant whose role is CallTaker is therefore returned here as well.
    /// </summary>
    public SipyCallParticipantContext? Caller => this.Participants.FirstOrDefault(participant => participant.Role == SipyCallParticipantRole.Caller)
        ?? this.Participants.FirstOrDefault();

    /// <summary>
    /// Picks the first CallTaker-role participant, else the second in the list. For [Unknown A,
    /// Unknown B], Caller is A and CallTaker is B; with a single roleless participant, this is
    /// null.
    /// </summary>
    public SipyCallParticipantContext? CallTaker => this.Participants.FirstOrDefault(participant => participant.Role == SipyCallParticipantRole.CallTaker)
        ?? this.Participants.Skip(1).FirstOrDefault();

    public static SipyCallContext FromSip(string captureId, SIPCall sipCall, string callId, SIPDialog dialog, DateTimeOffset startedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(captureId);
        ArgumentNullException.ThrowIfNull(sipCall);
        ArgumentException.ThrowIfNullOrWhiteSpace(callId);
        ArgumentNullException.ThrowIfNull(dialog);

        // From is added before To, so the list order matches the position fallbacks in Caller and
        // CallTaker.
        var participants = new List<SipyCallParticipantContext>(2);

        if (dialog.From is not null)
        {
            participants.Add(SipyCallParticipantContext.FromSip(dialog.From, SipyCallParticipantRole.Caller));
        }

        if (dialog.To is not null)
        {
            participants.Add(SipyCallParticipantContext.FromSip(dialog.To, SipyCallParticipantRole.CallTaker));
        }

        string? nenaCallId = null;
        string? nenaIncidentId = null;
        string? recordedMediaId = null;

        // When SessionMetadata is null the lookups are skipped and the three identifiers stay
        // null.
        dialog.SessionMetadata?.TryGetValue("nena-CallId", out nenaCallId);
        dialog.SessionMetadata?.TryGetValue("nena-IncidentId", out nenaIncidentId);
        dialog.SessionMetadata?.TryGetValue("recorded-media", out recordedMediaId);

        // No media streams are known at this point. BusinessMetadata is a full ordinal copy of the
        // session metadata, so it also holds the NENA keys that were read above.
        var context = new SipyCallContext(
            CallId: callId,
            CaptureId: captureId,
            StartedAt: startedAt,
            Participants: participants,
            MediaStreams: Array.Empty<SipyCallMediaStreamContext>(),
            NenaCallId: nenaCallId,
            NenaIncidentId: nenaIncidentId,
            RecordedMediaId: recordedMediaId,
            BusinessMetadata: dialog.SessionMetadata == null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(dialog.SessionMetadata, StringComparer.Ordinal),
            XCallId: null,
            ActiveAudioStreamCount: dialog.SipRecActiveAudioStreamCount,
            Direction: SipRecCallDirection.Unknown)
        {
            InviteHeaders = dialog.InviteHeaders,
            OriginalCalledNumber = dialog.SipRecActiveAudioStreamCount != null
                ? null
                : SipyCallContext.OriginalRequestUser(dialog.InitialInviteRawMessage),
            OriginalInviteHeaders = dialog.SipRecActiveAudioStreamCount != null
                ? SipyCallContext.NoInviteHeaders
                : dialog.InviteHeaders,
            InitialDialogCallId = dialog.EarlyKey.ToString()
        };

        return context;
    }

    /// <summary>
    /// Request URI user of a raw INVITE request, unescaped.
    /// </summary>
    internal static string? OriginalRequestUser(string? invite)
    {
        // Expects a raw request line of the form "INVITE <uri> ..."; anything else yields null.
        if (invite is null
            || !invite.StartsWith("INVITE ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The search starts just after the seven-character "INVITE " prefix. A result below 8
        // means no space was found or the URI is empty, and results above 4096 are rejected. For
        // "INVITE sip:1001@host SIP/2.0" the space is at 20, so the slice is "sip:1001@host" and
        // the user is "1001".
        int separator = invite.IndexOf(' ', 7);

        if (separator < 8 || separator > 4096)
        {
            return null;
        }

        try
        {
            string user = SIPSorcery.SIP.SIPURI.ParseSIPURI(invite[7..separator]).User;
            // A blank user gives null. Percent escapes are decoded, so "%2B1001" becomes "+1001".
            return string.IsNullOrWhiteSpace(user) ? null : Uri.UnescapeDataString(user);
        }
        catch (Exception)
        {
            // Any parse failure becomes null rather than an exception, so a malformed INVITE only
            // leaves OriginalCalledNumber unset.
            return null;
        }
    }

    public static SipyCallContext FromSipRec(SipRecCallSnapshot snapshot, string participantDomain, bool includeBusinessMetadata = true)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(participantDomain);

        // Each snapshot stream becomes a stream context, with its SIPREC role translated by
        // MapRole.
        var mediaStreams = snapshot.MediaStreams
            .Select(stream => new SipyCallMediaStreamContext(
                StreamId: stream.StreamId,
                SessionId: stream.SessionId,
                Label: stream.Label,
                ParticipantId: stream.ParticipantId,
                ParticipantRole: MapRole(stream.ParticipantRole),
                AdvertisedEndpoints: stream.AdvertisedEndpoints,
                Codecs: stream.Codecs,
                MediaType: stream.MediaType,
                IsActive: stream.IsActive))
            .ToArray();

        // The capture id is derived from the call id with the "siprec:" prefix. When
        // includeBusinessMetadata is false, the call gets empty business metadata and the flag is
        // also passed to each participant. ActiveAudioStreamCount counts only streams that are
        // both active and audio; three streams with two active audio ones give 2.
        return new SipyCallContext(
            CallId: snapshot.CallId,
            CaptureId: SipyCallContext.BuildDirectCaptureId(snapshot.CallId),
            StartedAt: snapshot.StartedAt,
            Participants: snapshot.Participants
                .Select(participant => SipyCallParticipantContext.FromSipRec(participant, participantDomain, includeBusinessMetadata))
                .ToArray(),
            MediaStreams: mediaStreams,
            NenaCallId: snapshot.NenaIdentifiers?.CallId,
            NenaIncidentId: snapshot.NenaIdentifiers?.IncidentId,
            RecordedMediaId: snapshot.RecordedMediaId,
            BusinessMetadata: includeBusinessMetadata
                ? new Dictionary<string, string>(snapshot.BusinessMetadata, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal),
            XCallId: snapshot.XCallId,
            ActiveAudioStreamCount: mediaStreams.Count(stream => stream.IsActive && stream.IsAudio),
            Direction: snapshot.Direction);
    }

    internal SipyCallContext ApplyMetadata(CallMetadataPatch patch, SipyCallContext? previousContext = null)
    {
        ArgumentNullException.ThrowIfNull(patch);

        // A complete patch discards earlier values, while a partial patch layers onto the previous
        // context's business metadata. This instance's own BusinessMetadata is not part of the
        // merge, so with no previous context only the patch keys remain.
        var businessMetadata = MergeMetadata(
            patch.IsComplete ? null : previousContext?.BusinessMetadata,
            patch.BusinessMetadata);

        // Previous participants are indexed by SourceParticipantId with ordinal matching.
        // Duplicate ids in the previous context make ToDictionary throw.
        var previousParticipants = previousContext?.Participants.ToDictionary(
            participant => participant.SourceParticipantId,
            StringComparer.Ordinal);

        // Only participants of this context are kept; previous participants without a match here
        // are dropped.
        var participants = Participants
            .Select(participant => ApplyParticipantMetadata(participant, patch, previousParticipants))
            .ToArray();

        return this with
        {
            Participants = participants,
            BusinessMetadata = businessMetadata
        };
    }

    private static SipyCallParticipantContext ApplyParticipantMetadata(
        SipyCallParticipantContext participant,
        CallMetadataPatch patch,
        IReadOnlyDictionary<string, SipyCallParticipantContext>? previousParticipants)
    {
        SipyCallParticipantContext? previousParticipant = null;
        previousParticipants?.TryGetValue(participant.SourceParticipantId, out previousParticipant);

        patch.Participants.TryGetValue(
            participant.SourceParticipantId,
            out CallMetadataParticipantPatch? participantPatch);

        // Earlier participant metadata is only kept for a partial patch that has a matching
        // previous participant.
        IReadOnlyDictionary<string, string>? existingMetadata = patch.IsComplete
            ? null
            : previousParticipant?.Metadata;

        IReadOnlyDictionary<string, string> metadata = MergeMetadata(
            existingMetadata,
            participantPatch?.Metadata);

        // Each field takes the patch value first. If the patch is complete, it then falls back to
        // this participant's own value. If the patch is partial, it falls back to the previous
        // participant's value and then to this participant's own. For a partial patch with no
        // User, previous User "1001" wins over a current "1002".
        return participant with
        {
            User = participantPatch?.User ?? (patch.IsComplete ? participant.User : previousParticipant?.User ?? participant.User),
            DisplayName = participantPatch?.DisplayName ?? (patch.IsComplete ? participant.DisplayName : previousParticipant?.DisplayName ?? participant.DisplayName),
            CanonicalAddress = participantPatch?.CanonicalAddress ?? (patch.IsComplete ? participant.CanonicalAddress : previousParticipant?.CanonicalAddress ?? participant.CanonicalAddress),
            PAssertedIdentityUser = participantPatch?.PAssertedIdentityUser ?? (patch.IsComplete ? participant.PAssertedIdentityUser : previousParticipant?.PAssertedIdentityUser ?? participant.PAssertedIdentityUser),
            Metadata = metadata
        };
    }

    /// <summary>
    /// Always returns a new case-insensitive dictionary in which patch entries overwrite existing
    /// ones. With existing {"Unit":"A"} and patch {"unit":"B"}, the result holds one entry, with
    /// key "Unit" and value "B".
    /// </summary>
    private static IReadOnlyDictionary<string, string> MergeMetadata(
        IReadOnlyDictionary<string, string>? existing,
        IReadOnlyDictionary<string, string>? patch)
    {
        var merged = existing is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(existing, StringComparer.OrdinalIgnoreCase);

        if (patch is not null)
        {
            foreach ((string key, string value) in patch)
            {
                merged[key] = value;
            }
        }

        return merged;
    }

    private const string DirectCaptureIdPrefix = "siprec:";

    /// <summary>
    /// Used by FromSipRec to build the capture id.
    /// </summary>
    internal static string BuildDirectCaptureId(string callId) => DirectCaptureIdPrefix + callId;

    /// <summary>
    /// Any SIPREC role without a direct counterpart maps to Unknown.
    /// </summary>
    private static SipyCallParticipantRole MapRole(SipRecParticipantRole role) => role switch
    {
        SipRecParticipantRole.Caller => SipyCallParticipantRole.Caller,
        SipRecParticipantRole.CallTaker => SipyCallParticipantRole.CallTaker,
        SipRecParticipantRole.Supervisor => SipyCallParticipantRole.Supervisor,
        SipRecParticipantRole.ConferencedParty => SipyCallParticipantRole.ConferencedParty,
        _ => SipyCallParticipantRole.Unknown
    };
}
