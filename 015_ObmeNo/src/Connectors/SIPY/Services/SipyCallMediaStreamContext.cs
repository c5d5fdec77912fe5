/*
 * Holds one call media stream's identity, participant and role, advertised endpoints, codecs,
 * optional media type and active flag, which defaults to true.
 */
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Connectors.SIPY.Services;

public sealed record SipyCallMediaStreamContext(
    string StreamId,
    string SessionId,
    string Label,
    string ParticipantId,
    SipyCallParticipantRole ParticipantRole,
    IReadOnlyList<SipRecMediaEndpoint> AdvertisedEndpoints,
    IReadOnlyList<SipRecCodec> Codecs,
    string? MediaType = null,
    bool IsActive = true)
{
    /// <summary>
    /// False when MediaType is null; the match ignores case, so "Audio" also counts.
    /// </summary>
    public bool IsAudio => string.Equals(MediaType, "audio", StringComparison.OrdinalIgnoreCase);
}
