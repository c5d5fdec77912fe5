namespace ObmeNo.Models.AppConnect;

/// <summary>
/// Request payload for requesting agent information from Cloud.
/// </summary>
public class InfoRequest
{
    /// <summary>
    /// If true, triggers a synchronous connector sync operation and waits for it to complete
    /// before returning the agent information. If false, returns current agent info immediately.
    /// </summary>
    public bool ForceSync { get; init; } = false;
}
