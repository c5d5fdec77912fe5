/*
 * Result types for staging a connector artifact: the staged artifact and its package directory,
 * whether an existing one was reused, and any coded errors.
 */
using SolleVia.DataAgent.UpgradeGraph;
using System.Buffers;
using System.Text.Json;
namespace ObmeNo.Core.ConnectorUpgrades;
internal sealed record ConnectorArtifactStageError(string Code, string? Path, string Message);
internal sealed record ConnectorArtifactStageResult(
    ConnectorStagedArtifact? Artifact, string? PackageDirectory, bool Reused,
    IReadOnlyList<ConnectorArtifactStageError> Errors)
{
    public bool IsSuccess => Artifact is not null && PackageDirectory is not null && Errors.Count == 0;
}
