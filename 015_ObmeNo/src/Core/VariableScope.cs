namespace ObmeNo.Core;

/// <summary>
/// Identifies where a local connector variable can be provided during processing.
/// </summary>
public enum VariableScope
{
    /// <summary>
    /// The variable is visible only to client agents.
    /// </summary>
    ClientOnly,
    /// <summary>
    /// The variable is visible only to the server.
    /// </summary>
    ServerOnly,
    /// <summary>
    /// The variable is visible to both client agents and the server.
    /// </summary>
    Both,
    /// <summary>
    /// The variable holds a credential; its value is never logged.
    /// </summary>
    Credential,
}
