using ObmeNo.Models.Data;
using Newtonsoft.Json;

namespace ObmeNo.Models.AppConnect;

public class HeartbeatDto
{
    public string? AgentVersion { get; set; }
    /// <summary>
    /// False unless set, so a heartbeat reports a change only when one is flagged.
    /// </summary>
    public bool StateChanged { get; set; } = false;
    public long? ConfigVersion { get; set; }
    
    /// <summary>
    /// Tells Cloud the agent understands and applies Cloud Log Routing.
    /// Old agents do not send this field.
    /// </summary>
    [JsonProperty("supportsCloudLogRouting")]
    public bool SupportsCloudLogRouting { get; set; }
    /// <summary>
    /// Nullable; a heartbeat can be sent with no connector list.
    /// </summary>
    public List<ConnectorHeartbeat>? Connectors { get; set; }
}

public class ConnectorHeartbeat
{
    public int Id { get; set; }
    public bool Active { get; set; }
    public bool Running { get; set; }
    public string? Version { get; set; }
}
