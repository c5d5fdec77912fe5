/*
 * Links this location connector to the PRR location feeds of running SIPY connectors and forwards
 * their locations into a delivery queue. TryAdvanceSipyPrrSubscriptions subscribes to each ready
 * feed, plus the lifecycle capability with the same provider generation id. A repeating retry
 * timer runs it again until every candidate is subscribed. OnPrrLocationEvent turns each delivery
 * into LocationRecordRequests and enqueues them under a generation-and-call key. That key is
 * marked completed from the delivery's completion time or from a lifecycle Ended event. The
 * subscription list, candidate count, retry timer, stopped flag and queue reference are shared
 * under _sipyPrrLifecycleLock.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using ObmeNo.Core;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Models.Location;

namespace ObmeNo.Connectors.Location
{
    public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
    {
        /// <summary>
        /// Runs at first from its callers and afterwards from the retry timer's thread, so all of
        /// its work is done under the lifecycle lock.
        /// </summary>
        private void TryAdvanceSipyPrrSubscriptions()
        {
            lock (_sipyPrrLifecycleLock)
            {
                // Once UnsubscribeSipyPrrEvents has set the flag, a timer callback that is already
                // running returns here instead of subscribing again.
                if (_sipyPrrStopped) return;
                var allCandidates = GetTargetSipyCapabilities<ILocationPrrFeedCapability>(_connectorConfig);
                // Lifecycle capabilities are indexed by generation id, ignoring case; if two share
                // an id, the first is kept.
                var lifecycle = GetTargetSipyCapabilities<ITelephonyLifecycleCapability>(_connectorConfig)
                    .GroupBy(capability => capability.ProviderGenerationId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                // Stored so that the warning in ScheduleSipyPrrRetryLocked can report how many
                // connectors were expected.
                _sipyPrrCandidateCount = allCandidates.Count;
                var activeGenerationIds = allCandidates.Select(c => c.ProviderGenerationId).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Walks backwards so that RemoveAt does not shift entries the loop has not visited
                // yet.
                for (int i = _sipyPrrSubscriptions.Count - 1; i >= 0; i--)
                {
                    var subscription = _sipyPrrSubscriptions[i];
                    // A generation that is no longer among the candidates has its location and
                    // lifecycle subscriptions disposed and dropped.
                    if (!activeGenerationIds.Contains(subscription.GenerationId))
                    {
                        subscription.LocationSubscription.Dispose();
                        subscription.LifecycleSubscription?.Dispose();
                        _sipyPrrSubscriptions.RemoveAt(i);
                    }
                }
                if (allCandidates.Count == 0)
                {
                    _logger.Error("SipyPrr transport requires at least one running SIPY connector with Axon PRR dispatch enabled. Ensure the intended provider is active and selected in SIPY Connectors.");
                    ScheduleSipyPrrRetryLocked();
                    return;
                }

                var alreadySubscribed = _sipyPrrSubscriptions
                    .Select(subscription => subscription.GenerationId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Candidates whose feed is not ready yet are skipped here but still count in the
                // completion check below, so the retry keeps going.
                var newCandidates = allCandidates.Where(capability =>
                    capability.IsPrrFeedReady &&
                    !alreadySubscribed.Contains(capability.ProviderGenerationId)).ToList();
                foreach (var candidate in newCandidates)
                {
                    IDisposable? subscription = null;
                    IDisposable? lifecycleSubscription = null;
                    try
                    {
                        subscription = candidate.SubscribePrrLocation(OnPrrLocationEvent);
                        if (lifecycle.TryGetValue(candidate.ProviderGenerationId, out var lifecycleCapability))
                            lifecycleSubscription = lifecycleCapability.SubscribeLifecycle(OnPrrLifecycleEvent);
                        // From here the list owns both subscriptions; nulling the locals stops the
                        // catch block from disposing handles the list still holds.
                        _sipyPrrSubscriptions.Add((candidate.ProviderGenerationId, subscription, lifecycleSubscription));
                        subscription = null;
                        lifecycleSubscription = null;
                        _logger.Information("Subscribed to Axon PRR location events from SIPY connector '{ConnectorName}' ({SubscribedCount}/{TotalCount})",
                            candidate.ProviderName, _sipyPrrSubscriptions.Count, allCandidates.Count);
                    }
                    catch (Exception ex)
                    {
                        // Whatever was subscribed before the failure is released, and the
                        // candidate stays unsubscribed so a later pass tries it again.
                        lifecycleSubscription?.Dispose();
                        subscription?.Dispose();
                        _logger.Error(ex, "Failed to subscribe to Axon PRR events from SIPY connector '{ConnectorName}' generation '{ProviderGenerationId}'; will retry",
                            candidate.ProviderName, candidate.ProviderGenerationId);
                    }
                }

                var subscribedGenerationIds = _sipyPrrSubscriptions
                    .Select(subscription => subscription.GenerationId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // With three candidates and two subscribed, this is false and the retry timer
                // stays armed; it is stopped only when all three are in.
                if (allCandidates.All(capability => subscribedGenerationIds.Contains(capability.ProviderGenerationId)))
                {
                    _logger.Information("Location Service Connector started (SipyPrr mode, {Count} SIPY connector(s))", _sipyPrrSubscriptions.Count);
                    StopSipyPrrReadyRetryTimerLocked();
                }
                else
                {
                    ScheduleSipyPrrRetryLocked();
                }
            }
        }

        /// <summary>
        /// Expects the caller to hold the lifecycle lock. It creates at most one timer and does
        /// nothing while one is already running.
        /// </summary>
        private void ScheduleSipyPrrRetryLocked()
        {
            if (_sipyPrrReadyRetryTimer != null) return;
            _logger.Warning(
                "SipyPrr transport has {SubscribedCount}/{TotalCount} target SIPY connector(s) ready (requires Sipy:InProcess:MatchStrategy=tenantid or all). " +
                "Will keep checking every {IntervalSeconds}s - connector startup order is not guaranteed, so this is not necessarily a misconfiguration.",
                _sipyPrrSubscriptions.Count, _sipyPrrCandidateCount, SipyPrrReadyRetryInterval.TotalSeconds);
            // The timer repeats every interval and re-enters TryAdvanceSipyPrrSubscriptions, which
            // takes the same lock.
            _sipyPrrReadyRetryTimer = new Timer(_ => TryAdvanceSipyPrrSubscriptions(), null, SipyPrrReadyRetryInterval, SipyPrrReadyRetryInterval);
        }

        private void StopSipyPrrReadyRetryTimerLocked()
        {
            _sipyPrrReadyRetryTimer?.Dispose();
            _sipyPrrReadyRetryTimer = null;
        }

        private void UnsubscribeSipyPrrEvents()
        {
            Timer? timer;
            // The stopped flag is set and the timer is detached under the lock, so no new timer
            // can be scheduled after this point.
            lock (_sipyPrrLifecycleLock)
            {
                _sipyPrrStopped = true;
                timer = _sipyPrrReadyRetryTimer;
                _sipyPrrReadyRetryTimer = null;
            }

            // The timer is disposed outside the lock because its callback takes that lock, and
            // waiting inside it could deadlock.
            if (timer != null)
            {
                using var disposed = new ManualResetEvent(false);
                // Dispose(WaitHandle) signals once pending callbacks have finished; waiting lets
                // the subscriptions below be cleared without a callback still in progress.
                if (timer.Dispose(disposed)) disposed.WaitOne();
            }

            // Disposes every remaining subscription and resets the count, leaving the list empty.
            lock (_sipyPrrLifecycleLock)
            {
                foreach (var (_, locationSubscription, lifecycleSubscription) in _sipyPrrSubscriptions)
                {
                    locationSubscription.Dispose();
                    lifecycleSubscription?.Dispose();
                }
                _sipyPrrSubscriptions.Clear();
                _sipyPrrCandidateCount = 0;
            }
        }

        private async Task StopSipyPrrDeliveryQueueAsync()
        {
            PrrLocationDeliveryQueue? queue;
            // The queue is detached under the lock and disposed outside it, so later deliveries
            // see null and are dropped.
            lock (_sipyPrrLifecycleLock)
            {
                queue = _sipyPrrDeliveryQueue;
                _sipyPrrDeliveryQueue = null;
            }
            if (queue is not null) await queue.DisposeAsync().ConfigureAwait(false);
        }

        private void OnPrrLocationEvent(ILocationPrrDelivery delivery)
        {
            // Deliveries that arrive once background work is no longer accepted are dropped.
            using var producer = TryEnterBackgroundWorkProducer();
            if (producer is null) return;
            // Read once into a local, so a concurrent stop cannot swap the queue partway through
            // this delivery.
            var queue = _sipyPrrDeliveryQueue;
            if (queue is null) return;

            var context = delivery.Context;
            if (delivery.IsLocationBlocked)
            {
                _logger.Debug("[SipyPrr] Location discarded for a discard-list call (CaptureId={CaptureId})", context.CaptureId);
                return;
            }

            // The call part of the key falls back from CaptureId to CallId to XCallId, and to an
            // empty string if all three are null.
            var key = new PrrLocationQueueKey(delivery.ProviderGenerationId, context.CaptureId ?? context.CallId ?? context.XCallId ?? string.Empty);
            foreach (var location in delivery.Locations)
            {
                DateTimeOffset timestamp;
                if (location.TimestampMilliseconds is { } milliseconds)
                {
                    // A timestamp outside the accepted range skips only this location; the rest of
                    // the delivery is still enqueued.
                    if (milliseconds < MinValidUnixMs || milliseconds > MaxValidUnixMs)
                    {
                        _logger.Warning("[SipyPrr] Skipping location with out-of-range timestamp {Timestamp} (CaptureId={CaptureId})", milliseconds, context.CaptureId);
                        continue;
                    }

                    timestamp = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
                }
                else
                {
                    // A location with no timestamp is stamped with the time it was received.
                    timestamp = DateTimeOffset.UtcNow;
                }

                var request = new LocationRecordRequest
                {
                    SolleViaCallId = context.SolleViaCallId,
                    ReferenceCallId = context.CallId,
                    Ani = context.Ani,
                    Timestamp = timestamp,
                    Address = NormalizeWhitespace(location.FormattedAddress ?? location.Street),
                    City = NormalizeWhitespace(location.City),
                    State = NormalizeWhitespace(location.State),
                    PostalCode = NormalizeWhitespace(location.PostalCode),
                    Latitude = location.Latitude,
                    Longitude = location.Longitude,
                    PositionId = context.PositionId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Source = PrrLocationSource,
                    RawData = location.AuditJson
                };
                queue.Enqueue(key, request, delivery.DeliveryContext);
            }

            // The key is marked completed only after all of its locations have been enqueued.
            if (context.CompletedAtUtc is { } completedAtUtc)
            {
                queue.MarkCompleted(key, completedAtUtc);
            }
        }

        /// <summary>The queue's delivery callback: one attempt through a fresh lease of the provider generation.</summary>
        private async Task<PrrLocationDeliveryOutcome> PushPrrLocationAsync(PrrLocationQueueItem item, CancellationToken cancellationToken)
        {
            // Each attempt acquires its own lease from the delivery context, and the lease is
            // released when the attempt ends.
            using var lease = item.DeliveryContext.AcquireLease();
            var outcome = await PushProviderLocationAsync(item.Request, lease, cancellationToken).ConfigureAwait(false);
            // Any outcome other than Delivered or PermanentFailure is reported as retryable.
            return outcome switch
            {
                ConnectorLocationDeliveryOutcome.Delivered => PrrLocationDeliveryOutcome.Delivered,
                ConnectorLocationDeliveryOutcome.PermanentFailure => PrrLocationDeliveryOutcome.PermanentFailure,
                _ => PrrLocationDeliveryOutcome.RetryableFailure
            };
        }

        private void OnPrrLifecycleEvent(TelephonyLifecycleEvent evt)
        {
            using var producer = TryEnterBackgroundWorkProducer();
            if (producer is null) return;
            // Only Ended events affect the queue; every other kind is ignored.
            if (evt.Kind != TelephonyLifecycleEventKind.Ended) return;
            // The key is built from CaptureId alone, so it only matches queue items whose location
            // key was also taken from CaptureId.
            _sipyPrrDeliveryQueue?.MarkCompleted(
                new PrrLocationQueueKey(evt.ProviderGenerationId, evt.CaptureId),
                evt.OccurredAtUtc);
        }
    }
}
