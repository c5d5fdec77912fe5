/*
 * Runs the guarded first step of lab selection. It requires the packaged owner and takes its
 * configuration-application handle. It then checks that the running configuration's fingerprint
 * matches the captured agent, that no SIPY or Location connector is active in the capture, and
 * that the stored selection revision is unchanged. Only then does it call
 * InitializeLabSelectionAsync, and any failed check throws InvalidOperationException.
 */
using ObmeNo.Models.AppConnect;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed class ConnectorLabBootstrapper : IConnectorLabBootstrapper
{
    private readonly IPackagedSipyAgentOwner owner;
    private readonly ConnectorManager manager;
    private readonly ConnectorPackageSelectionStore selections;

    public ConnectorLabBootstrapper(IPackagedSipyAgentOwner owner, ConnectorManager manager, ConnectorPackageSelectionStore selections)
    {
        this.owner = owner;
        this.manager = manager;
        this.selections = selections;
    }

    public async Task InitializeAsync(ConnectorLabCapture captured, ConnectorSelectedPackage selection, CancellationToken token)
    {
        if (owner is not SipyPackagedAgentOwner packaged) throw new InvalidOperationException("Packaged runtime opt-in is required.");
        // Disposed when the method returns, so the handle stays held across every check and the
        // final initialization call.
        using var application = await owner.AcquireConfigurationApplicationAsync(token).ConfigureAwait(false);
        // When the manager cannot initialize lab SIPY, current stays null, compatible becomes
        // false and the method throws.
        var current = manager.CanInitializeLabSipy ? manager.GetCurrentConfiguration() : null;
        var compatible = current is not null && ConnectorLabInventory.Fingerprint(current) == ConnectorLabInventory.Fingerprint(captured.Agent);
        if (!compatible || captured.Agent.Connectors.Any(item => (SipyPackagedAgentOwner.IsSipy(item) || BuiltInLocationSipyRebind.IsLocation(item)) && item.IsActive))
            throw new InvalidOperationException("Initial selection requires a fresh process with SIPY and Location disabled.");
        var state = await selections.LoadAsync(token).ConfigureAwait(false);
        // A revision mismatch means the selection store changed after the capture was taken.
        if (state.Revision != captured.SelectionRevision) throw new InvalidOperationException("Initial selection inventory is stale.");
        await packaged.InitializeLabSelectionAsync(selection, token).ConfigureAwait(false);
    }
}
