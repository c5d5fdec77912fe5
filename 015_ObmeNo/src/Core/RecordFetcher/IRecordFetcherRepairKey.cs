namespace ObmeNo.Core.RecordFetcher;

/// <summary>The local component-restart capability kept apart from outage-ledger state.</summary>
public interface IRecordFetcherRepairKey
{
    /// <summary>
    /// Returns true only when the presented value matches this key.
    /// </summary>
    bool Matches(string presented);
}
