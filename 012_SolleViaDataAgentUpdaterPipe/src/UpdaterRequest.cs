using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>One request from the updater to the agent.</summary>
/// <param name="Operation"><c>state</c>, or <c>status</c> with a <paramref name="Report"/>.</param>
/// <param name="Ready">Whether the updater can take a command; null when it does not say.</param>
public sealed record UpdaterRequest(
    [property: JsonPropertyName("apiVersion")] int ApiVersion,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("report")] UpgradeStatusReport? Report,
    [property: JsonPropertyName("updaterVersion")] string? UpdaterVersion,
    [property: JsonPropertyName("ready")] bool? Ready);

/// <summary>The agent's answer to one <see cref="UpdaterRequest"/>.</summary>
/// <param name="State">The agent's state, for a <c>state</c> request.</param>
/// <param name="Command">The command waiting for the updater, if any.</param>
/// <param name="Acknowledgement">The report the cloud last acknowledged, if any.</param>
/// <param name="Outcome">How a <c>status</c> report was taken: <c>accepted</c>, <c>invalid</c> or <c>backlog_full</c>.</param>
/// <param name="Error">Why the request was refused, when it was.</param>
public sealed record UpdaterResponse(
    [property: JsonPropertyName("state")] AgentState? State = null,
    [property: JsonPropertyName("command")] UpgradeCommand? Command = null,
    [property: JsonPropertyName("acknowledgement")] UpgradeStatusAcknowledgement? Acknowledgement = null,
    [property: JsonPropertyName("outcome")] string? Outcome = null,
    [property: JsonPropertyName("error")] string? Error = null);
