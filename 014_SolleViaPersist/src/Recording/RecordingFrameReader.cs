namespace SolleVia.Persist.Recording;

public sealed record RecordingFrame(long Sequence, DateTimeOffset SourceTimestamp, ReadOnlyMemory<byte> Payload);

public sealed record RecordingFrameHeader(DateTimeOffset StartUtc, string Codec, int FrameDurationMs);

/// <summary>
/// CorruptedAtFrameIndex is null when reading stopped at the end of data rather than at a bad
/// record.
/// </summary>
public sealed record RecordingFrameRecoveryResult(IReadOnlyList<RecordingFrame> Frames, int? CorruptedAtFrameIndex);

public sealed class RecordingFrameCorruptionException(int frameIndex, string message) : Exception(message)
{
    public int FrameIndex { get; } = frameIndex;
}
