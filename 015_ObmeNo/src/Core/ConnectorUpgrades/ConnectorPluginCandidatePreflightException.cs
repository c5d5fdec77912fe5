/*
 * Exception for a candidate plugin that failed private execution preflight, carrying the instance
 * id and errors, each written into the message as Code@Path.
 */
namespace ObmeNo.Core.ConnectorUpgrades;

using ObmeNo.Core.ConnectorPlugins;

internal sealed class ConnectorPluginCandidatePreflightException(
    string instanceId,
    IReadOnlyList<ConnectorPluginPreflightError> errors)
    : InvalidOperationException(
        $"Candidate plugin '{instanceId}' failed private execution preflight ({string.Join(
            ", ",
            errors.Select(error => $"{error.Code}@{error.Path}"))})")
{
    public string InstanceId { get; } = instanceId;

    /// <summary>
    /// Copied, so later changes to the caller's list do not reach this exception.
    /// </summary>
    public IReadOnlyList<ConnectorPluginPreflightError> Errors { get; } =
        Array.AsReadOnly(errors.ToArray());
}
