/*
 * Holds a prepared target inventory of connector capabilities and packages for one release set and
 * configuration revision. A snapshot source serves it only to requests naming exactly that pair.
 */
namespace ObmeNo.Core.ConnectorUpgrades;

using SolleVia.DataAgent.ConnectorContracts.Manifest;

internal sealed class ConnectorPluginTargetInventory
{
    public ConnectorPluginTargetInventory(
        string releaseSetId,
        string configurationRevision,
        IReadOnlyList<AvailableConnectorCapability> capabilities,
        IReadOnlyList<AvailableConnectorPackage> packages)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseSetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationRevision);
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(packages);
        ReleaseSetId = releaseSetId;
        ConfigurationRevision = configurationRevision;
        // Both lists are copied into read-only arrays, so the caller cannot change them
        // afterwards.
        Capabilities = Array.AsReadOnly(capabilities.ToArray());
        Packages = Array.AsReadOnly(packages.ToArray());
    }

    public string ReleaseSetId { get; }

    public string ConfigurationRevision { get; }

    public IReadOnlyList<AvailableConnectorCapability> Capabilities { get; }

    public IReadOnlyList<AvailableConnectorPackage> Packages { get; }
}

internal sealed class ConnectorPluginTargetInventorySnapshotSource(
    ConnectorPluginTargetInventory inventory) : IConnectorPluginTargetInventorySource
{
    private readonly ConnectorPluginTargetInventory _inventory =
        inventory ?? throw new ArgumentNullException(nameof(inventory));

    public ConnectorPluginTargetInventory GetTargetInventory(
        string releaseSetId,
        string configurationRevision)
    {
        // Both ids must match ordinally, so casing counts: asking for "Rev1" when "rev1" was
        // prepared throws. The source holds one inventory and has nothing else to offer.
        if (!string.Equals(_inventory.ReleaseSetId, releaseSetId, StringComparison.Ordinal) ||
            !string.Equals(
                _inventory.ConfigurationRevision,
                configurationRevision,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "No prepared connector target inventory matches the requested release and configuration revision.");
        }

        return _inventory;
    }
}
