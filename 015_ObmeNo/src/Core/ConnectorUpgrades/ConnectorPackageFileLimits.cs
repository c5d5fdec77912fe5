namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Shares the production file-size boundaries between staging-source
/// preflight and streamed verification.
/// </summary>
internal static class ConnectorPackageFileLimits
{
    /// <summary>Largest deterministic dependency-manifest read.</summary>
    public const long MaximumDependencyManifestBytes = 16L * 1024 * 1024;
}
