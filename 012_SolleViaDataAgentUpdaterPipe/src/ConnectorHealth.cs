using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>Per-connector health row of the agent health snapshot.</summary>
public sealed record ConnectorHealth(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("failureType")] string? FailureType = null,
    [property: JsonPropertyName("stateChangedAt")] DateTimeOffset? StateChangedAt = null);
