using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>Initializes one captured Lab shadow through the production plugin path.</summary>
internal interface IConnectorLabBootstrapper
{
    /// <summary>
    /// Uses the production plugin path so the Lab shadow starts the same way as a live connector.
    /// </summary>
    Task InitializeAsync(
        ConnectorLabCapture captured,
        ConnectorSelectedPackage selection,
        CancellationToken token);
}
