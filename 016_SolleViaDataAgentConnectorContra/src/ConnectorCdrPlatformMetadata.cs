using System;
using System.Collections.Generic;

namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// Optional, connector-specific facts that are not part of the common call identity or
/// CDR schema. This deliberately carries no PBX vendor event names such as Avaya TEvents.
/// </summary>
public sealed record ConnectorCdrPlatformMetadata(
    IReadOnlyList<ConnectorCdrParticipant>? Participants = null,
    bool? Success = null,
    string? FailureReason = null,
    string? TransferredToCallId = null,
    string? TransferredFromCallId = null,
    string? ConnectorName = null)
{
    /// <summary>
    /// Null means the location-blocked state is not known, distinct from false.
    /// </summary>
    public bool? LocationBlocked { get; init; }

    /// <summary>
    /// Left unset, this takes the enum's default value rather than null.
    /// </summary>
    public ConnectorCallLineType LineType { get; init; }
}

/// <summary>
/// JoinedAt and LeftAt are null when the connector cannot report them.
/// </summary>
public sealed record ConnectorCdrParticipant(
    string PhoneNumber,
    string Role,
    string? DisplayName,
    string? PositionId,
    string? PositionName,
    DateTime? JoinedAt,
    DateTime? LeftAt);
