/*
 * Holds two features of the location connector: a bounded, deduplicated buffer of raw payloads
 * captured while index discovery is on, and mock location generation driven by telephony lifecycle
 * events. Discovery capture adds hex records only while the mode is enabled, and reads return
 * copies ordered newest first. Starting mock generation stores the options and subscribes to each
 * target lifecycle capability. A Created event starts a per-call loop, kept in _mockLoops under
 * its call id, that pushes generated locations until the call ends, the registry runs dry or the
 * connector cancels. StopMockGeneration tears all of this down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Location.Core.Generation;
using SolleVia.Location.Core.Models;
using ObmeNo.Core;
using ObmeNo.Models.Location;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Location connector with dynamic TCP, serial, file watcher, and mock-generated transport support.
/// </summary>
public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
{
    /// <summary>
    /// Copies the buffer into new DTOs under the lock, sorted by ReceivedAt descending, so callers
    /// never touch the live list.
    /// </summary>
    public List<CapturedLocationRecordDto> GetCapturedIndexDiscoveryRecords()
    {
        lock (_indexDiscoveryLock)
        {
            return _indexDiscoveryBuffer
                .OrderByDescending(r => r.ReceivedAt)
                .Select(r => new CapturedLocationRecordDto(r.Hex, r.ByteLength, r.ReceivedAt, r.Source))
                .ToList();
        }
    }

    internal void ApplyIndexDiscoveryConfiguration(bool enabled)
    {
        lock (_indexDiscoveryLock)
        {
            _indexDiscoveryModeEnabled = enabled;
            // Turning the mode off empties the buffer, so a later re-enable starts with no stale
            // records.
            if (!enabled)
            {
                _indexDiscoveryBuffer.Clear();
            }
        }
    }

    internal void CaptureForIndexDiscovery(ReadOnlySpan<byte> rawData, string source, DateTimeOffset receivedAt)
    {
        // This unlocked check is only a fast exit; the mode is checked again under the lock
        // because it can be switched off in between, which would otherwise add a record after the
        // clear.
        if (!_indexDiscoveryModeEnabled)
        {
            return;
        }

        // The hex string is built before locking to keep the locked section short; a null source
        // is stored as "unknown".
        var record = new CapturedIndexDiscoveryRecord(
            Hex: Convert.ToHexString(rawData),
            ByteLength: rawData.Length,
            ReceivedAt: receivedAt,
            Source: source ?? "unknown");

        lock (_indexDiscoveryLock)
        {
            if (!_indexDiscoveryModeEnabled)
            {
                return;
            }

            // Duplicates are found by exact ordinal hex match with a linear scan, and the first
            // arrival keeps its timestamp.
            if (_indexDiscoveryBuffer.Any(r => string.Equals(r.Hex, record.Hex, StringComparison.Ordinal)))
            {
                return;
            }

            if (_indexDiscoveryBuffer.Count < IndexDiscoveryBufferCapacity)
            {
                _indexDiscoveryBuffer.Add(record);
            }
            else
            {
                // When full, the entry with the earliest ReceivedAt is overwritten, with ties
                // going to the lowest index; for times 10, 5, 7 the entry at index 1 is replaced,
                // even when the new record is older still.
                var minIndex = 0;
                for (var i = 1; i < _indexDiscoveryBuffer.Count; i++)
                {
                    if (_indexDiscoveryBuffer[i].ReceivedAt < _indexDiscoveryBuffer[minIndex].ReceivedAt)
                    {
                        minIndex = i;
                    }
                }

                _indexDiscoveryBuffer[minIndex] = record;
            }
        }
    }

    private void StartMockGeneration(LocationConnectorConfig config)
    {
        // Stopping first drops any previous subscriptions and loops, so a restart never leaves two
        // sets running.
        StopMockGeneration();
        _mockLocationConfig = config.MockLocation;
        // Only City, State and Address fall back to defaults when null; the numeric settings are
        // copied as given.
        var defaults = new MockLocationOptions();
        _mockLocationOptions = new MockLocationOptions
        {
            OriginLatitude = config.MockLocation.OriginLatitude,
            OriginLongitude = config.MockLocation.OriginLongitude,
            MaxStepMeters = config.MockLocation.MaxStepMeters,
            MaxDriftMeters = config.MockLocation.MaxDriftMeters,
            City = config.MockLocation.City ?? defaults.City,
            State = config.MockLocation.State ?? defaults.State,
            Address = config.MockLocation.Address ?? defaults.Address
        }; _mockActive = true;
        // _mockActive must already be true here, because ReconcileMockSubscriptions returns at
        // once when it is false.
        ReconcileMockSubscriptions(config);

        // With no subscriptions, mock mode stays active; a later reconcile can still add
        // subscriptions.
        if (_mockSubscriptions.Count == 0)
        {
            _logger.Warning("Mock location generation is enabled but no SIPY connectors are available for call lifecycle events");
            return;
        }

        _logger.Information("Mock location generation enabled: interval={IntervalSeconds}s, origin=({Lat:F4},{Lon:F4}), maxStep={Step}m, maxDrift={Drift}m",
            config.MockLocation.IntervalSeconds,
            config.MockLocation.OriginLatitude,
            config.MockLocation.OriginLongitude,
            config.MockLocation.MaxStepMeters,
            config.MockLocation.MaxDriftMeters);
    }

    /// <summary>
    /// Matches existing subscriptions against the target capabilities by ProviderGenerationId,
    /// ignoring case: stale ids are disposed and new ones subscribed.
    /// </summary>
    private void ReconcileMockSubscriptions(LocationConnectorConfig config)
    {
        lock (_mockSubscriptionLock)
        {
            if (!_mockActive)
                return;

            var targetCapabilities = GetTargetSipyCapabilities<ITelephonyLifecycleCapability>(config);

            var candidateIds = targetCapabilities
                .Select(static capability => capability.ProviderGenerationId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The keys are copied with ToArray because removing from the dictionary while
            // enumerating it would throw.
            foreach (var providerGenerationId in _mockSubscriptions.Keys.Where(id => !candidateIds.Contains(id)).ToArray())
            {
                _mockSubscriptions[providerGenerationId].Dispose();
                _mockSubscriptions.Remove(providerGenerationId);
            }

            foreach (var capability in targetCapabilities)
            {
                if (_mockSubscriptions.ContainsKey(capability.ProviderGenerationId))
                    continue;

                IDisposable? subscription = null;
                try
                {
                    subscription = capability.SubscribeLifecycle(evt =>
                    {
                        // When no lease is returned, the event is dropped; the lease is disposed
                        // when the handler returns.
                        using var lease = TryEnterBackgroundWorkProducer();
                        if (lease is null)
                            return;

                        if (evt.Kind == TelephonyLifecycleEventKind.Created)
                        {
                            OnMockCallCreated(evt);
                            return;
                        }

                        // Any event kind other than Created (the backend call was created) is handled as a call end.
                        OnMockCallEnded(evt);
                    });

                    _mockSubscriptions.Add(capability.ProviderGenerationId, subscription);
                    // Clearing the local after Add hands ownership to the dictionary, so the catch
                    // block cannot dispose a subscription that is still stored.
                    subscription = null;
                    _logger.Information("Subscribed to SIPY lifecycle events for mock location generation from connector '{ConnectorName}'", capability.ProviderName);
                }
                catch (Exception ex)
                {
                    // A failed subscribe adds no entry, so the next reconcile tries that
                    // capability again.
                    subscription?.Dispose();
                    _logger.Error(ex,
                        "Failed to subscribe to SIPY lifecycle events for mock location generation from connector '{ConnectorName}' generation '{ProviderGenerationId}'; waiting for capability changes",
                        capability.ProviderName,
                        capability.ProviderGenerationId);
                }
            }
        }
    }

    private void StopMockGeneration()
    {
        // The flag is cleared before the lock so a concurrent reconcile or Created handler sees
        // mock mode as off.
        _mockActive = false;
        _mockLocationOptions = null;
        _mockLocationConfig = null; lock (_mockSubscriptionLock)
        {
            foreach (var subscription in _mockSubscriptions.Values)
                subscription.Dispose();

            _mockSubscriptions.Clear();
        }

        // Loops dispose their own token sources in finally, so Cancel may meet a disposed source,
        // which is ignored.
        foreach (var (_, loopCts) in _mockLoops)
        {
            try { loopCts.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        _mockLoops.Clear();
        _mockRegistry.StopAll();
    }

    private void OnMockCallCreated(TelephonyLifecycleEvent args)
    {
        if (_cancellationTokenSource.IsCancellationRequested || !_mockActive)
            return;

        var callId = args.SolleViaCallId;
        if (string.IsNullOrWhiteSpace(callId))
        {
            _logger.Warning("Skipping mock location loop; SolleViaCallId is missing from BackendCallCreated event");
            return;
        }

        // Local copies guard against StopMockGeneration nulling these fields while the handler
        // runs.
        var activeOptions = _mockLocationOptions;
        var mockConfig = _mockLocationConfig;
        if (activeOptions is null || mockConfig is null)
            return;

        // A second Created event for the same call id cancels the old loop before starting a new
        // one.
        if (_mockLoops.TryRemove(callId, out var existing))
        {
            try { existing.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        // The seed comes from the string hash, which .NET randomizes per process, so the same call
        // id gets a different seed on each run.
        var seed = callId.GetHashCode(StringComparison.Ordinal);
        _mockRegistry.Start(callId, seed, activeOptions);

        // Linking to the connector token means shutdown cancels every call loop.
        var loopCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token);
        _mockLoops[callId] = loopCts;

        // If StopMockGeneration ran after this loop was registered, it may have missed the entry;
        // the pair-based TryRemove deletes it only if it still maps to this token source.
        if (!_mockActive)
        {
            _mockLoops.TryRemove(new KeyValuePair<string, CancellationTokenSource>(callId, loopCts));
            try { loopCts.Cancel(); } catch (ObjectDisposedException) { }
            loopCts.Dispose();
            return;
        }

        _logger.Information("Starting mock location loop for call {SolleViaCallId} (connector '{ConnectorName}', interval={IntervalSeconds}s)",
            callId, args.ProviderName, mockConfig.IntervalSeconds);

        // The lease's ownership passes to RunMockLoopAsync, which disposes it in finally.
        var deliveryLease = args.DeliveryContext.AcquireLease();
        TrackBackgroundTask(RunMockLoopAsync(
            callId,
            args.ReferenceCallId,
            deliveryLease,
            mockConfig,
            loopCts));
    }

    private void OnMockCallEnded(TelephonyLifecycleEvent args)
    {
        if (string.IsNullOrWhiteSpace(args.SolleViaCallId))
            return;

        // Only cancellation happens here; the loop itself removes and disposes its token source.
        if (_mockLoops.TryRemove(args.SolleViaCallId, out var cts))
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        // The registry is stopped even when no loop was found for the call.
        _mockRegistry.Stop(args.SolleViaCallId);
        _logger.Debug("Stopped mock location loop for call {SolleViaCallId}", args.SolleViaCallId);
    }

    private async Task RunMockLoopAsync(
        string solleViaCallId,
        string? referenceCallId,
        ILocationProviderDeliveryLease deliveryLease,
        MockLocationConfig mockConfig,
        CancellationTokenSource cts)
    {
        // IntervalSeconds of zero or below is raised to one second.
        var interval = TimeSpan.FromSeconds(Math.Max(1, mockConfig.IntervalSeconds));
        try
        {
            while (!cts.Token.IsCancellationRequested)
            {
                cts.Token.ThrowIfCancellationRequested();
                var locationData = _mockRegistry.Next(solleViaCallId);
                // A null result from the registry ends the loop normally, without logging an
                // error.
                if (locationData is null)
                    break;
                var request = BuildMockRequest(solleViaCallId, referenceCallId, locationData);
                await PushProviderLocationAsync(request, deliveryLease, cts.Token);
                await Task.Delay(interval, cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown / call-end
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Mock location loop failed for call {SolleViaCallId}", solleViaCallId);
        }
        finally
        {
            // Removal is conditional on the pair so a newer loop registered for the same call id
            // stays in place.
            _mockLoops.TryRemove(new KeyValuePair<string, CancellationTokenSource>(solleViaCallId, cts));
            deliveryLease.Dispose();
            cts.Dispose();
        }
    }
}
