using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Loads the durable current-known-good connector package during startup.
/// </summary>
internal interface IConnectorDurablePackageBootstrapper
{
    /// <summary>
    /// Creates one runtime bundle for each connector declared by the durable
    /// lifecycle state. Configuration remains the existing deployment source.
    /// </summary>
    ValueTask LoadCurrentKnownGoodAsync(
        string packageId,
        ConnectorSelectedPackage selectedPackage,
        CancellationToken cancellationToken);
}
