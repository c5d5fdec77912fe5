namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Exposes one existing exact-family runtime to the release-set coordinator.
/// </summary>
internal interface IConnectorReleaseSetFamilyRegistration
{
    /// <summary>
    /// Package identifier the release-set coordinator uses to route calls to this runtime.
    /// </summary>
    string PackageId { get; }

    /// <summary>
    /// Runtime that preserves the existing one-package operation and result semantics.
    /// </summary>
    IConnectorReleaseSetFamilyRuntime Runtime { get; }
}
