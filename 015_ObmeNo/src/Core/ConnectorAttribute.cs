namespace ObmeNo.Core;

/// <summary>
/// Marks a class as a connector: its version and the type name the cloud's connector
/// definitions carry in <c>Type</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class ConnectorAttribute : Attribute
{
    public ConnectorAttribute(string version, string type)
    {
        Version = version;
        Type = type;
    }

    public string Version { get; }

    public string Type { get; }
}
