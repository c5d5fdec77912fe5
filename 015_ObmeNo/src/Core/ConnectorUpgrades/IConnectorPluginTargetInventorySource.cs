namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Exposes shared connector-database inventory for one connector generation.
/// </summary>
internal interface IConnectorPluginTargetInventorySource
{
    /// <summary>
    /// Inventory keyed by release set and configuration revision, passed to candidate loading.
    /// </summary>
    ConnectorPluginTargetInventory GetTargetInventory(
        string releaseSetId,
        string configurationRevision);
}
