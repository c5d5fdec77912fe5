using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Coordinates exact connector package changes across a complete plugin DAG.
/// </summary>
internal interface IConnectorReleaseSetUpgradeCoordinator
{
    /// <summary>
    /// Runs or resumes one release-set transaction. Each registered connector package is
    /// executed at most once by this instance.
    /// </summary>
    Task<ConnectorReleaseSetUpgradeResult> ExecuteAsync(
        ConnectorReleaseSetUpgradeRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the current immutable diagnostic coordinator snapshot.
    /// </summary>
    ConnectorUpgradeCoordinatorSnapshot GetSnapshot();
}
