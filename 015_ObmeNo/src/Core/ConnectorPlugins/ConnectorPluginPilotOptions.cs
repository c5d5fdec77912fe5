namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// What the SIPY plugin pilot loads: the package folder, the instance it serves and the captured
/// instance configuration with its revision.
/// </summary>
internal sealed record ConnectorPluginPilotOptions(
    string InstanceId,
    string PackageDirectory,
    IReadOnlyDictionary<string, string> Configuration,
    string ConfigurationRevision);
