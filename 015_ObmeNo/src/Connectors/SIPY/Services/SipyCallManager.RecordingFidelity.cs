/*
 * Declares two immutable records used around recorded calls: one ties a call session to a
 * registered stream, participant and role, and the other snapshots twelve call attributes so a
 * later observation can be checked against them field by field.
 */
using SolleVia.Sipy.Core.SIP;
using System.Collections.Concurrent;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Connectors.SIPY.Services;

internal sealed record DirectSipRecRouteDescriptor(
    SipyCallSession Session,
    string RegisteredStreamId,
    string ParticipantId,
    ParticipantRole Role);

/// <summary>
/// As a record, two keys holding the same twelve values are equal and hash alike.
/// </summary>
internal sealed record CustodyObservationKey(
    long? PositionId,
    string? MatchedIdentifier,
    string? CallerIdentifier,
    string? CallTakerIdentifier,
    DateTime? AnsweredAt,
    string? Ani,
    string? Direction,
    string? TransferredFromCallId,
    string? TransferredToCallId,
    bool CallContextIdentity,
    SipRecCallDirection SipRecDirection,
    SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType LineType)
{
    /// <summary>
    /// Compares the stored values with separate arguments, so a caller can test a key without
    /// constructing another record.
    /// </summary>
    internal bool Matches(
        long? positionId,
        string? matchedIdentifier,
        string? callerIdentifier,
        string? callTakerIdentifier,
        DateTime? answeredAt,
        string? ani,
        string? direction,
        string? transferredFromCallId,
        string? transferredToCallId,
        bool callContextIdentity,
        SipRecCallDirection sipRecDirection,
        SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType lineType)
    {
        // A nullable field matches only when both sides are null or both hold equal values;
        // strings compare by ordinal content, and DateTime compares ticks only, ignoring Kind.
        return PositionId == positionId
            && MatchedIdentifier == matchedIdentifier
            && CallerIdentifier == callerIdentifier
            && CallTakerIdentifier == callTakerIdentifier
            && AnsweredAt == answeredAt
            && Ani == ani
            && Direction == direction
            && TransferredFromCallId == transferredFromCallId
            && TransferredToCallId == transferredToCallId
            && CallContextIdentity == callContextIdentity
            && SipRecDirection == sipRecDirection
            && LineType == lineType;
    }
}
