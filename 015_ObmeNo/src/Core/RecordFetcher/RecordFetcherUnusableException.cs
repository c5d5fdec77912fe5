namespace ObmeNo.Core.RecordFetcher;

/// <summary>
/// The record fetcher cannot be used for this request (its settings or the clicker's answer rule
/// it out), as opposed to a transport failure reaching it.
/// </summary>
public class RecordFetcherUnusableException : Exception
{
    public RecordFetcherUnusableException(string message)
        : base(message) { }
}
