/*
 * Buffers RTP packets per capture interval and hands them to caller-supplied start, deliver and
 * stop callbacks on one background task per interval. Start registers an interval and launches
 * Run. Run awaits the start callback, passes the interval's queued packets to deliver in arrival
 * order, then awaits the stop callback. Packet and Stop change only state guarded by _gate: the
 * pending map, the shared queued-packet count and each interval's stop arguments. An interval
 * holds its slot from Start until its stop callback ends, so IntervalCapacity limits initializing,
 * active and draining intervals together.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using SolleVia.Pelvirel.Events;
using Microsoft.Extensions.Logging;

namespace SolleVia.Pelvirel.Services;

public sealed class StaticCaptureDelivery : IAsyncDisposable
{
    /// <summary>
    /// Upper bound for totalPacketCapacity, and its default.
    /// </summary>
    public const int MaximumQueuedPackets = 262_144;
    private readonly Func<PelvirelCallStartedEventArgs, Task> _start;
    private readonly Action<RtpPacketReceivedEventArgs> _deliver;
    private readonly Func<PelvirelCallStoppedEventArgs, Task> _stop;
    private readonly ILogger _logger;
    private readonly int _packetCapacity;
    private readonly object _gate = new();
    private readonly Dictionary<string, Pending> _pending = [];
    private readonly int _totalPacketCapacity;
    /// <summary>
    /// Packets written to any channel and not yet read; Packet increments it and Run decrements it
    /// under _gate.
    /// </summary>
    private int _queuedPackets;
    /// <summary>
    /// Volatile so HasCapacityFailure can read it without the lock; once set it is never cleared.
    /// </summary>
    private volatile bool _capacityFailure;
    private bool _disposed;

    public StaticCaptureDelivery(Func<PelvirelCallStartedEventArgs, Task> start,
        Action<RtpPacketReceivedEventArgs> deliver,
        Func<PelvirelCallStoppedEventArgs, Task> stop, ILogger logger, int packetCapacity = 4096,
        int intervalCapacity = 64, int totalPacketCapacity = MaximumQueuedPackets)
    {
        _start = start; _deliver = deliver; _stop = stop; _logger = logger; _packetCapacity = packetCapacity;
        if (totalPacketCapacity <= 0 || totalPacketCapacity > MaximumQueuedPackets) throw new ArgumentOutOfRangeException(nameof(totalPacketCapacity));
        _totalPacketCapacity = totalPacketCapacity;
        // The upper bound 2064 equals GetIntervalCapacity(1024).
        if (intervalCapacity <= 0 || intervalCapacity > 1024 * 2 + 16)
            throw new ArgumentOutOfRangeException(nameof(intervalCapacity));
        IntervalCapacity = intervalCapacity;
    }

    public int IntervalCapacity { get; }
    public bool HasCapacityFailure => _capacityFailure;
    public static int GetIntervalCapacity(int mappingCount)
    {
        if (mappingCount is < 1 or > 1024) throw new ArgumentOutOfRangeException(nameof(mappingCount));
        // For example, 10 mappings give max(64, 36) = 64, and 100 mappings give 216.
        return Math.Max(64, mappingCount * 2 + 16);
    }

    public void Start(PelvirelCallStartedEventArgs args)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentException.ThrowIfNullOrWhiteSpace(args.CaptureId);
            if (_pending.Count >= IntervalCapacity)
            {
                _capacityFailure = true;
                _logger.LogError("Static delivery rejected interval {CaptureId} at position {PositionId}: all {Capacity} initializing, active or draining slots are occupied", args.CaptureId, args.PositionId, IntervalCapacity);
                throw new InvalidOperationException("Static delivery interval limit reached; initializing, active and draining calls occupy all slots.");
            }
            var p = new Pending(args, _packetCapacity);
            // A duplicate capture id makes Add throw while still under the lock, so no task is
            // started for it.
            _pending.Add(args.CaptureId, p);
            // Work is assigned before the lock is released, so DisposeAsync never collects an
            // unset task.
            p.Work = Task.Run(() => Run(p));
        }
    }
    public void Packet(RtpPacketReceivedEventArgs args)
    {
        lock (_gate)
        {
            // Packets for unknown, stopped or disposed intervals are ignored and are not counted
            // as dropped.
            if (_disposed || args.CaptureId is null || !_pending.TryGetValue(args.CaptureId, out var p) || p.Stop is not null) return;
            // With FullMode Wait, TryWrite returns false instead of blocking when the interval's
            // channel is full.
            if (_queuedPackets >= _totalPacketCapacity || !p.Packets.Writer.TryWrite(args))
            {
                p.DroppedPackets++;
                // Logs only on the first drop; Run reports the total when the interval ends.
                if (p.DroppedPackets == 1)
                {
                    _logger.LogError("Static capture delivery packet limit reached for interval {CaptureId}; packets are being dropped (per-interval or shared queue limit)", args.CaptureId);
                }
            }
            else
                _queuedPackets++;
        }
    }
    public void Stop(PelvirelCallStoppedEventArgs args)
    {
        lock (_gate)
        {
            if (args.CaptureId is null || !_pending.TryGetValue(args.CaptureId, out var p) || p.Stop is not null) return;
            // Completing the writer lets Run's loop end once already queued packets are delivered.
            p.Stop = args; p.Packets.Writer.TryComplete();
        }
    }
    private async Task Run(Pending pending)
    {
        try
        {
            await _start(pending.Start).ConfigureAwait(false);
            await foreach (var p in pending.Packets.Reader.ReadAllAsync().ConfigureAwait(false))
            { lock (_gate) _queuedPackets--; _deliver(p); }
        }
        catch (Exception ex) { _logger.LogError(ex, "Static delivery failed for interval {CaptureId}", pending.Start.CaptureId); }
        finally
        {
            lock (_gate)
            {
                // When start or deliver threw, or disposal completed the channel, the stop
                // arguments fall back to MakeStop, and packets still queued are discarded and
                // returned to the shared count.
                pending.Stop ??= MakeStop(pending.Start); pending.Packets.Writer.TryComplete();
                while (pending.Packets.Reader.TryRead(out _)) _queuedPackets--;
                if (pending.DroppedPackets > 0)
                {
                    _logger.LogWarning("Static interval {CaptureId} ended with {DroppedPackets} packets dropped because a delivery packet queue limit was reached", pending.Start.CaptureId, pending.DroppedPackets);
                }
            }
            // Runs outside the lock so a slow stop callback does not block Packet or Start; its
            // failure is only logged.
            try { await _stop(pending.Stop ?? MakeStop(pending.Start)).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogError(ex, "Static cleanup failed for interval {CaptureId}", pending.Start.CaptureId); }
            // Removal happens after the stop callback, so the slot stays occupied until cleanup
            // ends.
            lock (_gate) _pending.Remove(pending.Start.CaptureId);
        }
    }
    public async ValueTask DisposeAsync()
    {
        Task[] work; lock (_gate)
        {
            // Setting _disposed makes Start throw, so the snapshot covers every task DisposeAsync
            // must await.
            _disposed = true; work = _pending.Values.Select(p => p.Work).ToArray();
            foreach (var p in _pending.Values) { p.Stop ??= MakeStop(p.Start); p.Packets.Writer.TryComplete(); }
        }
        await Task.WhenAll(work).ConfigureAwait(false);
    }
    /// <summary>
    /// Builds stop arguments for a zero-length interval whose StopTime equals StartTime.
    /// </summary>
    private static PelvirelCallStoppedEventArgs MakeStop(PelvirelCallStartedEventArgs start) => new()
    {
        CaptureId = start.CaptureId,
        SipToLrdiId = start.SipToLrdiId,
        PositionId = start.PositionId,
        StartTime = start.StartTime,
        StopTime = start.StartTime
    };
    private sealed class Pending
    {
        public Pending(PelvirelCallStartedEventArgs start, int capacity)
        { Start = start; Packets = Channel.CreateBounded<RtpPacketReceivedEventArgs>(new BoundedChannelOptions(capacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait }); }
        public PelvirelCallStartedEventArgs Start { get; }
        public Channel<RtpPacketReceivedEventArgs> Packets { get; }
        public PelvirelCallStoppedEventArgs? Stop;
        public Task Work = null!;
        public long DroppedPackets;
    }
}
