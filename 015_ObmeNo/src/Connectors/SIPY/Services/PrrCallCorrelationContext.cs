using SolleVia.Location.Runtime;
using SolleVia.Sipy.Core.SipRec.Contracts;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Represents the provider-correlated operational context for one SIPY PRR dispatch request.
/// </summary>
/// <param name="XCallId"><c>X-Call-ID</c> correlated to the PRR and SIPY session.</param>
/// <param name="CallId">Service-local call identifier.</param>
/// <param name="CaptureId">Service-local capture identifier.</param>
/// <param name="SolleViaCallId">SolleVia call identifier provided by SIPY-DA.</param>
/// <param name="Ani">Axon or SIPY ANI value.</param>
/// <param name="PositionIdentifier">Authoritative position name, station name, station abbreviation, or transport channel ID.</param>
/// <param name="PositionId">Authoritative position primary key, when available.</param>
/// <param name="CompletedAtUtc">Successful completion time supplied by the PRR provider, when available.</param>
public sealed record PrrCallCorrelationContext(
    string XCallId,
    string CallId,
    string CaptureId,
    string SolleViaCallId,
    string? Ani,
    string PositionIdentifier,
    long? PositionId,
    DateTimeOffset? CompletedAtUtc)
{
    /// <summary>
    /// Gets a value indicating whether the position was read from the connector's authoritative
    /// active-session snapshot rather than guessed from the SIPY session's direction.
    /// </summary>
    public bool HasAuthoritativePosition { get; init; }

    /// <summary>Creates a call-correlation context from a started or in-progress SIPY session.</summary>
    /// <param name="session">SIPY session supplied by <see cref="PrrDispatchAdapter" />.</param>
    /// <param name="completedAtUtc">Successful completion time supplied by the PRR provider.</param>
    /// <returns>Correlation data used to produce a PRR post-resource request.</returns>
    public static PrrCallCorrelationContext FromSession(SipyCallSession session, DateTimeOffset? completedAtUtc = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        // An X-Call-ID is required because it is the correlation key for the PRR record and the
        // SIPY session.
        if (string.IsNullOrWhiteSpace(session.XCallId))
        {
            throw new ArgumentException("The SIPY session must have an X-Call-ID.", nameof(session));
        }

        // Incoming SIPY sessions expect the position to be the call-taker side; this flag is
        // compared against the snapshot's side (not IsCaller) below.
        var expectedPositionFlow = session.SipRecDirection == SipRecCallDirection.Inbound;
        var authoritativePosition = session.GetPreferredAgentPositionSnapshot();
        // Null when no snapshot exists, and false when the snapshot's call-taker flag disagrees
        // with the session direction, so HasAuthoritativePosition is set only when both agree.
        var isAuthoritativePositionFlow = !authoritativePosition?.IsCaller == expectedPositionFlow;
        // The position falls back in order: the snapshot's identifier, then the caller or
        // call-taker identifier chosen by the snapshot's side (not IsCaller) or, without a snapshot, by
        // the session direction. OriginalAni takes precedence over AxonAni.
        return new PrrCallCorrelationContext(
            session.XCallId,
            session.CallId,
            session.CaptureId,
            session.SolleViaCallId,
            session.OriginalAni ?? session.AxonAni,
            authoritativePosition?.MatchedIdentifier ?? ((!authoritativePosition?.IsCaller ?? expectedPositionFlow)
                ? session.CallTakerIdentifier
                : session.CallerIdentifier),
            authoritativePosition?.Position.Id,
            completedAtUtc)
        {
            // A snapshot that disagrees with the session direction still supplies
            // PositionIdentifier and PositionId, but is marked non-authoritative.
            HasAuthoritativePosition = isAuthoritativePositionFlow
        };
    }
}
