using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.IncidentFetch;

/// <summary>
/// The one registry surface CAD fetch admission consults to prove that a
/// connector is active and can still supply its fetch capability.
/// </summary>
public interface IFetchConnectorDirectory
{
    /// <summary>
    /// Returns null when the connector is not active or cannot provide fetch.
    /// </summary>
    Task<FetchConnector?> FindAsync(int connectorId, CancellationToken cancellationToken);
}
