/*
 * Exception for a candidate plugin that failed package conformance, with each error shown in the
 * message as Code@Path.
 */
namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed class ConnectorPluginCandidateIntegrityException(
    string instanceId,
    IReadOnlyList<ConnectorArtifactStageError> errors)
    : InvalidOperationException(
        $"Candidate plugin '{instanceId}' failed package conformance ({string.Join(
            ", ",
            errors.Select(error => $"{error.Code}@{error.Path}"))})")
{
    public string InstanceId { get; } = instanceId;

    /// <summary>
    /// Copied, so later changes to the caller's list do not reach this exception.
    /// </summary>
    public IReadOnlyList<ConnectorArtifactStageError> Errors { get; } =
        Array.AsReadOnly(errors.ToArray());
}
