using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.Connections;

/// <summary>
/// A connection that can serve an on-demand record straight from the connector's own local storage, *without* reaching the data source.
/// </summary>
public interface IOnDemandRecordSource
{
    /// <summary>
    /// Whether this source can serve <paramref name="kind"/> locally.
    /// </summary>
    bool CanServe(string kind);

    /// <summary>
    /// Returns the record body for <paramref name="request"/> read from the connector's local store, or <see langword="null"/> if that store holds no
    /// entry for it.
    /// </summary>
    System.Threading.Tasks.Task<string?> ReadRecordAsync(LocalRecordRequest request, CancellationToken cancellationToken);
}
