/*
 * Contract for writing one recording named by RecordingId: a header with codec and frame duration,
 * then sequenced timestamped frames, then either finalize with metadata or abort.
 */
namespace SolleVia.Persist.Recording;

public interface IRecordingWriter : IAsyncDisposable
{
    string RecordingId { get; }

    Task WriteHeaderAsync(string codec, int frameDurationMs, CancellationToken ct);

    Task AppendFrameAsync(ReadOnlyMemory<byte> payload, long sequence, DateTimeOffset sourceTimestamp, CancellationToken ct);

    Task<RecordingMetadata> FinalizeAsync(RecordingMetadata metadata, CancellationToken ct);

    Task AbortAsync(CancellationToken ct);
}
