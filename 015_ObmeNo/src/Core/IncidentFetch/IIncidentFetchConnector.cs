using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.IncidentFetch;

/// <summary>
/// Implemented by one live, already-authenticated connector instance.
/// </summary>
public interface IIncidentFetchConnector
{
    /// <summary>
    /// True when this instance handles the given connector type.
    /// </summary>
    bool Serves(string connectorType);

    /// <summary>
    /// Returns the frozen value for a settings or algorithm failure that
    /// prevents the exchange; otherwise null.
    /// </summary>
    string? Refuse(IncidentFetchSettings settings, bool uploadGranted);

    /// <summary>
    /// Runs only after Refuse has returned null for the request's settings.
    /// </summary>
    Task<IncidentFetchOutcome> FetchAsync(
        IncidentFetchRequest request,
        CancellationToken cancellationToken);
}
