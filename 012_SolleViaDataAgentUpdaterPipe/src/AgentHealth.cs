using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>The slice of agent health the supervisor acts on.</summary>
public sealed record AgentHealth(
    [property: JsonPropertyName("healthy")] bool Healthy,
    [property: JsonPropertyName("firstCloudPollAt")] DateTimeOffset? FirstCloudPollAt,
    [property: JsonPropertyName("lastCloudPollAt")] DateTimeOffset? LastCloudPollAt,
    [property: JsonPropertyName("configurationAppliedAt")] DateTimeOffset? ConfigurationAppliedAt,
    [property: JsonPropertyName("connectors")] IReadOnlyList<ConnectorHealth> Connectors,
    [property: JsonPropertyName("connectorsOmitted")] int ConnectorsOmitted = 0);
