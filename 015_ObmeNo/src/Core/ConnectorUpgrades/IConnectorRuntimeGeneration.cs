using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// One exact instance-family runtime generation.
/// </summary>
internal interface IConnectorRuntimeGeneration
{
    /// <summary>
    /// Connector instance this generation serves.
    /// </summary>
    string InstanceId { get; }
    /// <summary>
    /// Identifies this generation; used as the key for admission and leases.
    /// </summary>
    string ProviderGenerationId { get; }

    /// <summary>
    /// Acquires every dependency and publishes every capability atomically.
    /// A failure must leave no waiter or publication for this generation.
    /// </summary>
    ValueTask StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Reports the generation's health snapshot.
    /// </summary>
    ValueTask<ConnectorHealthSnapshot> GetHealthAsync(
        CancellationToken cancellationToken);
}
