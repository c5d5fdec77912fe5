using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Revalidates an already-published connector package against its separately
/// allowlisted SQL asset manifest and the existing global signed-file rules.
/// </summary>
internal interface IConnectorStagedPackageVerifier
{
    /// <summary>
    /// Revalidates the exact published directory. A returned failure is
    /// authoritative recovery evidence that the recorded directory cannot
    /// anchor the requested exact version.
    /// </summary>
    Task<ConnectorArtifactStageResult> VerifyExistingPackageAsync(
        string packageId,
        string version,
        string sha256,
        string packageDirectory,
        CancellationToken cancellationToken = default);
}
