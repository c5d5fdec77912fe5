using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Owns one upgrade from pre-download through preserved failed-candidate
/// evidence and release-set-scoped connector rollback admission.
/// </summary>
internal interface IConnectorUpgradePackagePreparer
{
    /// <summary>
    /// Runs download, candidate verification, release-set
    /// identity/lifecycle admission, generation loading, preserved evidence,
    /// and pinned cold-boot handoff.
    /// </summary>
    Task<ConnectorUpgradePackagePreparationResult> PrepareAsync(
        ConnectorUpgradePackagePreparationRequest request,
        CancellationToken cancellationToken);
}
