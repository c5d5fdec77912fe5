/*
 * Holds a target inventory, its upgrade instances and an optional disposable lease, which defaults
 * to null.
 */
namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed record SipyConnectorFamilyBootstrap(
    ConnectorPluginTargetInventory Inventory,
    IReadOnlyList<ConnectorFamilyUpgradeInstance> Instances,
    IDisposable? ConfigurationLease = null);
