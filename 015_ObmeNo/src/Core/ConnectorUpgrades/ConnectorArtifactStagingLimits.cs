/*
 * Holds default size and count caps for staging connector artifacts, each overridable through
 * init: 1 GiB archive, 4 GiB expanded, 10,000 entries.
 */
namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed record ConnectorArtifactStagingLimits
{
    public long MaxArchiveBytes { get; init; } = 1024L * 1024L * 1024L;

    public long MaxExpandedBytes { get; init; } = 4L * 1024L * 1024L * 1024L;

    public int MaxEntryCount { get; init; } = 10000;

    public long MaxManifestBytes { get; init; } = 1024L * 1024L;

    /// <summary>
    /// The 16 MiB default is sixteen times the 1 MiB manifest cap.
    /// </summary>
    public long MaxDependencyManifestBytes { get; init; } = 16L * 1024L * 1024L;
}
