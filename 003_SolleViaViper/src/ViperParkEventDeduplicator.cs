/*
 * Decides whether a park event has already been seen, grouping events by unique call ID and
 * tracking, for each connection, how far it has read into that call's list of events. IsDuplicate
 * builds a signature from the event's fields and compares it with the call's retained events that
 * the connection has not yet passed. On a match, the connection moves forward and the event is
 * reported as a duplicate. Otherwise the event takes the next global sequence number and is
 * stored. A global queue caps retained events across all calls, evicting the oldest first, and
 * Forget drops a connection's positions without touching stored events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolleVia.Sipy.Core.TCP;

namespace SolleVia.Viper
{
    /// <summary>
    /// Removes identical park observations seen from a connection and every peer with the same unique call identity.
    /// </summary>
    internal sealed class ViperParkEventDeduplicator
    {
        /// <summary>
        /// One history per unique call ID, compared ordinally, so IDs that differ only by case are
        /// separate calls.
        /// </summary>
        private readonly Dictionary<string, CallHistory> _calls =
            new Dictionary<string, CallHistory>(StringComparer.Ordinal);
        /// <summary>
        /// Holds one call ID for every retained event, in the order the events were stored. Its
        /// count is the global event total, and its head names the call that owns the oldest event.
        /// </summary>
        private readonly Queue<string> _order = new Queue<string>();
        private readonly int _maximumEvents;
        private readonly int _maximumConnectionsPerCall;
        /// <summary>
        /// Shared across all calls and increased on each stored event, so sequences inside any one
        /// call's queue are ascending.
        /// </summary>
        private long _nextSequence;

        /// <summary>
        /// Initializes a bounded deduplicator.
        /// </summary>
        public ViperParkEventDeduplicator(int maximumEvents, int maximumConnectionsPerCall)
        {
            _maximumEvents = maximumEvents;
            _maximumConnectionsPerCall = maximumConnectionsPerCall;
        }

        internal int RetainedEvents => _order.Count;

        internal int RetainedConnections(string uniqueCallId)
        {
            return _calls.TryGetValue(uniqueCallId, out CallHistory? call)
                ? call.Positions.Count
                : 0;
        }

        /// <summary>
        /// Determines whether a complete semantic event was already reported to this
        /// connection or to another connection carrying the same unique call ID.
        /// </summary>
        public bool IsDuplicate(
            TcpApplicationStreamConnection connection,
            ViperParkEvent parkEvent)
        {
            // The signature leaves out the unique call ID, which is already the dictionary key,
            // and the node address and capture time. The same event captured by different nodes or
            // at different moments therefore compares equal.
            EventSignature signature = new EventSignature(
                parkEvent.Kind,
                parkEvent.Operation,
                parkEvent.Status,
                parkEvent.TrunkChannel,
                parkEvent.RetrievingChannel,
                parkEvent.ParkSlot,
                parkEvent.Position,
                parkEvent.TrunkUniqueCallId,
                parkEvent.RemainingTimeSeconds);
            if (!_calls.TryGetValue(parkEvent.UniqueCallId, out CallHistory? call))
            {
                call = new CallHistory();
                _calls.Add(parkEvent.UniqueCallId, call);
            }

            // -1 means the connection has no position for this call yet, so every retained event
            // is a candidate.
            long consumed = call.Positions.GetValueOrDefault(connection, -1L);
            // Events are scanned oldest first and the first match wins; the connection then jumps
            // to that sequence, passing earlier ones. Example: a peer stores X as 0 and Y as 1.
            // This connection sends Y, matches 1 and moves to position 1. It then sends X, but
            // event 0 is now at or below its position, so X is stored as new event 2. A repeat on
            // the same connection is also stored anew, since its own event sits at its position.
            foreach (ReportedEvent reportedEvent in call.Events)
            {
                if (reportedEvent.Sequence <= consumed || reportedEvent.Signature != signature)
                {
                    continue;
                }

                call.Advance(connection, reportedEvent.Sequence, _maximumConnectionsPerCall);
                return true;
            }

            long sequence = _nextSequence++;
            call.Events.Enqueue(new ReportedEvent(sequence, signature));
            call.Advance(connection, sequence, _maximumConnectionsPerCall);
            _order.Enqueue(parkEvent.UniqueCallId);
            while (_order.Count > _maximumEvents)
            {
                // Events enter a call's queue in the same order their IDs enter _order, so the
                // dequeued ID's oldest event is the globally oldest one.
                EvictOldest(_order.Dequeue());
            }

            return false;
        }

        /// <summary>
        /// Releases per-connection replay positions. Retained events remain available to peers.
        /// </summary>
        public void Forget(TcpApplicationStreamConnection connection)
        {
            foreach (CallHistory call in _calls.Values)
            {
                call.Positions.Remove(connection);
            }
        }

        private void EvictOldest(string uniqueCallId)
        {
            CallHistory call = _calls[uniqueCallId];
            call.Events.Dequeue();
            // Removing an emptied call also drops all of its connection positions.
            if (call.Events.Count == 0)
            {
                _calls.Remove(uniqueCallId);
            }
        }

        private sealed class CallHistory
        {
            public Queue<ReportedEvent> Events { get; } = new Queue<ReportedEvent>();

            public Dictionary<TcpApplicationStreamConnection, long> Positions { get; } =
                new Dictionary<TcpApplicationStreamConnection, long>();

            public void Advance(
                TcpApplicationStreamConnection connection,
                long sequence,
                int maximumConnections)
            {
                // At the cap, a newcomer displaces the connection with the lowest position, which
                // is the one furthest behind. A connection already tracked just updates its
                // position.
                if (!Positions.ContainsKey(connection) && Positions.Count >= maximumConnections)
                {
                    Positions.Remove(Positions.MinBy(position => position.Value).Key);
                }

                Positions[connection] = sequence;
            }
        }

        /// <summary>
        /// Record structs give value equality, so the != in IsDuplicate compares every field, with
        /// strings compared by ordinal content.
        /// </summary>
        private readonly record struct ReportedEvent(long Sequence, EventSignature Signature);

        private readonly record struct EventSignature(
            ViperParkEventKind Kind,
            string? Operation,
            string? Status,
            string? TrunkChannel,
            string? RetrievingChannel,
            string? ParkSlot,
            string? Position,
            string? TrunkUniqueCallId,
            int? RemainingTimeSeconds);
    }
}
