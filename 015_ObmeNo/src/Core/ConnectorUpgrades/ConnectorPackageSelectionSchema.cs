namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Carries compile-time schema constants needed at the host-assembly
/// dependency-resolution boundary.
/// </summary>
internal static class ConnectorPackageSelectionSchema
{
    /// <summary>
    /// Bumping this also changes SchemaUri, which ends with the version.
    /// </summary>
    public const string CurrentVersion = "1.2.0";
    /// <summary>
    /// Full schema identifier stamped into the selection state; it ends in CurrentVersion.
    /// </summary>
    public const string SchemaUri =
        "urn:sollevia:data-agent:connector-package-selection-state:" +
        CurrentVersion;
}
