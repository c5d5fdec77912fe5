namespace ObmeNo.Configuration;

/// <summary>
/// Log shipping switches, bound from the "Monitoring" section; agent variables change them at
/// runtime, so one instance is shared.
/// </summary>
public class MonitoringConfiguration
{
    public const string SectionName = "Monitoring";

    public bool DisableLogShipping { get; set; }

    public bool DisableLogUploads { get; set; }
}
