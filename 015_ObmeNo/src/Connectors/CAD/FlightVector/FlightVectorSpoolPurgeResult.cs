namespace ObmeNo.Connectors.CAD.FlightVector;

/// <summary>Counts from spool retention on the "uploaded" subtree only. Pending, failed and rejected work is never retention-deleted.</summary>
public sealed record FlightVectorSpoolPurgeResult(int UploadedDeleted, int UploadedDeleteFailures)
{
    /// <summary>
    /// Only the uploaded subtree is purged, so the totals equal the uploaded counts.
    /// </summary>
    public int Total => UploadedDeleted;

    public int TotalDeleteFailures => UploadedDeleteFailures;
}
