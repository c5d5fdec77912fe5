using SolleVia.Sipy.Core.Monitoring;
using SolleVia.Sipy.Core.Net;
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.RTP;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PacketDotNet;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Channels;

namespace SolleVia.Sipy.Core.Buffers;

/// <summary>
/// Manages buffering of RTP packets and dispatching them to registered listeners
/// that match specific filter criteria (IP address, port, sync source, and direction).
/// </summary>
public class RTPMediaBuffer : IMediaBuffer
{
    private const int RtpProgressLogInterval = 2000;
    private readonly ILogger<RTPMediaBuffer> logger;
    private readonly TelemetryHelper? _telemetryHelper;
    private readonly ConcurrentDictionary<IMediaBuffer.RTPPacketReceived, RTPPacketListener> RTPPacketListeners = [];
    private readonly RTPDeduplicator _deduplicator = new();
    private readonly object _dispatchSync = new();

    /// <summary>
    /// A [ThreadStatic] field's inline initializer would run only for the first thread, so
    /// ProcessPacket creates the set lazily with ??= instead.
    /// </summary>
    [ThreadStatic]
    private static HashSet<RTPPacketListener>? _dispatchedCache;

    /// <summary>
    /// Bounded to 100000 packets; when full, writers wait for space instead of dropping.
    /// SingleWriter and SingleReader let the channel assume one writer and one reader at a time, so
    /// BufferRTPPacket must not be called concurrently and ProcessBuffer must not run concurrently
    /// with itself.
    /// </summary>
    private readonly Channel<RTPPacket> _buffer = Channel.CreateBounded<RTPPacket>(new BoundedChannelOptions(100000)
    {
        AllowSynchronousContinuations = false,
        FullMode = BoundedChannelFullMode.Wait,
        SingleWriter = true,
        SingleReader = true
    });

    private readonly ConcurrentDictionary<(string IP, ushort Port), RTPPacketListener[]> _listenerIndex = new();
    private readonly ConcurrentDictionary<RTPStreamKey, RTPStreamBuffer> _streamBuffers = new();
    private readonly int _maxPacketsPerStream;
    private readonly TimeSpan _maxPacketAge = TimeSpan.FromSeconds(10);
    private readonly TimeSpan _streamReaperInterval = TimeSpan.FromSeconds(5);
    private readonly TimeSpan _streamIdleThreshold = TimeSpan.FromSeconds(5);
    private readonly Timer _streamReaperTimer;
    private static readonly TimeSpan MetricsInterval = TimeSpan.FromSeconds(120);
    private Timer? _metricsTimer;
    private int _metricsLogging;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="RTPMediaBuffer"/> class.
    /// </summary>
    /// <param name="logger">The logger instance for recording diagnostic information.</param>
    /// <param name="options">Configuration options for RTP handling.</param>
    /// <param name="telemetryHelper">Optional telemetry helper for metrics recording.</param>
    public RTPMediaBuffer(ILogger<RTPMediaBuffer> logger, IOptions<RTPOptions> options, TelemetryHelper? telemetryHelper = null)
    {
        this.logger = logger;
        // Values below 1 from MaxPacketsInBuffer become 1, so each stream keeps at least one
        // packet.
        _maxPacketsPerStream = Math.Max(1, options.Value.MaxPacketsInBuffer);
        _telemetryHelper = telemetryHelper;
        // The reaper runs from construction, first after 5 seconds and then every 5 seconds,
        // independent of ProcessBuffer.
        _streamReaperTimer = new Timer(_ => ReapStreams(), null, _streamReaperInterval, _streamReaperInterval);
    }

    private void UpdateListenerIndex(RTPPacketListener listener, RTPStreamMatch filter, bool isAdding)
    {
        // Only filters with both IP and port go into the index. Live dispatch in ProcessPacket
        // finds listeners only through this index, while StreamMatchesFilter during replay has no
        // such requirement.
        if (filter.IP is null || filter.Port is null)
        {
            logger.LogTrace("Skipping index for filter (IP={IP}, Port={Port})",
                filter.IP ?? "null", filter.Port?.ToString() ?? "null");
            return;
        }

        var key = (filter.IP, Port: filter.Port.Value);

        if (isAdding)
        {
            _listenerIndex.AddOrUpdate(
                key,
                _ => [listener],
                (_, existing) =>
                {
                    // Avoid duplicates if a listener has multiple identical filters
                    foreach (var l in existing)
                    {
                        if (ReferenceEquals(l, listener))
                        {
                            // Already present: the same array is kept, so no update is published.
                            return existing;
                        }
                    }

                    // Copy-on-write: ProcessPacket enumerates index arrays without locking, so a
                    // stored array is never changed in place; a new array replaces it.
                    var updated = new RTPPacketListener[existing.Length + 1];
                    existing.CopyTo(updated, 0);
                    updated[existing.Length] = listener;
                    return updated;
                });
        }
        else
        {
            // Bounded retry loop — exits immediately on index absence, otherwise retries the
            // copy-on-write CAS up to MaxRetries times before logging DEBUG.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!_listenerIndex.TryGetValue(key, out var existing))
                {
                    return;
                }

                // Listeners are matched by reference, not by callback equality.
                var index = Array.FindIndex(existing, l => ReferenceEquals(l, listener));
                if (index < 0)
                {
                    return;
                }

                if (existing.Length == 1)
                {
                    // The key/value overload removes the entry only while it still holds this
                    // exact array. If another thread swapped it, the loop reads again and retries.
                    if (_listenerIndex.TryRemove(new KeyValuePair<(string, ushort), RTPPacketListener[]>(key, existing)))
                    {
                        return;
                    }
                }
                else
                {
                    // Example: removing B (index 1) from [A, B, C] copies A, then copies C into
                    // slot 1, giving [A, C].
                    var updated = new RTPPacketListener[existing.Length - 1];
                    if (index > 0)
                    {
                        Array.Copy(existing, 0, updated, 0, index);
                    }
                    if (index < existing.Length - 1)
                    {
                        Array.Copy(existing, index + 1, updated, index, existing.Length - index - 1);
                    }

                    // TryUpdate succeeds only if the stored array is still the one read above.
                    // Otherwise another add or remove won, and the loop retries against the newer
                    // array.
                    if (_listenerIndex.TryUpdate(key, updated, existing))
                    {
                        return;
                    }
                }
            }

            logger.LogDebug(
                "UpdateListenerIndex removal failed after {MaxRetries} attempts for key ({IP}, {Port})",
                3, key.IP, key.Port);
        }
    }

    /// <summary>
    /// Registers a listener callback for RTP packets matching the provided filter.
    /// The listener will be invoked for all RTP packets that match the filter criteria.
    /// </summary>
    /// <param name="filter">The filter specifying IP address, port, sync source, and direction to match against.</param>
    /// <param name="callback">The callback to invoke when a matching packet is received.</param>
    public void AddListener(RTPStreamMatch filter, IMediaBuffer.RTPPacketReceived callback)
    {
        if (_disposed)
        {
            logger.LogWarning("Attempted to add RTP listener after disposal");
            return;
        }

        if (filter is null)
        {
            logger.LogWarning("Ignoring null RTP filter for callback {Callback}", callback);
            return;
        }

        // The filter is copied so that later changes to the caller's object cannot alter this
        // registration's index key or matching.
        var filterCopy = new RTPStreamMatch
        {
            IP = filter.IP,
            Port = filter.Port,
            SynchronizationSource = filter.SynchronizationSource,
            Direction = filter.Direction
        };

        // There is one listener per callback. Calling AddListener again with the same callback
        // adds a filter to the existing listener.
        var listener = RTPPacketListeners.GetOrAdd(callback, key => new RTPPacketListener { Callback = key });

        // A filter equal in all four fields to one already held is ignored, so indexing and replay
        // are not repeated for it.
        if (!listener.TryAddFilter(filterCopy))
        {
            logger.LogTrace("Duplicate RTP filter ignored for registered callback");
            return;
        }

        // The index is updated before replay so that packets processed from now on reach the
        // listener live, while replay delivers what was buffered earlier. Both run under the lock
        // ProcessPacket holds, so a packet in flight is either replayed or dispatched live, once.
        lock (_dispatchSync)
        {
            UpdateListenerIndex(listener, filterCopy, true);
            ReplayBufferedPackets(listener, filterCopy);
        }
    }

    /// <summary>
    /// Removes a previously registered RTP packet listener.
    /// </summary>
    /// <param name="callback">The callback to remove from the listener collection.</param>
    /// <returns>True if the listener was found and removed; false otherwise.</returns>
    public bool RemoveListener(IMediaBuffer.RTPPacketReceived callback)
    {
        if (_disposed)
        {
            logger.LogTrace("Attempted to remove listener from disposed RTPMediaBuffer");
            return false;
        }

        if (RTPPacketListeners.TryGetValue(callback, out var listener))
        {
            // Index entries are removed for every filter the listener held, before the listener
            // leaves the dictionary.
            foreach (var filter in listener.GetFiltersSnapshot())
            {
                UpdateListenerIndex(listener, filter, false);
            }
        }

        bool removed = RTPPacketListeners.TryRemove(callback, out _);
        logger.LogTrace("RTP listener removal attempted. Removed: {Removed}", removed);

        // When the last listener leaves, all replay buffers and their dedup state are dropped.
        // SSRCs are gathered first because the keys are gone after Clear.
        if (removed && RTPPacketListeners.IsEmpty)
        {
            var syncSources = _streamBuffers.Keys.Select(k => k.SyncSource).Distinct().ToList();
            foreach (var buffer in _streamBuffers.Values)
            {
                buffer.Clear();
            }
            _streamBuffers.Clear();
            foreach (var ssrc in syncSources)
            {
                _deduplicator.RemoveStream(ssrc);
            }
        }

        return removed;
    }

    /// <summary>
    /// Processes buffered RTP packets and dispatches them to matching listeners.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the processing operation.</param>
    /// <returns>A task that completes when the buffer is complete or the operation is cancelled.</returns>
    public Task ProcessBuffer(CancellationToken cancellationToken)
    {
        EnsureMetricsTimer();
        return Task.Run(async () =>
            {
                logger.LogTrace("Processing RTP buffer.");
                long processedPackets = 0;

                try
                {
                    // WaitToReadAsync returns false once the writer is completed and the channel
                    // is drained, which ends the loop normally.
                    while (await _buffer.Reader.WaitToReadAsync(cancellationToken))
                    {
                        while (_buffer.Reader.TryRead(out var packet))
                        {
                            if (packet is null)
                            {
                                logger.LogTrace("Ignoring a null packet");
                                continue;
                            }

                            ProcessPacket(packet);

                            // Packets are counted only when Trace is enabled. Progress is logged
                            // every 2000 packets, e.g. at 2000, 4000 and 6000.
                            if (logger.IsEnabled(LogLevel.Trace))
                            {
                                processedPackets++;
                                if (processedPackets % RtpProgressLogInterval == 0)
                                {
                                    logger.LogTrace("Processed {count} RTP packets", processedPackets);
                                }
                            }
                        }
                    }
                }
                catch (ChannelClosedException)
                {
                    logger.LogTrace("RTP channel closed while awaiting data.");
                }
                catch (OperationCanceledException)
                {
                    logger.LogTrace("ProcessBuffer Task has been cancelled.");
                }

                logger.LogTrace("Buffer processing complete. No more packets to read.");
            },

            cancellationToken);
    }

    /// <summary>
    /// Buffers an RTP packet for later processing and dispatch to matching listeners.
    /// </summary>
    /// <param name="packet">The RTP packet to buffer.</param>
    public void BufferRTPPacket(RTPPacket packet)
    {
        if (_disposed)
        {
            logger.LogTrace("Attempted to buffer packet in disposed RTPMediaBuffer");
            return;
        }

        // packet must not be null; its header is read before any check.
        var ssrc = packet.Packet.Header.SyncSource;
        var seq = packet.Packet.Header.SequenceNumber;

        // Duplicates by SSRC and sequence number are dropped before queueing, so they are neither
        // dispatched nor kept for replay.
        if (_deduplicator.IsDuplicate(ssrc, seq))
        {
            return;
        }

        // Fast path: try to write synchronously without awaiting
        try
        {
            // TryWrite fails when the channel is full or completed. Either way the packet falls
            // through to WriteAsync, and the caller waits until there is space.
            if (_buffer.Writer.TryWrite(packet))
            {
                return;
            }

            // Slow path: channel is full, the caller waits for the write to finish
            var vt = _buffer.Writer.WriteAsync(packet);
            if (!vt.IsCompletedSuccessfully)
            {
                // The pending write is waited for, so at most one write is outstanding.
                // AwaitWriteAsync logs a closed channel or write error.
                AwaitWriteAsync(vt).GetAwaiter().GetResult();
            }
        }
        catch (ChannelClosedException)
        {
            logger.LogTrace("Cannot write to closed buffer channel");
            return;
        }
    }

    private async Task AwaitWriteAsync(ValueTask writeTask)
    {
        try
        {
            await writeTask.ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            logger.LogTrace("Cannot write to closed buffer channel");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error writing RTP packet to buffer");
        }
    }

    /// <summary>
    /// Marks the buffer as complete, indicating no more packets will be added.
    /// </summary>
    public void Complete()
    {
        if (_disposed) { return; }

        _buffer.Writer.TryComplete();
    }

    private void ProcessPacket(RTPPacket rtpPacket)
    {
        lock (_dispatchSync) DispatchAndBufferPacket(rtpPacket);
    }

    private void DispatchAndBufferPacket(RTPPacket rtpPacket)
    {
        // Dispatch to all matching listeners
        var connectionInfo = rtpPacket.ConnectionInfo;

        // Reuse the dedup HashSet across calls on the same thread (it clears at the start
        // of each packet). When called from a non-processing thread, [ThreadStatic] is empty
        // on first touch so we initialize a fresh set on demand.
        var dispatched = _dispatchedCache ??= [];
        // Cleared for every packet so the once-per-listener rule applies to each packet on its
        // own.
        dispatched.Clear();

        // Check Source match
        var srcKey = (connectionInfo.SourceIPAddress, connectionInfo.SourcePort);
        if (_listenerIndex.TryGetValue(srcKey, out var sourceListeners))
        {
            foreach (var listener in sourceListeners)
            {
                // A listener indexed under both the source and the destination endpoint gets the
                // packet once; a filter accepting the source wins because the source lookup runs first.
                if (!dispatched.Contains(listener))
                {
                    // The direction comes from which endpoint key matched. The listener's filters
                    // still decide on direction mode and SSRC.
                    DispatchPacketToListenerFast(rtpPacket, listener, RTPStreamMatchDirection.Source);
                }
            }
        }

        // Check Destination match
        var destKey = (connectionInfo.DestinationIPAddress, connectionInfo.DestinationPort);
        if (_listenerIndex.TryGetValue(destKey, out var destListeners))
        {
            foreach (var listener in destListeners)
            {
                // Each listener receives the packet at most once
                if (!dispatched.Contains(listener))
                {
                    DispatchPacketToListenerFast(rtpPacket, listener, RTPStreamMatchDirection.Destination);
                }
            }
        }

        // Buffered after live dispatch, so a later subscriber's replay can include packets that
        // earlier subscribers already received.
        BufferPacketForReplay(rtpPacket);
    }

    /// <summary>
    /// Determines whether a given RTP packet satisfies the specified filter.
    /// </summary>
    /// <param name="packet">The RTP packet to evaluate.</param>
    /// <param name="filter">The filter containing IP, port, sync source, and direction matching criteria.</param>
    /// <param name="direction">When this method returns, contains the direction of the match (Source or Destination) if a match was found; otherwise <c>null</c>.</param>
    /// <param name="logger">Optional logger instance for diagnostic output (currently unused).</param>
    /// <returns><c>true</c> if the packet matches the filter criteria; otherwise <c>false</c>.</returns>
    public static bool PacketMatchesFilter(RTPPacket packet, RTPStreamMatch filter, out RTPStreamMatchDirection? direction, ILogger? logger = null)
    {
        direction = null;

        bool match;
        var info = packet.ConnectionInfo;
        if (filter.Direction == RTPStreamMatchDirection.Source)
        {
            match = MatchIfSourceMatches(info, filter, out direction);
        }
        else if (filter.Direction == RTPStreamMatchDirection.Destination)
        {
            match = MatchIfDestinationMatches(info, filter, out direction);
        }
        else
        {
            // Duplex, or any value other than Source or Destination, tries the source first, so a
            // packet matching both ends is reported as Source.
            match = MatchIfSourceMatches(info, filter, out direction);
            if (!match)
            {
                match = MatchIfDestinationMatches(info, filter, out direction);
            }
        }

        if (match)
        {
            // SSRC is checked only after an endpoint match, and only when the filter sets one.
            if (filter.SynchronizationSource != null)
            {
                match = filter.SynchronizationSource == packet.Packet.Header.SyncSource;
            }
        }

        return match;
    }

    private static bool MatchIfSourceMatches(
        PacketConnectionInfo info,
        RTPStreamMatch filter,
        out RTPStreamMatchDirection? direction)
    {
        bool match = true;
        direction = null;

        if (filter.IP is not null)
        {
            match = match && info.SourceIPAddress.Equals(filter.IP);
        }

        if (filter.Port is not null)
        {
            match = match && info.SourcePort == filter.Port;
        }

        if (match)
        {
            direction = RTPStreamMatchDirection.Source;
        }

        return match;
    }

    private static bool MatchIfDestinationMatches(
        PacketConnectionInfo info,
        RTPStreamMatch filter,
        out RTPStreamMatchDirection? direction)
    {
        bool match = true;
        direction = null;

        if (filter.IP is not null)
        {
            match = match && info.DestinationIPAddress.Equals(filter.IP);
        }

        if (filter.Port is not null)
        {
            match = match && info.DestinationPort == filter.Port;
        }

        if (match)
        {
            direction = RTPStreamMatchDirection.Destination;
        }

        return match;
    }

    private static bool StreamMatchesFilter(RTPStreamKey key, RTPStreamMatch filter)
    {
        bool endpointMatch;
        if (filter.Direction == RTPStreamMatchDirection.Source)
        {
            endpointMatch = EndpointMatches(filter.IP, filter.Port, key.SourceIPAddress, key.SourcePort);
        }
        else if (filter.Direction == RTPStreamMatchDirection.Destination)
        {
            endpointMatch = EndpointMatches(filter.IP, filter.Port, key.DestinationIPAddress, key.DestinationPort);
        }
        else
        {
            endpointMatch = EndpointMatches(filter.IP, filter.Port, key.SourceIPAddress, key.SourcePort)
                || EndpointMatches(filter.IP, filter.Port, key.DestinationIPAddress, key.DestinationPort);
        }

        if (!endpointMatch)
        {
            return false;
        }

        if (filter.SynchronizationSource.HasValue)
        {
            return key.SyncSource == filter.SynchronizationSource.Value;
        }

        return true;
    }

    private static bool EndpointMatches(string? filterIp, ushort? filterPort, string streamIp, ushort streamPort)
    {
        var ipMatch = filterIp == null || string.Equals(filterIp, streamIp, StringComparison.Ordinal);
        var portMatch = !filterPort.HasValue || filterPort.Value == streamPort;
        return ipMatch && portMatch;
    }

    private void DispatchPacketToListener(RTPPacket packet, RTPPacketListener listener)
    {
        try
        {
            var filters = listener.GetFiltersSnapshot();
            for (int i = 0; i < filters.Count; i++)
            {
                if (PacketMatchesFilter(packet, filters[i], out var direction, logger))
                {
                    listener.Callback(packet, direction);
                    // The callback runs once per packet even when several filters match; the first
                    // matching filter sets the direction.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error invoking RTP packet listener callback");
        }
    }

    private void DispatchPacketToListenerFast(RTPPacket packet, RTPPacketListener listener, RTPStreamMatchDirection direction)
    {
        try
        {
            var ssrc = packet.Packet.Header.SyncSource;
            var filters = listener.GetFiltersSnapshot();
            for (int i = 0; i < filters.Count; i++)
            {
                var filter = filters[i];

                // Check direction: must be Duplex or match the current direction
                if (filter.Direction != RTPStreamMatchDirection.Duplex && filter.Direction != direction)
                {
                    continue;
                }

                // Check SSRC if specified
                if (filter.SynchronizationSource.HasValue && filter.SynchronizationSource.Value != ssrc)
                {
                    continue;
                }

                // Check the filter's endpoint against the packet endpoint for this direction
                var info = packet.ConnectionInfo;
                var endpointMatch = direction == RTPStreamMatchDirection.Source
                    ? EndpointMatches(filter.IP, filter.Port, info.SourceIPAddress, info.SourcePort)
                    : EndpointMatches(filter.IP, filter.Port, info.DestinationIPAddress, info.DestinationPort);
                if (!endpointMatch)
                {
                    continue;
                }

                // Same once-per-packet rule as DispatchPacketToListener: the first filter that
                // accepts this endpoint, direction and SSRC wins.
                _dispatchedCache?.Add(listener);
                listener.Callback(packet, direction);
                return;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error invoking RTP packet listener callback");
        }
    }

    private void BufferPacketForReplay(RTPPacket packet)
    {
        var streamKey = RTPStreamKey.From(packet);
        var streamBuffer = _streamBuffers.GetOrAdd(streamKey, _ => new RTPStreamBuffer());
        streamBuffer.Enqueue(packet, _maxPacketsPerStream, _maxPacketAge);
    }

    private void ReplayBufferedPackets(RTPPacketListener listener, RTPStreamMatch filter)
    {
        foreach (var kvp in _streamBuffers)
        {
            if (!StreamMatchesFilter(kvp.Key, filter))
            {
                continue;
            }

            // Replay goes through the full filter check in DispatchPacketToListener because no
            // index key says which endpoint matched.
            kvp.Value.Replay(listener, DispatchPacketToListener);
        }
    }

    /// <summary>
    /// Disposes the RTP buffer, clearing all listeners and marking the channel as complete.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) { return; }
        logger.LogTrace("Disposing RTPMediaBuffer with {count} active listeners", RTPPacketListeners.Count);
        RTPPacketListeners.Clear();
        foreach (var buffer in _streamBuffers.Values)
        {
            buffer.Clear();
        }
        _streamBuffers.Clear();
        _deduplicator.Clear();
        // Completing the writer lets ProcessBuffer finish once the remaining packets are read.
        _buffer.Writer.TryComplete();
        _streamReaperTimer.Dispose();
        _metricsTimer?.Dispose();
        logger.LogTrace("RTPMediaBuffer disposed successfully");
        // Set last; ReapStreams and LogMetrics check this flag before touching state.
        _disposed = true;
    }

    private void ReapStreams()
    {
        if (_disposed)
        {
            return;
        }

        var now = DateTime.UtcNow;

        // ConcurrentDictionary enumeration tolerates additions and removals while the loop runs.
        foreach (var kvp in _streamBuffers)
        {
            var buffer = kvp.Value;
            if (!buffer.ShouldReap(now, _streamIdleThreshold))
            {
                continue;
            }

            if (_streamBuffers.TryRemove(kvp.Key, out var removed))
            {
                removed.Clear();
                // The dedup state for this SSRC is dropped along with the buffer.
                _deduplicator.RemoveStream(kvp.Key.SyncSource);
            }
        }
    }

    /// <summary>
    /// Thread-safe collection of packets for a single RTP stream,
    /// with automatic trimming based on stream age and max packet size.
    /// </summary>
    private sealed class RTPStreamBuffer
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);
        private readonly Queue<PacketEntry> _packets = new();
        private readonly object _sync = new();
        private DateTime _lastEnqueuedUtc = DateTime.UtcNow;
        private DateTime _firstEnqueuedUtc = DateTime.UtcNow;
        private bool _hasFirstPacket;
        private bool _suppressed;

        /// <summary>
        /// Enqueues a packet into the stream buffer, trimming old entries based on size and age.
        /// </summary>
        /// <param name="packet">The packet to enqueue.</param>
        /// <param name="maxPackets">Maximum number of packets to retain for the stream.</param>
        /// <param name="maxAge">Maximum age for packets before they are purged.</param>
        public void Enqueue(RTPPacket packet, int maxPackets, TimeSpan maxAge)
        {
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                _lastEnqueuedUtc = now;
                if (!_hasFirstPacket)
                {
                    _firstEnqueuedUtc = now;
                    _hasFirstPacket = true;
                }

                // The last-enqueued time is stamped before the suppression check. A suppressed
                // stream that keeps receiving packets therefore still looks active to the reaper
                // and stays suppressed. It is replaced by a fresh buffer only after 5 seconds with
                // no packets at all.
                if (SuppressIfExpired(now))
                {
                    return;
                }

                _packets.Enqueue(new PacketEntry(now, packet));
                Trim(now, maxPackets, maxAge);
            }
        }

        private void Trim(DateTime nowUtc, int maxPackets, TimeSpan maxAge)
        {
            // The count limit applies first, then age. With maxPackets 3 and four packets queued,
            // the oldest is dropped before any age check.
            while (_packets.Count > maxPackets)
            {
                _packets.Dequeue();
            }

            while (_packets.Count > 0)
            {
                var peek = _packets.Peek();
                if (nowUtc - peek.EnqueuedUtc <= maxAge)
                {
                    break;
                }

                _packets.Dequeue();
            }
        }

        /// <summary>
        /// Replays buffered packets to a specific listener, invoking the provided dispatcher for each one.
        /// </summary>
        /// <param name="listener">The listener that should receive replayed packets.</param>
        /// <param name="dispatcher">Delegate responsible for dispatching a packet to the listener.</param>
        public void Replay(RTPPacketListener listener, Action<RTPPacket, RTPPacketListener> dispatcher)
        {
            RTPPacket[] snapshot;
            lock (_sync)
            {
                if (_packets.Count == 0)
                {
                    return;
                }

                // Packets are copied under the lock and dispatched outside it, so callbacks do not
                // hold up Enqueue on this stream.
                snapshot = _packets.Select(p => p.Packet).ToArray();
            }

            foreach (var packet in snapshot)
            {
                dispatcher(packet, listener);
            }
        }

        /// <summary>
        /// Clears all buffered packets for this stream.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _packets.Clear();
            }
        }

        internal bool ShouldReap(DateTime nowUtc, TimeSpan idleThreshold)
        {
            lock (_sync)
            {
                // Applying the lifetime here empties an expired queue even when no further packet
                // arrives to trigger it in Enqueue.
                SuppressIfExpired(nowUtc);
                return nowUtc - _lastEnqueuedUtc >= idleThreshold;
            }
        }

        private bool SuppressIfExpired(DateTime nowUtc)
        {
            if (_suppressed)
            {
                return true;
            }

            // Replay covers only the first 5 seconds of a stream. With a first packet at t=0, the
            // packet at t=5.0 sets the flag and empties the queue, and this buffer instance keeps
            // nothing more.
            if (_hasFirstPacket && nowUtc - _firstEnqueuedUtc >= Lifetime)
            {
                _suppressed = true;
                _packets.Clear();
                return true;
            }

            return false;
        }

        private readonly record struct PacketEntry(DateTime EnqueuedUtc, RTPPacket Packet);
    }

    /// <summary>
    /// Encapsulates the stored filters for a registered RTP listener so that we can
    /// perform buffer replay and async dispatch without losing filter metadata.
    /// </summary>
    private class RTPPacketListener
    {
        public required IMediaBuffer.RTPPacketReceived Callback { get; init; }
        private readonly object _filtersLock = new();
        private List<RTPStreamMatch> _filters = [];

        public bool TryAddFilter(RTPStreamMatch filter)
        {
            lock (_filtersLock)
            {
                if (_filters.Any(existing => FiltersEqual(existing, filter)))
                {
                    return false;
                }

                var next = new List<RTPStreamMatch>(_filters.Count + 1);
                next.AddRange(_filters);
                next.Add(filter);
                _filters = next;
                return true;
            }
        }

        /// <summary>
        /// Readers iterate this list without the lock. That relies on a published list never being
        /// modified: TryAddFilter builds a new list and swaps the reference.
        /// </summary>
        public IReadOnlyList<RTPStreamMatch> GetFiltersSnapshot() => _filters;

        private static bool FiltersEqual(RTPStreamMatch left, RTPStreamMatch right) =>
            left.IP == right.IP
            && left.Port == right.Port
            && left.SynchronizationSource == right.SynchronizationSource
            && left.Direction == right.Direction;
    }

    /// <summary>
    /// Unique identity for an RTP stream (5-tuple + SSRC).
    /// </summary>
    private readonly struct RTPStreamKey : IEquatable<RTPStreamKey>
    {
        private RTPStreamKey(string sourceIPAddress, ushort sourcePort, string destinationIPAddress, ushort destinationPort, uint syncSource)
        {
            SourceIPAddress = sourceIPAddress;
            SourcePort = sourcePort;
            DestinationIPAddress = destinationIPAddress;
            DestinationPort = destinationPort;
            SyncSource = syncSource;
        }

        public string SourceIPAddress { get; }
        public ushort SourcePort { get; }
        public string DestinationIPAddress { get; }
        public ushort DestinationPort { get; }
        public uint SyncSource { get; }

        public static RTPStreamKey From(RTPPacket packet)
        {
            var connectionInfo = packet.ConnectionInfo;

            return new RTPStreamKey(
                connectionInfo.SourceIPAddress,
                connectionInfo.SourcePort,
                connectionInfo.DestinationIPAddress,
                connectionInfo.DestinationPort,
                packet.Packet.Header.SyncSource);
        }

        /// <summary>
        /// Strings are compared ordinally. GetHashCode combines the same five fields, and the two
        /// must change together.
        /// </summary>
        public bool Equals(RTPStreamKey other) =>
            SourcePort == other.SourcePort &&
            DestinationPort == other.DestinationPort &&
            SyncSource == other.SyncSource &&
            string.Equals(SourceIPAddress, other.SourceIPAddress, StringComparison.Ordinal) &&
            string.Equals(DestinationIPAddress, other.DestinationIPAddress, StringComparison.Ordinal);

        public override bool Equals(object? obj) => obj is RTPStreamKey other && Equals(other);

        public override int GetHashCode()
        {
            return HashCode.Combine(
                SourcePort,
                DestinationPort,
                SyncSource,
                SourceIPAddress,
                DestinationIPAddress);
        }
    }

    /// <summary>
    /// This is a static timer callback; the instance arrives as state.
    /// </summary>
    private static void LogMetrics(object? state)
    {
        if (state is not RTPMediaBuffer instance)
        {
            return;
        }

        if (instance._disposed)
        {
            return;
        }

        // Skips a tick while the previous one is still running. The flag is reset in finally so an
        // exception does not stop later ticks.
        if (Interlocked.Exchange(ref instance._metricsLogging, 1) == 1)
        {
            return;
        }

        try
        {
            var bufferDepth = instance._buffer.Reader.Count;
            var listenerCount = instance.RTPPacketListeners.Count;
            var streamBuffers = instance._streamBuffers.Count;

            instance._telemetryHelper?.RecordPacketChannelDepth(bufferDepth, "rtp_buffer_depth");
            instance._telemetryHelper?.RecordPacketChannelDepth(listenerCount, "rtp_listener_count");
            instance._telemetryHelper?.RecordPacketChannelDepth(streamBuffers, "rtp_stream_buffer_count");

            if (bufferDepth > 0)
            {
                instance.logger.LogInformation(
                    "RTP buffer metrics: depth={Depth} listeners={Listeners} stream_buffers={StreamBuffers}",
                    bufferDepth,
                    listenerCount,
                    streamBuffers);
            }

            // The health line is logged only above 50 listeners or 100 stream buffers.
            if (listenerCount > 50 || streamBuffers > 100)
            {
                instance.logger.LogInformation(
                    "RTP buffer health: listeners={Listeners} stream_buffers={StreamBuffers}",
                    listenerCount,
                    streamBuffers);
            }
        }
        finally
        {
            instance._metricsLogging = 0;
        }
    }

    private void EnsureMetricsTimer()
    {
        if (_metricsTimer is not null)
        {
            return;
        }

        // The timer is created stopped and started only by the thread whose CompareExchange
        // installs it. Repeated or concurrent ProcessBuffer calls therefore leave a single ticking
        // timer.
        var timer = new Timer(LogMetrics, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        if (Interlocked.CompareExchange(ref _metricsTimer, timer, null) is null)
        {
            timer.Change(MetricsInterval, MetricsInterval);
            return;
        }

        timer.Dispose();
    }
}
