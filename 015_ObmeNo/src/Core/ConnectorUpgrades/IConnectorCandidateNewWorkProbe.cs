using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Validates one candidate under the exact new-input guard held by its
/// release-set transaction. A returned task must not linger after cancellation.
/// </summary>
internal interface IConnectorCandidateNewWorkProbe
{
    /// <summary>
    /// Runs while the release-set transaction holds its new-input guard; a failure rejects the
    /// candidate.
    /// </summary>
    ValueTask ValidateAsync(
        ConnectorFamilyCutoverContext context,
        CancellationToken cancellationToken);
}
