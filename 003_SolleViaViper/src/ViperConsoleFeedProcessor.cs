/*
 * Turns TCP application stream messages into park events and per-call diagnostic counts. Each
 * message first goes through the stream processor, which frames AMI blocks per connection. Each
 * block is parsed and mapped to an event using the connection's source address and the block's
 * capture time. The event is then checked against recent events for that connection. A terminal
 * message retires the connection and clears its deduplication history. Process and SweepExpired
 * share both helpers under one lock, so calls from different threads run one at a time.
 */
using SolleVia.Sipy.Core.TCP;

namespace SolleVia.Viper;

public sealed class ViperConsoleFeedProcessor
{
    private readonly ViperConsoleFeedStreamProcessor _streams;
    private readonly ViperParkEventDeduplicator _deduplicator;
    /// <summary>
    /// Every use of the stream and deduplication state happens inside this lock.
    /// </summary>
    private readonly object _gate = new();

    public ViperConsoleFeedProcessor(
        ViperConsoleFeedOptions options,
        TimeProvider? timeProvider = null
    )
    {
        ArgumentNullException.ThrowIfNull(options);
        // Runs before either helper is built, so invalid options throw here and no processor is
        // created.
        options.Validate();
        _streams = new ViperConsoleFeedStreamProcessor(
            options,
            timeProvider,
            maximumRetiredStreams: 8_192
        );
        _deduplicator = new ViperParkEventDeduplicator(
            options.MaximumRecentEvents,
            options.MaximumStreams
        );
    }

    public ViperConsoleFeedBatch Process(TcpApplicationStreamMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        lock (_gate)
        {
            var counter = new DiagnosticCounter();
            var events = new List<ViperParkEvent>();
            ViperFeedStreamBatch stream = _streams.Process(message);
            // A terminal message yields an empty stream batch, so the loops below do nothing for
            // it.
            if (message.IsTerminal)
            {
                _deduplicator.Forget(message.Connection);
            }
            foreach (string reason in stream.Errors)
            {
                // Only the capacity refusal maps to UnsupportedCapacity; every other stream error,
                // including offset gaps and framer errors, counts as IncompleteFrame and keeps its
                // reason string.
                counter.Add(
                    reason == "stream_capacity"
                        ? ViperConsoleFeedOutcome.UnsupportedCapacity
                        : ViperConsoleFeedOutcome.IncompleteFrame,
                    reason
                );
            }
            foreach (ViperAmiBlockBytes block in stream.Blocks)
            {
                ViperAmiBlock? parsed = ViperAmiBlock.Parse(block.Bytes);
                if (parsed is null)
                {
                    continue;
                }
                ViperParkMapResult mapped = ViperParkEventMapper.Map(
                    parsed,
                    message.Connection.SourceAddress,
                    block.CaptureTimestamp
                );
                // A mapping without an event still records its own outcome and reason.
                if (mapped.Event is null)
                {
                    counter.Add(mapped.Outcome, mapped.Reason);
                    continue;
                }
                if (_deduplicator.IsDuplicate(message.Connection, mapped.Event))
                {
                    // Duplicates keep the mapper's reason but are counted under Duplicate, and
                    // their events are not returned.
                    counter.Add(ViperConsoleFeedOutcome.Duplicate, mapped.Reason);
                    continue;
                }
                counter.Add(mapped.Outcome, mapped.Reason);
                events.Add(mapped.Event);
            }
            return new ViperConsoleFeedBatch(events, counter.ToList());
        }
    }

    public ViperConsoleFeedBatch SweepExpired()
    {
        lock (_gate)
        {
            // Every idle stream is removed; this result never carries events.
            int expired = _streams.SweepExpired();
            IReadOnlyList<ViperConsoleFeedDiagnostic> diagnostics =
                expired <= 0
                    ? Array.Empty<ViperConsoleFeedDiagnostic>()
                    : [
                        new ViperConsoleFeedDiagnostic(
                            ViperConsoleFeedOutcome.Expired,
                            "stream_idle_timeout",
                            expired
                        ),
                    ];
            return new ViperConsoleFeedBatch([], diagnostics);
        }
    }

    /// <summary>
    /// Tallies diagnostics per outcome-and-reason pair, so three blocks rejected for the same
    /// reason become one diagnostic with count 3.
    /// </summary>
    private sealed class DiagnosticCounter
    {
        private readonly Dictionary<(ViperConsoleFeedOutcome, string), int> _counts = [];

        public void Add(ViperConsoleFeedOutcome outcome, string reason)
        {
            (ViperConsoleFeedOutcome, string) key = (outcome, reason);
            _counts[key] = _counts.GetValueOrDefault(key) + 1;
        }

        public IReadOnlyList<ViperConsoleFeedDiagnostic> ToList() =>
            [
                .. _counts.Select(pair => new ViperConsoleFeedDiagnostic(
                    pair.Key.Item1,
                    pair.Key.Item2,
                    pair.Value
                )),
            ];
    }
}
