/*
 * Holds one call's recovery replay: a prefix of frames from disk and memory, then a live tail of
 * frames at or after a boundary ordinal. A producer pushes frames through TryWriteTail into a
 * bounded single-reader channel. A consumer reads PrefixFrames, which needs SetPrefix first, and
 * then TailFrames. A full channel or an ordinal gap marks the session degraded once and closes the
 * tail. Disposing hands the session back to its owner a single time.
 */
using System.Threading.Channels;
using Serilog;
using SolleVia.Persist;


namespace ObmeNo.Connectors.TelephonyBuffer;

/// <summary>
/// Ready carries a session and no reason; Degraded carries a reason and no session.
/// </summary>
internal sealed record RecoveryBufferStartResult(
    RecoveryBufferStartStatus Status,
    RecoveryBufferSession? Session,
    string? DegradedReason)
{
    internal static RecoveryBufferStartResult Ready(RecoveryBufferSession session)
        => new(RecoveryBufferStartStatus.Ready, session, null);

    internal static RecoveryBufferStartResult Degraded(RecoveryBufferStartStatus status, string reason)
        => new(status, null, reason);
}

internal sealed class RecoveryBufferSession(
    ILogger logger,
    RecoveryAudioBuffer owner,
    string callId,
    long boundary,
    int tailCapacity) : IAsyncDisposable
{
    /// <summary>
    /// Wait mode only affects WriteAsync. TryWrite returns false when the channel is full, and
    /// TryWriteTail treats that as degradation.
    /// </summary>
    private readonly Channel<SequencedTailFrame> _tail = Channel.CreateBounded<SequencedTailFrame>(
        new BoundedChannelOptions(tailCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = true,
            AllowSynchronousContinuations = false
        });
    private Func<IEnumerable<BufferedFrame>>? _diskPrefixFactory;
    private int _released;
    private string? _degradedReason;
    private IReadOnlyList<BufferedFrame> _memoryPrefix = [];
    internal CallBufferMetadata? Metadata { get; private set; }
    internal string? DegradedReason => Volatile.Read(ref _degradedReason);
    /// <summary>
    /// The disk factory is called on every access of this property, and its frames come before the
    /// memory frames. Access throws if SetPrefix has not run.
    /// </summary>
    internal IEnumerable<BufferedFrame> PrefixFrames =>
        (_diskPrefixFactory ?? throw new InvalidOperationException("The recovery prefix has not been prepared."))()
            .Concat(_memoryPrefix);
    internal IAsyncEnumerable<BufferedFrame> TailFrames(CancellationToken cancellationToken = default)
        => ReadTail(cancellationToken);

    internal void SetPrefix(CallBufferMetadata metadata, Func<IEnumerable<BufferedFrame>> diskPrefixFactory,
        IReadOnlyList<BufferedFrame> memoryPrefix)
    {
        Metadata = metadata; _diskPrefixFactory = diskPrefixFactory; _memoryPrefix = memoryPrefix;
    }

    internal void TryWriteTail(long ordinal, BufferedFrame frame)
    {
        // Frames below the boundary belong to the prefix, and frames that arrive after disposal
        // are dropped.
        if (ordinal < boundary || Volatile.Read(ref _released) != 0) return;
        if (!_tail.Writer.TryWrite(new SequencedTailFrame(ordinal, frame)))
            MarkDegraded("recovery_tail_full");
    }

    internal void MarkDegraded(string reason)
    {
        // Only the first reason is stored and logged; later calls return early.
        if (Interlocked.CompareExchange(ref _degradedReason, reason, null) is not null) return;
        // Completing the writer lets the reader drain the frames already queued and then finish.
        _tail.Writer.TryComplete();
        logger.Warning("Telephony recovery degraded for call {CallId}: {Reason}", callId, reason);
    }

    internal void CompleteTail() => _tail.Writer.TryComplete();

    private async IAsyncEnumerable<BufferedFrame> ReadTail([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var expectedOrdinal = boundary;
        await foreach (var sequenced in _tail.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Example: boundary 10 and frames 10, 11, 13. At 13 the session is degraded, 13 is
            // still yielded, and the next expected ordinal becomes 14.
            if (sequenced.Ordinal != expectedOrdinal)
            {
                MarkDegraded("recovery_tail_has_a_gap");
                expectedOrdinal = sequenced.Ordinal;
            }
            expectedOrdinal = sequenced.Ordinal + 1;
            yield return sequenced.Frame;
        }
    }

    public ValueTask DisposeAsync()
    {
        // The exchange makes release happen once, even when DisposeAsync is called repeatedly or
        // concurrently, and it makes TryWriteTail ignore later frames.
        if (Interlocked.Exchange(ref _released, 1) == 0)
            owner.ReleaseRecovery(callId, this);
        return ValueTask.CompletedTask;
    }

    private sealed record SequencedTailFrame(long Ordinal, BufferedFrame Frame);
}

internal sealed class RecoveryBufferReadException(string message) : System.IO.IOException(message);
