/*
 * Builds one participant context shape from either a SIP participant or a SIPREC metadata
 * participant. The SIP path keeps the participant's own id and user and takes an AOR from
 * metadata. The SIPREC path derives a user, builds a sip URI from the given domain and uses that
 * URI as the participant id, and it can leave out business metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SipRec;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Connectors.SIPY.Services;

public sealed record SipyCallParticipantContext(
    string SourceParticipantId,
    string ParticipantId,
    SipyCallParticipantRole Role,
    string? User,
    string? DisplayName,
    string CanonicalAddress,
    string? ContactHost,
    string? PAssertedIdentityUser,
    IReadOnlyDictionary<string, string> Metadata,
    string? Aor = null)
{
    /// <summary>
    /// Metadata key whose non-blank value, trimmed, becomes Aor on the SIP path.
    /// </summary>
    private const string SipRecAorMetadataKey = "siprec_aor";

    public static SipyCallParticipantContext FromSip(SIPParticipant participant, SipyCallParticipantRole role)
    {
        ArgumentNullException.ThrowIfNull(participant);

        // A null metadata source yields an empty dictionary, and the OrdinalIgnoreCase copy lets
        // the AOR key match in any letter case.
        var metadata = participant.Metadata is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(participant.Metadata, StringComparer.OrdinalIgnoreCase);
        var aor = metadata.TryGetValue(SipRecAorMetadataKey, out var metadataAor) &&
                  !string.IsNullOrWhiteSpace(metadataAor)
                ? metadataAor.Trim()
                : null;

        // The SIP participant id fills both the source and the target id, and the user also serves
        // as display name.
        return new SipyCallParticipantContext(
            participant.ParticipantId.ToString(),
            participant.ParticipantId.ToString(),
            role,
            participant.User,
            participant.User,
            participant.CanonicalAddress,
            participant.ContactHost,
            participant.PAssertedIdentityUser,
            metadata,
            Aor: aor);
    }

    public static SipyCallParticipantContext FromSipRec(
        SipRecCallParticipant participant,
        string participantDomain,
        bool includeBusinessMetadata = true)
    {
        ArgumentNullException.ThrowIfNull(participant);
        ArgumentException.ThrowIfNullOrWhiteSpace(participantDomain);

        // Prefers a normalized ParticipantId, then NameId, and falls back to the literal user, so
        // two such participants in one domain share sip:user@domain.
        var user = SipRecParticipantMapper.NormalizeUser(participant.ParticipantId) ??
                   SipRecParticipantMapper.NormalizeUser(participant.NameId) ??
                   "user";
        var address = $"sip:{user}@{participantDomain}";
        var metadata = includeBusinessMetadata
            ? new Dictionary<string, string>(participant.ExtensionMetadata, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Takes the first extension entry whose key ends in #pai, and with no match the default
        // pair's Value is null.
        var pAssertedIdentityUser = includeBusinessMetadata
            ? participant.ExtensionMetadata
                .FirstOrDefault(item => item.Key.EndsWith("#pai", StringComparison.OrdinalIgnoreCase))
                .Value
            : null;
        // The built address serves as both ParticipantId and CanonicalAddress, ContactHost is
        // null, and NameId becomes Aor.
        return new SipyCallParticipantContext(
            participant.ParticipantId,
            address,
            MapRole(participant.Role),
            user,
            participant.DisplayName ?? participant.NameId ?? participant.ParticipantId,
            address,
            null,
            SipRecParticipantMapper.NormalizeUser(pAssertedIdentityUser),
            metadata,
            participant.NameId);
    }

    private static SipyCallParticipantRole MapRole(SipRecParticipantRole role) => role switch
    {
        SipRecParticipantRole.Caller => SipyCallParticipantRole.Caller,
        SipRecParticipantRole.CallTaker => SipyCallParticipantRole.CallTaker,
        SipRecParticipantRole.Supervisor => SipyCallParticipantRole.Supervisor,
        SipRecParticipantRole.ConferencedParty => SipyCallParticipantRole.ConferencedParty,
        _ => SipyCallParticipantRole.Unknown
    };
}
