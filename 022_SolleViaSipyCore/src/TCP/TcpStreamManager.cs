/*
 * Filters captured TCP packets against the registered subscribers' connection filters, hands the
 * packets that match to the reassembler, and fans each completed application-stream message out to
 * the bounded channel of every subscriber whose filter accepts its connection. Packet processing,
 * timed expiry sweeps, registration, removal and disposal all run under one publish gate, so the
 * subscriber set and the reassembler state change together. A write to a full channel never waits:
 * the subscriber is removed, its channel is completed with an overload exception, and its overload
 * callback runs later on the thread pool. When streams are not all being processed, streams that
 * no remaining subscriber matches are pruned.
 */
namespace SolleVia.Sipy.Core.TCP;

using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using PacketDotNet;

/// <summary>
/// Owns TCP reassembly and the independent bounded mailboxes used by
/// application-stream subscribers.
/// </summary>
/// <remarks>
/// A slow reader can only fill its own mailbox; it cannot apply backpressure
/// to the packet path. A subscriber whose mailbox is full is removed and
/// notified of the overload.
/// </remarks>
internal sealed class TcpStreamManager : IDisposable
{
    private readonly ILogger _logger;
    private readonly TcpStreamReassembler _reassembler;
    /// <summary>
    /// When true, every TCP packet is reassembled whatever the subscribers' filters say, and
    /// pruning of unmatched streams is skipped.
    /// </summary>
    private readonly bool _processAllStreams;
    /// <summary>
    /// Receives only the messages produced by expiry sweeps and by disposal; per-packet messages go
    /// to the observer passed to ProcessPacket instead.
    /// </summary>
    private readonly Action<IReadOnlyList<TcpApplicationStreamMessage>>? _terminalObserver;
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// Ordinal keys, so identifiers that differ only in letter case are separate subscribers.
    /// </summary>
    private readonly ConcurrentDictionary<string, Subscriber> _subscribers =
        new(StringComparer.Ordinal);
    private readonly object _publishGate = new();
    /// <summary>
    /// Zero while live, set to one exactly once by Dispose through Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    public TcpStreamManager(
        ILogger logger,
        TcpStreamOptions? options = null,
        TimeProvider? timeProvider = null,
        bool processAllStreams = false,
        Action<IReadOnlyList<TcpApplicationStreamMessage>>? terminalObserver = null)
    {
        _logger = logger;
        _processAllStreams = processAllStreams;
        _terminalObserver = terminalObserver;
        TcpStreamOptions resolvedOptions = options ?? new TcpStreamOptions();
        _reassembler = new TcpStreamReassembler(
            logger,
            resolvedOptions,
            timeProvider);
        // The static callback gets the manager through the state argument, so it captures nothing;
        // the first sweep and every later one are spaced by CleanupInterval.
        _cleanupTimer = new Timer(
            static state => ((TcpStreamManager)state!).SweepExpired(),
            this,
            resolvedOptions.CleanupInterval,
            resolvedOptions.CleanupInterval);
    }

    /// <summary>
    /// Lets callers skip packet work entirely when no stream can be wanted.
    /// </summary>
    public bool IsEnabled => _processAllStreams || !_subscribers.IsEmpty;

    public TcpApplicationStreamSubscription Subscribe(
        TcpApplicationStreamSubscriptionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // This early check avoids building a channel after disposal; it is repeated under the gate
        // because Dispose can run in between.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (string.IsNullOrWhiteSpace(options.SubscriberId))
        {
            throw new ArgumentException(
                "Subscriber identity must be provided.",
                nameof(options));
        }

        ArgumentNullException.ThrowIfNull(options.Filter);
        // A capacity of zero would make every write fail and overload the subscriber on its first
        // message.
        ArgumentOutOfRangeException.ThrowIfLessThan(
            options.Capacity,
            1);

        // With FullMode Wait, TryWrite returns false on a full channel instead of dropping an
        // item, and TryPublish reads that as overload. Disabling synchronous continuations keeps
        // the reader's code off the packet thread while the gate is held.
        Channel<TcpApplicationStreamMessage> channel = Channel.CreateBounded<TcpApplicationStreamMessage>(
            new BoundedChannelOptions(options.Capacity)
            {
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            });

        var subscriber = new Subscriber(channel, options);

        // Holding the publish gate makes registration atomic with respect to
        // completed-segment publication. A subscriber does not receive bytes
        // that were assembled before its filter became active.
        lock (_publishGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                // Completing the unused channel leaves nothing that could wait on it.
                channel.Writer.TryComplete();
                throw new ObjectDisposedException(nameof(TcpStreamManager));
            }

            if (!_subscribers.TryAdd(options.SubscriberId, subscriber))
            {
                channel.Writer.TryComplete();
                throw new InvalidOperationException(
                    $"TCP application-stream subscriber '{options.SubscriberId}' is already registered.");
            }

            _logger.LogDebug(
                "TCP application-stream subscriber registered. SubscriberId={SubscriberId}, Capacity={Capacity}",
                options.SubscriberId,
                options.Capacity);
        }

        // The unsubscribe delegate captures this Subscriber instance, so disposing an old
        // subscription cannot remove a newer subscriber registered later under the same
        // identifier.
        return new TcpApplicationStreamSubscription(
            options.SubscriberId,
            channel.Reader,
            () => RemoveSubscriber(options.SubscriberId, subscriber),
            subscriber.OnMessageRead);
    }

    /// <summary>
    /// Returns the messages the reassembler produced for this packet. It returns an empty array
    /// when disposed, when the payload is not TCP, or when no filter matches in either direction.
    /// </summary>
    public IReadOnlyList<TcpApplicationStreamMessage> ProcessPacket(
        IPPacket packet,
        DateTimeOffset captureTimestamp,
        Action<IReadOnlyList<TcpApplicationStreamMessage>>? orderedObserver = null)
    {
        if (Volatile.Read(ref _disposed) != 0
            || packet.PayloadPacket is not TcpPacket tcp)
        {
            return Array.Empty<TcpApplicationStreamMessage>();
        }

        lock (_publishGate)
        {
            bool sourceMatches = _processAllStreams || AnySubscriberMatches(
                packet.SourceAddress,
                tcp.SourcePort,
                packet.DestinationAddress,
                tcp.DestinationPort);

            // Idle capture must not allocate or retain state for every observed
            // TCP control packet on a busy network. A reverse-direction SYN or
            // RST still reaches the reassembler for a matching subscriber;
            // streams that no subscriber wants are pruned afterwards.
            bool reverseSynMatches = !sourceMatches
                && (tcp.Reset || tcp.Synchronize)
                && AnySubscriberMatches(
                    packet.DestinationAddress,
                    tcp.DestinationPort,
                    packet.SourceAddress,
                    tcp.SourcePort);
            // Disposal is checked again inside the gate, because the unlocked check above can race
            // with Dispose.
            if (Volatile.Read(ref _disposed) != 0
                || (!sourceMatches && !reverseSynMatches))
            {
                return Array.Empty<TcpApplicationStreamMessage>();
            }

            IReadOnlyList<TcpApplicationStreamMessage> messages =
                _reassembler.ProcessPacket(packet, captureTimestamp);
            // Subscribers receive the messages before the ordered observer sees them.
            PublishLocked(messages);
            if (reverseSynMatches)
            {
                PruneUnmatchedStreamsLocked();
            }

            // The ordered observer is called after publication, while the
            // publish gate is still held.
            if (messages.Count > 0 && orderedObserver is not null)
            {
                // Unlike NotifyObserverLocked, this call has no try block, so an exception from
                // the observer reaches the caller after publication.
                orderedObserver(messages);
            }

            return messages;
        }
    }

    public void Dispose()
    {
        // Makes repeated Dispose calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Stopping the timer first prevents new sweeps; a sweep already running either finishes
        // before the gate is taken here or sees the disposed flag.
        _cleanupTimer.Dispose();
        lock (_publishGate)
        {
            // The close messages are published before the channels are completed, so readers can
            // still drain them before enumeration ends.
            IReadOnlyList<TcpApplicationStreamMessage> closed =
                _reassembler.Clear(TcpApplicationStreamCloseReason.Disposed);
            PublishLocked(closed);
            NotifyObserverLocked(closed, _terminalObserver);

            foreach (Subscriber subscriber in _subscribers.Values)
            {
                // A null error completes the channel normally: readers finish their queued
                // messages and then stop.
                subscriber.Complete(null);
            }
            _subscribers.Clear();
        }

        _reassembler.Dispose();
    }

    /// <summary>
    /// A linear scan over all subscribers, run for each packet direction that is tested.
    /// </summary>
    private bool AnySubscriberMatches(
        System.Net.IPAddress sourceAddress,
        ushort sourcePort,
        System.Net.IPAddress destinationAddress,
        ushort destinationPort)
    {
        foreach (Subscriber subscriber in _subscribers.Values)
        {
            if (subscriber.Matches(
                sourceAddress,
                sourcePort,
                destinationAddress,
                destinationPort))
            {
                return true;
            }
        }

        return false;
    }

    private bool AnySubscriberMatches(TcpApplicationStreamConnection connection)
    {
        return AnySubscriberMatches(
            connection.SourceAddress,
            connection.SourcePort,
            connection.DestinationAddress,
            connection.DestinationPort);
    }

    /// <summary>
    /// Runs on timer threads. Exceptions are caught and logged, because an exception escaping a
    /// Timer callback would go unhandled on the thread pool.
    /// </summary>
    internal void SweepExpired()
    {
        try
        {
            lock (_publishGate)
            {
                if (Volatile.Read(ref _disposed) == 0)
                {
                    IReadOnlyList<TcpApplicationStreamMessage> expired =
                        _reassembler.SweepExpired();
                    PublishLocked(expired);
                    NotifyObserverLocked(expired, _terminalObserver);
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "TCP application-stream cleanup failed");
        }
    }

    /// <summary>
    /// Delivers every message to each matching subscriber without blocking. For example, with
    /// capacity 2 and a reader that is not reading, two writes succeed and the third fails,
    /// reporting QueueDepth 2 and Capacity 2.
    /// </summary>
    private void PublishLocked(IReadOnlyList<TcpApplicationStreamMessage> messages)
    {
        List<(Subscriber Subscriber, TcpApplicationStreamSubscriberOverload Overload)>? overloaded = null;

        foreach (TcpApplicationStreamMessage message in messages)
        {
            foreach ((string subscriberId, Subscriber subscriber) in _subscribers)
            {
                if (!subscriber.Matches(message.Connection))
                {
                    continue;
                }

                TcpApplicationStreamSubscriberOverload? overload =
                    subscriber.TryPublish(message);
                // TryRemove ensures only the call that actually removes the entry completes the
                // channel with the overload exception. Removing entries while enumerating a
                // ConcurrentDictionary is allowed.
                if (overload is not null && _subscribers.TryRemove(subscriberId, out Subscriber? removed))
                {
                    removed.Complete(
                        new TcpApplicationStreamSubscriberOverloadedException(overload));
                    overloaded ??= new List<(Subscriber Subscriber, TcpApplicationStreamSubscriberOverload Overload)>();
                    // Overloads are collected so that logging and callbacks happen after the
                    // delivery loops.
                    overloaded.Add((subscriber, overload));
                }
            }
        }

        if (overloaded is not null)
        {
            foreach ((Subscriber subscriber, TcpApplicationStreamSubscriberOverload overload) in overloaded)
            {
                _logger.LogWarning(
                    "TCP application-stream subscriber terminated. Reason={Reason}, SubscriberId={SubscriberId}, QueueDepth={QueueDepth}, Capacity={Capacity}",
                    "subscriber_overload",
                    overload.SubscriberId,
                    overload.QueueDepth,
                    overload.Capacity);
                // Running the callback on the thread pool keeps subscriber code out of the publish
                // gate, so it cannot stall packet processing.
                ThreadPool.QueueUserWorkItem(
                    state => state.Subscriber.ReportOverload(state.Overload),
                    (Subscriber: subscriber, Overload: overload),
                    preferLocal: false);
            }
        }

        // An overloaded subscriber may have been the only reason some streams were kept, so they
        // are pruned.
        if (!_processAllStreams && overloaded is not null)
        {
            PruneUnmatchedStreamsLocked();
        }
    }

    private void NotifyObserverLocked(
        IReadOnlyList<TcpApplicationStreamMessage> messages,
        Action<IReadOnlyList<TcpApplicationStreamMessage>>? observer)
    {
        // Nothing is called for an empty batch or a missing observer.
        if (messages.Count == 0 || observer is null)
        {
            return;
        }

        try
        {
            observer(messages);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "TCP stream ordered observer failed");
        }
    }

    private void PruneUnmatchedStreamsLocked()
    {
        // Drops reassembly state for every connection that no current subscriber's filter accepts.
        _reassembler.RemoveStreamsWhere(connection => !AnySubscriberMatches(connection));
    }

    /// <summary>
    /// Works synchronously under the gate and returns a completed task. It prunes even when nothing
    /// was removed, for example after an overload removal.
    /// </summary>
    private ValueTask RemoveSubscriber(string subscriberId, Subscriber expected)
    {
        lock (_publishGate)
        {
            // The reference check leaves alone a different subscriber that later took the same
            // identifier.
            if (_subscribers.TryGetValue(subscriberId, out Subscriber? current)
                && ReferenceEquals(current, expected)
                && _subscribers.TryRemove(subscriberId, out Subscriber? removed))
            {
                removed.Complete(null);
                _logger.LogDebug(
                    "TCP application-stream subscriber unregistered. SubscriberId={SubscriberId}",
                    subscriberId);
            }

            if (!_processAllStreams)
            {
                PruneUnmatchedStreamsLocked();
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Per-subscriber mailbox state. The matching channel reader is private to
    /// the public subscription, so no consumer can steal messages from another
    /// protocol listener.
    /// </summary>
    private sealed class Subscriber
    {
        private readonly Channel<TcpApplicationStreamMessage> _channel;
        private readonly TcpApplicationStreamSubscriptionOptions _options;
        private readonly object _gate;
        /// <summary>
        /// Estimated channel depth: raised on each successful write and lowered as the subscription
        /// yields each message. Used only for the overload report.
        /// </summary>
        private int _queuedCount;
        /// <summary>
        /// Once set, writes are refused and further completion calls do nothing.
        /// </summary>
        private bool _completed;

        public Subscriber(
            Channel<TcpApplicationStreamMessage> channel,
            TcpApplicationStreamSubscriptionOptions options)
        {
            _channel = channel;
            _options = options;
            _gate = new object();
        }

        public bool Matches(TcpApplicationStreamConnection connection)
            => _options.Filter.Matches(connection);

        public bool Matches(
            System.Net.IPAddress sourceAddress,
            ushort sourcePort,
            System.Net.IPAddress destinationAddress,
            ushort destinationPort)
            => _options.Filter.Matches(
                sourceAddress,
                sourcePort,
                destinationAddress,
                destinationPort);

        public TcpApplicationStreamSubscriberOverload? TryPublish(
            TcpApplicationStreamMessage message)
        {
            lock (_gate)
            {
                // A completed subscriber returns null, so it is not reported as overloaded a
                // second time.
                if (_completed)
                {
                    return null;
                }

                if (_channel.Writer.TryWrite(message))
                {
                    _queuedCount++;
                    return null;
                }

                return new TcpApplicationStreamSubscriberOverload(
                    _options.SubscriberId,
                    _queuedCount,
                    _options.Capacity);
            }
        }

        public void OnMessageRead()
        {
            lock (_gate)
            {
                // Clamped at zero so the count cannot go negative.
                _queuedCount = Math.Max(0, _queuedCount - 1);
            }
        }

        public void ReportOverload(TcpApplicationStreamSubscriberOverload overload)
        {
            try
            {
                // The overload callback is optional; a missing one is skipped.
                _options.OnOverload?.Invoke(overload);
            }
            catch
            {
                // The subscriber owns this callback. A faulting callback
                // cannot be allowed to prevent the network path from cleaning
                // up a dead subscriber.
            }
        }

        /// <summary>
        /// Idempotent: the first call decides whether the channel ends normally or with the
        /// overload exception.
        /// </summary>
        public void Complete(Exception? error)
        {
            lock (_gate)
            {
                if (_completed)
                {
                    return;
                }

                _completed = true;
                _channel.Writer.TryComplete(error);
            }
        }
    }
}
