/*
 * String result codes for a CAD incident fetch, kept as constants rather than an enum.
 */
namespace ObmeNo.Core.IncidentFetch;

public static class CadFetchResult
{
    public const string Completed = "completed";
    public const string NotFound = "not_found";
    public const string Failed = "failed";
    public const string ClickerUnavailable = "clicker_unavailable";
    /// <summary>
    /// A busy clicker has its own code, apart from an unavailable one.
    /// </summary>
    public const string ClickerBusy = "clicker_busy";
    public const string FetchFailed = "fetch_failed";
    public const string FetchUnverified = "fetch_unverified";
    public const string DeadlineExceeded = "deadline_exceeded";
    public const string UploadFailed = "upload_failed";
}
