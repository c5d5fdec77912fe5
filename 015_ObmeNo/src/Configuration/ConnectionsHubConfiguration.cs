namespace ObmeNo.Configuration;

/// <summary>
/// The platform ConnectionsHub, bound from the "ConnectionsHub" section.
/// </summary>
public class ConnectionsHubConfiguration
{
    public const string SectionName = "ConnectionsHub";

    public string Url { get; set; } = "http://127.0.0.1:5081/hubs/connections";

    public int HeartbeatIntervalSeconds { get; set; } = 30;

    public int LocalApiTimeoutSeconds { get; set; } = 30;
}
