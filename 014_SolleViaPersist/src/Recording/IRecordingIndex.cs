/*
 * Contract for indexing recording metadata with its sidecar path, listing recordings optionally
 * filtered by sync status, updating status, and announcing additions.
 */
namespace SolleVia.Persist.Recording;

public interface IRecordingIndex
{
    void Add(RecordingMetadata metadata, string sidecarPath);

    IReadOnlyList<RecordingMetadata> GetRecordings(SyncStatus? status = null);

    Task UpdateSyncStatusAsync(string recordingId, SyncStatus newStatus, CancellationToken ct = default);

    event Action<RecordingMetadata>? RecordingAdded;
}
