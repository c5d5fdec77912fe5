/*
 * Upload state of a recording; retention deletes only Uploaded ones by age.
 */
namespace SolleVia.Persist.Recording;

public enum SyncStatus
{
    Pending,
    Uploaded,
    Failed,
}
