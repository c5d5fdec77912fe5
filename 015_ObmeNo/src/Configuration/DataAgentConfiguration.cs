namespace ObmeNo.Configuration;

/// <summary>
/// The agent's own settings, bound from the "DataAgent" section of appsettings.json.
/// </summary>
public class DataAgentConfiguration
{
    public const string SectionName = "DataAgent";

    /// <summary>
    /// Folder for logs, audio and other files the agent writes. A relative path is taken from the
    /// executable's folder.
    /// </summary>
    public string DataPath { get; set; } = "data";

    public bool VerboseStartup { get; set; }
}
