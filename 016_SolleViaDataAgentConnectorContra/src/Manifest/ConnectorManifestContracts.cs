using System.Text.Json;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

/// <summary>
/// Host API version shared by the activation system and connector packages.
/// Independent of the Data Agent application version and installer version.
/// </summary>
public static class ConnectorHostApi
{
    /// <summary>
    /// Because this is a const, referencing assemblies compile the value in and only pick up a
    /// change after they are rebuilt.
    /// </summary>
    public const string CurrentVersion = "2.0.0";
}

/// <summary>
/// Connector package dependency kind selecting resolution behavior: bundled
/// private assembly, host-shared contract, or first-party connector package.
/// </summary>
public enum ConnectorPackageDependencyKind
{
    Bundled,
    HostShared,
    ConnectorPackage,
    WorkerCapability
}

/// <summary>
/// Assembly scope declaration: Private assemblies live in the connector load
/// context; HostShared assemblies use the default AppDomain load context and
/// only contain stable versioned contracts/DTOs.
/// </summary>
public enum ConnectorAssemblyScope
{
    Private,
    HostShared
}

/// <summary>Comparison operator for config screen conditional control visibility.</summary>
public enum ConnectorConditionOperator
{
    Equals,
    NotEquals
}

/// <summary>Strategy used to upgrade a connector package version-to-version.</summary>
public enum ConnectorUpgradeStrategy
{
    StopThenStart,
    Drain,
    HotSwap,
    SideBySideDrain,
    PrepareTargetDrainOld,
    Cutover
}

/// <summary>
/// Connector configuration value type. Host services (for example SipRec
/// ingress) use Integer for their transport port settings — negative
/// operator inputs must surface within-range errors rather than
/// grammar-format errors.
/// </summary>
public enum ConnectorConfigurationValueType
{
    String,
    /// <summary>
    /// Port settings use this type, so negative input must still parse as an integer and then fail
    /// the range check.
    /// </summary>
    Integer,
    Number,
    Boolean,
    Json
}
