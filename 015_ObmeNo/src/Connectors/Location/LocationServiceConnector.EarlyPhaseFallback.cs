/*
 * Pushes a configured fallback location for a call after a delay, unless a real matched location
 * is delivered first. Scheduling stores one pending entry per call id in
 * _pendingEarlyPhaseFallbacks and starts a background task that waits, checks the per-call records
 * in _callsWithRealLocation, and then pushes a request built from configured coordinates. A real
 * push is bracketed by ObserveRealMatchedLocation beforehand and by
 * CompleteRealMatchedLocationObservation or RollbackRealMatchedLocationObservation afterwards, so
 * the fallback can wait on a push that is still in flight. Expired, timed-out, failed or
 * call-ended records are removed, and their completion is set to false so any waiter wakes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Autofac;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.Location;
using ObmeNo.Models.Realtime;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.Location
{
    public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
    {
        /// <summary>
        /// Returns without scheduling when the feature is off, the call id is blank, or an
        /// unexpired real location for the call is already delivered. Once the entry is added, it
        /// owns the lease and the token source, and the background task disposes both in its
        /// finally block.
        /// </summary>
        private void ScheduleEarlyPhaseFallback(TelephonyLifecycleEvent args)
        {
            var earlyPhase = _connectorConfig?.EarlyPhaseLocation;
            if (earlyPhase is null || !earlyPhase.Enabled)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(args.SolleViaCallId))
            {
                _logger.Warning("Skipping Early Phase Location scheduling because SolleViaCallId is missing");
                return;
            }

            var now = DateTimeOffset.UtcNow;
            PruneTrackedRealLocations(now);
            if (HasDeliveredRealLocation(args.SolleViaCallId, now))
            {
                _logger.Debug("Skipping Early Phase Location scheduling for call {SolleViaCallId}; real location already delivered", args.SolleViaCallId);
                return;
            }

            // Linking to the connector token means that a connector stop cancels the delay, as
            // does a per-call cancel.
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource!.Token);
            var deliveryLease = args.DeliveryContext.AcquireLease();
            var pending = new PendingEarlyPhaseFallback(
                args.SolleViaCallId,
                args.ReferenceCallId,
                args.PositionId?.ToString(CultureInfo.InvariantCulture),
                deliveryLease,
                earlyPhase,
                cancellationTokenSource);
            // A duplicate schedule for the same call keeps the first entry; nothing else would own
            // this event's lease or token source, so they are released here.
            if (!_pendingEarlyPhaseFallbacks.TryAdd(args.SolleViaCallId, pending))
            {
                deliveryLease.Dispose();
                cancellationTokenSource.Dispose();
                _logger.Debug("Early Phase Location already scheduled for call {SolleViaCallId}", args.SolleViaCallId);
                return;
            }

            _logger.Information("Scheduled Early Phase Location for call {SolleViaCallId} in {DelaySeconds}s",
                args.SolleViaCallId,
                earlyPhase.DelaySeconds);

            TrackBackgroundTask(SendEarlyPhaseFallbackAsync(pending));
        }

        /// <summary>
        /// Removing the entry first also makes the background task's identity check fail, so it
        /// will not send even if it gets past its delay.
        /// </summary>
        private void CancelEarlyPhaseFallback(string solleViaCallId, string reason)
        {
            if (string.IsNullOrWhiteSpace(solleViaCallId))
            {
                return;
            }

            if (_pendingEarlyPhaseFallbacks.TryRemove(solleViaCallId, out var pending))
            {
                try
                {
                    // The task's finally block may already have disposed this source after this
                    // entry was removed, which is why ObjectDisposedException is tolerated.
                    pending.CancellationTokenSource.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // The fallback task already finished and released its token source.
                }
                _logger.Debug("Canceled Early Phase Location for call {SolleViaCallId}: {Reason}", solleViaCallId, reason);
            }

            // Only the call-ended reason drops the tracked record; after a real delivery the
            // record is kept, so a later schedule for the call sees it as delivered.
            if (string.Equals(reason, "call ended", StringComparison.OrdinalIgnoreCase))
            {
                RemoveTrackedRealLocation(solleViaCallId);
            }
        }

        /// <summary>
        /// Returns null when tracking does not apply: the feature is off, the id is blank, or the
        /// request is the fallback itself, so fallback pushes never count as real. The loop retries
        /// whenever a concurrent change makes a read or add stale.
        /// </summary>
        private TrackedRealLocation? ObserveRealMatchedLocation(LocationRecordRequest request)
        {
            if (_connectorConfig?.EarlyPhaseLocation.Enabled != true
                || string.IsNullOrWhiteSpace(request.SolleViaCallId)
                || string.Equals(request.Source, EarlyPhaseLocationSource, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var now = DateTimeOffset.UtcNow;
            PruneTrackedRealLocations(now);

            while (true)
            {
                if (_callsWithRealLocation.TryGetValue(request.SolleViaCallId!, out var existingTracked))
                {
                    // Removal by key and value pair removes only this exact instance, never a
                    // newer record. Setting the completion to false wakes a waiting fallback, and
                    // the loop then reads the entry again.
                    if (IsTrackedRealLocationExpired(existingTracked.ObservedAt, now) || existingTracked.IsFailed)
                    {
                        _callsWithRealLocation.TryRemove(new KeyValuePair<string, TrackedRealLocation>(
                            request.SolleViaCallId!,
                            existingTracked));
                        existingTracked.DeliveryCompleted.TrySetResult(false);
                        continue;
                    }

                    // Null tells the caller that this push needs neither a complete nor a rollback
                    // call.
                    if (existingTracked.IsDelivered)
                    {
                        return null;
                    }

                    // When the record refuses another attempt, the entry is reread rather than
                    // trusted.
                    if (!existingTracked.TryAddDeliveryAttempt())
                    {
                        continue;
                    }

                    return existingTracked;
                }

                // ObservedAt is set to now, so the record expires one RealLocationTrackingTtl
                // after it is first seen; losing the add race retries the loop.
                var tracked = new TrackedRealLocation(now);
                if (!_callsWithRealLocation.TryAdd(request.SolleViaCallId!, tracked))
                {
                    continue;
                }

                return tracked;
            }
        }

        private void CompleteRealMatchedLocationObservation(LocationRecordRequest request, TrackedRealLocation? tracked)
        {
            if (tracked is null || string.IsNullOrWhiteSpace(request.SolleViaCallId))
            {
                return;
            }

            // The record is marked delivered before the fallback is cancelled, so a fallback that
            // wakes in between still sees the delivery.
            tracked.CompleteDelivery();
            CancelEarlyPhaseFallback(request.SolleViaCallId!, "real location delivered");
        }

        private void RollbackRealMatchedLocationObservation(LocationRecordRequest request, TrackedRealLocation? tracked)
        {
            if (tracked is null || string.IsNullOrWhiteSpace(request.SolleViaCallId))
            {
                return;
            }

            // The record is dropped only when the rollback reports true, and the pair match
            // prevents removing a replacement.
            if (tracked.RollbackDeliveryAttempt())
            {
                _callsWithRealLocation.TryRemove(new KeyValuePair<string, TrackedRealLocation>(
                    request.SolleViaCallId!,
                    tracked));
            }
        }

        private async Task SendEarlyPhaseFallbackAsync(PendingEarlyPhaseFallback pending)
        {
            try
            {
                // The delay is clamped to at least one second: a DelaySeconds of 0 or -5 waits 1s,
                // and 10 waits 10s.
                var delay = TimeSpan.FromSeconds(Math.Max(1, pending.Location.DelaySeconds));
                await Task.Delay(delay, pending.CancellationTokenSource.Token);

                var now = DateTimeOffset.UtcNow;
                PruneTrackedRealLocations(now);

                // An in-flight real push is awaited; a true result means a real location won, so
                // the fallback is suppressed.
                if (TryGetTrackedRealLocation(pending.SolleViaCallId, now, out var tracked) &&
                    await WaitForTrackedRealLocationAsync(pending.SolleViaCallId, tracked, pending.CancellationTokenSource.Token))
                {
                    _logger.Debug("Suppressing Early Phase Location for call {SolleViaCallId}; real location was delivered before Early Phase",
                        pending.SolleViaCallId);
                    return;
                }

                // The entry may have been cancelled or replaced by a newer schedule for the same
                // call; only the entry that is still registered sends.
                if (!_pendingEarlyPhaseFallbacks.TryGetValue(pending.SolleViaCallId, out var current) ||
                    !ReferenceEquals(current, pending))
                {
                    return;
                }

                if (!TryBuildEarlyPhaseLocationRequest(pending, out var request) || request is null)
                {
                    return;
                }

                // This rechecks for cancellation that may have arrived while the request was being
                // built, just before the push.
                pending.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                await PushProviderLocationAsync(request, pending.DeliveryLease, pending.CancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Call ended, real location arrived, or connector stopped before the delay elapsed.
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to send Early Phase Location for call {SolleViaCallId}", pending.SolleViaCallId);
            }
            finally
            {
                // Runs on every outcome; it removes only this task's own entry and releases the
                // lease and token source that the entry owned.
                RemovePendingEarlyPhaseFallback(pending);
                pending.DeliveryLease.Dispose();
                pending.CancellationTokenSource.Dispose();
            }
        }

        private void RemovePendingEarlyPhaseFallback(PendingEarlyPhaseFallback pending)
        {
            _pendingEarlyPhaseFallbacks.TryRemove(new KeyValuePair<string, PendingEarlyPhaseFallback>(
                pending.SolleViaCallId,
                pending));
        }

        /// <summary>
        /// A record whose push is still in progress counts as not delivered here.
        /// </summary>
        private bool HasDeliveredRealLocation(string solleViaCallId, DateTimeOffset now)
        {
            return TryGetTrackedRealLocation(solleViaCallId, now, out var tracked) && tracked.IsDelivered;
        }

        private bool TryGetTrackedRealLocation(
            string solleViaCallId,
            DateTimeOffset now,
            out TrackedRealLocation tracked)
        {
            // An expired record is treated as absent: it is removed and its completion is set to
            // false.
            if (!_callsWithRealLocation.TryGetValue(solleViaCallId, out tracked!))
            {
                return false;
            }

            if (!IsTrackedRealLocationExpired(tracked.ObservedAt, now))
            {
                return true;
            }

            _callsWithRealLocation.TryRemove(new KeyValuePair<string, TrackedRealLocation>(solleViaCallId, tracked));
            tracked.DeliveryCompleted.TrySetResult(false);
            return false;
        }

        private async Task<bool> WaitForTrackedRealLocationAsync(
            string solleViaCallId,
            TrackedRealLocation tracked,
            CancellationToken cancellationToken)
        {
            // When the outcome is already settled, it is reported without waiting.
            if (tracked.DeliveryCompleted.Task.IsCompleted)
            {
                return tracked.IsDelivered;
            }

            _logger.Debug("Deferring Early Phase Location for call {SolleViaCallId}; real location push is in progress", solleViaCallId);

            // If the token is cancelled, this delay task completes first; the check after WhenAny
            // then throws OperationCanceledException to the caller.
            var timeoutTask = Task.Delay(RealLocationDeliveryWaitTimeout, cancellationToken);
            var completedTask = await Task.WhenAny(tracked.DeliveryCompleted.Task, timeoutTask);
            if (completedTask == tracked.DeliveryCompleted.Task)
            {
                // The completion carries the delivery outcome: true when delivered, false when the
                // record was dropped.
                return await tracked.DeliveryCompleted.Task;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // After a timeout the stuck record is dropped and its completion set to false, so the
            // fallback proceeds and later waiters stop waiting.
            _callsWithRealLocation.TryRemove(new KeyValuePair<string, TrackedRealLocation>(solleViaCallId, tracked));
            tracked.DeliveryCompleted.TrySetResult(false);
            return false;
        }

        private void PruneTrackedRealLocations(DateTimeOffset now)
        {
            // ConcurrentDictionary allows removal during enumeration; pair removal leaves alone
            // any entry replaced since it was read.
            foreach (var item in _callsWithRealLocation)
            {
                if (IsTrackedRealLocationExpired(item.Value.ObservedAt, now))
                {
                    _callsWithRealLocation.TryRemove(new KeyValuePair<string, TrackedRealLocation>(item.Key, item.Value));
                    item.Value.DeliveryCompleted.TrySetResult(false);
                }
            }
        }

        private void RemoveTrackedRealLocation(string solleViaCallId)
        {
            if (_callsWithRealLocation.TryRemove(solleViaCallId, out var tracked))
            {
                tracked.DeliveryCompleted.TrySetResult(false);
            }
        }

        private static bool IsTrackedRealLocationExpired(DateTimeOffset observedAt, DateTimeOffset now)
        {
            // The comparison is strict, so a record exactly one TTL old is still valid.
            return now - observedAt > RealLocationTrackingTtl;
        }

        private bool TryBuildEarlyPhaseLocationRequest(
            PendingEarlyPhaseFallback pending,
            out LocationRecordRequest? request)
        {
            request = null;

            // Fails when either configured coordinate is not numeric; the error is logged inside
            // the parse helper.
            if (!TryParseConfiguredCoordinate(pending.Location.Latitude, "latitude", pending.SolleViaCallId, out var latitude) ||
                !TryParseConfiguredCoordinate(pending.Location.Longitude, "longitude", pending.SolleViaCallId, out var longitude))
            {
                return false;
            }

            // Timestamp is the send time, not the schedule time, and Source marks the request so
            // that real-location tracking ignores it.
            request = new LocationRecordRequest
            {
                SolleViaCallId = pending.SolleViaCallId,
                ReferenceCallId = pending.ReferenceCallId,
                Ani = null,
                Timestamp = DateTimeOffset.UtcNow,
                Address = pending.Location.Address,
                City = pending.Location.City,
                State = pending.Location.State,
                Latitude = latitude,
                Longitude = longitude,
                PositionId = pending.PositionId,
                Source = EarlyPhaseLocationSource,
                RawData = "Configured Early Phase Location"
            };
            return true;
        }

        private bool TryParseConfiguredCoordinate(
            string? value,
            string fieldName,
            string solleViaCallId,
            out double result)
        {
            // Invariant culture with float styles accepts "52.5" and "-1.2e1" but rejects "52,5";
            // a null value also fails.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            _logger.Error("Skipping Early Phase Location for call {SolleViaCallId}; configured {FieldName} is not numeric",
                solleViaCallId,
                fieldName);
            return false;
        }

        public bool IsIndexDiscoveryCaptureEnabled => _indexDiscoveryModeEnabled;
        /// <summary>
        /// Refuses only a request to enable when discovery mode is inactive; any other request
        /// returns true without changing state.
        /// </summary>
        public bool SetIndexDiscoveryCapture(bool enabled)
        {
            if (enabled && !_indexDiscoveryModeEnabled)
            {
                _logger.Warning("Ignoring request to view Index Discovery records — discovery mode is not active on the running connector");
                return false;
            }
            return true;
        }
        public void IndexDiscoveryHeartbeat()
        {
        }
    }
}
