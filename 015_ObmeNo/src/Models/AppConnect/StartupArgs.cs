namespace ObmeNo.Models.AppConnect;

/// <summary>
/// Information needed to start AppConnect Agent
/// </summary>
/// <param name="name">Name of the AppConnect Agent</param>
/// <param name="token">Token to authenticate with the Cloud</param>
/// <param name="environment">Environment Name from webconfig we are in</param>
/// <param name="host">Webconfig host</param>
public class StartupArgs(
    string name,
    string token,
    string environment,
    string host,
    string realtimeHost)
{
    /// <summary>
    /// Each value is copied in from the constructor and can be overwritten afterwards.
    /// </summary>
    public string Name { get; set; } = name;
    public string Token { get; set; } = token;
    public string Environment { get; set; } = environment;
    public string Host { get; set; } = host;
    /// <summary>
    /// Nullable here even though the constructor takes a non-null string, so later code can clear
    /// it.
    /// </summary>
    public string? RealtimeHost { get; set; } = realtimeHost;
    public string? DataCenter { get; set; }
    /// <summary>
    /// Not set by the constructor; stays null unless a caller assigns it.
    /// </summary>
    public string? StateDirectory { get; set; }
    /// <summary>
    /// Additional startup properties
    /// </summary>
    public Dictionary<string, string> Properties { get; set; } = new();
}
