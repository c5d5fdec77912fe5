using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Under the connector-configuration lock, validates and pins generation identities
/// immediately before package preparation. The grant returns only after its boolean case
/// exactly matches the guard's durable enabled-state validation.
/// </summary>
internal interface IConnectorReleaseSetExecutionGuard
{
    /// <summary>
    /// Returns only after the guard's enabled-state check; the caller must dispose the lease.
    /// </summary>
    ValueTask<IConnectorReleaseSetExecutionLease> AcquireAsync(
        ConnectorReleaseSetUpgradeRequest request,
        CancellationToken cancellationToken);
}
