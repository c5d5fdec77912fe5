namespace ObmeNo.Core.AgentUpdater;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One poll round trip: the agent's version and upgrade statuses up, the platform's upgrade
/// command down. Serialized with <see cref="AgentPollWire.Json"/>.
/// </summary>
internal sealed record AgentPollRequest(
    string AgentVersion,
    AgentPollUpdater? Updater,
    IReadOnlyList<AgentPollStatus> UpgradeStatuses);

/// <summary>The agent's own updater state, sent inline with every poll.</summary>
internal sealed record AgentPollUpdater(
    string SeenAt,
    int? ProtocolVersion,
    string? Version,
    string? RollbackVersion = null);

/// <summary>One upgrade status entry reported by the agent.</summary>
internal sealed record AgentPollStatus(
    string CommandId,
    string Stage,
    string At,
    string Version,
    string? Reason,
    bool? Forced,
    IReadOnlyList<AgentPollLiveMedia>? LiveMedia);

/// <summary>
/// Live media activity for one family, reported inside an upgrade status entry.
/// </summary>
internal sealed record AgentPollLiveMedia(
    string Family,
    int ActiveConnectors,
    int? ActiveSessions,
    string LastMediaAt);

/// <summary>
/// All members are optional; an absent UpgradeCommand is a valid no-instruction poll.
/// </summary>
internal sealed record AgentPollResponse(
    AgentPollCommand? UpgradeCommand = null,
    IReadOnlyList<AgentPollAcknowledgement>? UpgradeAcknowledgements = null,
    int? NextPollSeconds = null);
