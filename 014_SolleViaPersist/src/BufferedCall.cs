namespace SolleVia.Persist;

/// <summary>
/// A call read back by <see cref="IAudioBufferReader"/>: its sidecar metadata and its frames in
/// the order they were written.
/// </summary>
public sealed class BufferedCall
{
    public required CallBufferMetadata Metadata { get; init; }

    public required IEnumerable<BufferedFrame> Frames { get; init; }
}
