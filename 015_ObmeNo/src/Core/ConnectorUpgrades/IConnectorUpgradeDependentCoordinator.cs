using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Persists and publishes one dependent coordinator's per-instance
/// multi-provider cutover as a single unit.
/// </summary>
internal interface IConnectorUpgradeDependentCoordinator
{
    /// <summary>
    /// Must observe the context's rollback quiescence budget while acquiring
    /// every instance's cross-provider coordination before admitting rollback.
    /// On a lost guard race, it must roll back the affected instance's
    /// provider cutovers and return without changing that instance's durable
    /// state, and must leave every other instance's already-committed durable
    /// state visible.
    /// </summary>
    ValueTask ApplyAsync(
        ConnectorFamilyCutoverContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// Undoes a cutover made by ApplyAsync, under the same context.
    /// </summary>
    ValueTask RollbackAsync(
        ConnectorFamilyCutoverContext context,
        CancellationToken cancellationToken);
}
