namespace ObmeNo.Core.RecordFetcher;

/// <summary>
/// The host-level record fetch key.
/// </summary>
public interface IRecordFetcherHostKey
{
    /// <summary>
    /// The key value held for the host.
    /// </summary>
    string Value { get; }
}
