/*
 * Describes an agent and the connectors it runs; each connector carries its token, cron schedule,
 * log level, variables and an optional pending command. Newtonsoft maps IsActive to the JSON key
 * "active", and the other properties keep the serializer's default naming.
 */
using ObmeNo.Core;
using ObmeNo.Models.Data;
using Newtonsoft.Json;

namespace ObmeNo.Models.AppConnect;

public class AgentDto
{
    public string Name { get; set; }
    public long Version { get; set; }
    public string ProductVersion { get; set; }
    public List<ConnectorDto> Connectors { get; set; } = [];
}

public class ConnectorDto
{
    public required int Id { get; set; }
    public required string Token { get; set; }
    public required string Name { get; set; }
    public long? TenantId { get; set; }
    public string? TenantName { get; set; }
    public required string LogLevel { get; set; }
    public required string Type { get; set; }
    public required string CronExpression { get; set; }
    /// <summary>
    /// Even with the empty-list initializer, required makes every object initializer assign
    /// Variables.
    /// </summary>
    public required List<ConnectorVariable> Variables { get; set; } = [];
    public string? Version { get; set; }
    [JsonProperty("active")]
    public bool IsActive { get; set; }
    public string? PendingCommand { get; set; }
}
