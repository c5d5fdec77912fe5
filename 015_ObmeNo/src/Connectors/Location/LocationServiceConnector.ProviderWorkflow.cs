/*
 * Runs the connector's delivery path and its supporting runtime work: a silence watchdog for
 * serial transport, logging of transport errors, two ways of pushing a location record to the
 * backend, log-masking helpers, and the SIPY lifecycle subscriptions that drive Early Phase
 * Location fallbacks. Both push methods call ObserveRealMatchedLocation before sending. They then
 * call Complete only after a confirmed delivery, and Rollback on a failed outcome, an exception or
 * a cancellation. Early-phase subscriptions live in a dictionary keyed by provider generation id
 * and are guarded by _earlyPhaseLifecycleLock and the _earlyPhaseSubscriptionsActive flag.
 * Subscribe sets the flag and then reconciles, Reconcile matches the dictionary to the current
 * capabilities, and Unsubscribe clears the flag and disposes everything.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Core;
using ObmeNo.Models.Location;
using Microsoft.Extensions.DependencyInjection;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector
{
    /// <summary>
    /// Only serial transport gets a watchdog; other transport types return with no timer. The timer
    /// first fires after ten minutes and then every ten minutes, with the serial port name as its
    /// state.
    /// </summary>
    private void StartDataSilenceWatchdog(LocationConnectorConfig config)
    {
        if (!string.Equals(config.TransportType, TransportTypeSerial, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Resetting the timestamp here makes the first check measure from startup rather than from
        // an older value.
        _lastDataReceivedAt = DateTime.UtcNow;
        var interval = TimeSpan.FromMinutes(10);
        _dataSilenceWatchdog = new Timer(CheckSerialDataSilence, config.SerialPort, interval, interval);
    }

    /// <summary>
    /// Timer callback that compares the time since _lastDataReceivedAt with
    /// SerialDataSilenceThresholdMinutes and only logs. It warns again on each tick while the gap
    /// stays at or above the threshold and never stops the timer.
    /// </summary>
    private void CheckSerialDataSilence(object? state)
    {
        try
        {
            // A missing or non-string state is logged as "?" rather than failing the check.
            var port = state as string ?? "?";
            var elapsed = DateTime.UtcNow - _lastDataReceivedAt;
            if (elapsed.TotalMinutes >= SerialDataSilenceThresholdMinutes)
            {
                _logger.Warning(
                    "Serial transport on {Port} has been open {ElapsedMinutes:F0} min with no data received",
                    port,
                    elapsed.TotalMinutes);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught here because the callback runs on a timer thread, where
            // nothing else would catch them.
            _logger.Warning(ex, "Data silence watchdog check failed");
        }
    }

    /// <summary>
    /// Picks the log level from IsRecoverable: Warning for recoverable errors and Error otherwise,
    /// attaching the exception when there is one. It only logs and takes no recovery action.
    /// </summary>
    private void OnTransportError(object? sender, SolleVia.Location.Core.Transport.TransportErrorEventArgs e)
    {
        if (e.IsRecoverable)
        {
            if (e.Exception is not null)
            {
                _logger.Warning(e.Exception, "Recoverable transport error: {Message}", e.EffectiveMessage);
            }
            else
            {
                _logger.Warning("Recoverable transport error: {Message}", e.EffectiveMessage);
            }
        }
        else if (e.Exception is not null)
        {
            _logger.Error(e.Exception, "Non-recoverable transport error: {Message}", e.EffectiveMessage);
        }
        else
        {
            _logger.Error("Non-recoverable transport error: {Message}", e.EffectiveMessage);
        }
    }

    /// <summary>
    /// Sends through AppConnectService, resolved from the connector's scope, with the configured
    /// token. It returns true only after the push completes. Every failure, including cancellation
    /// and a missing service or token, returns false instead of throwing.
    /// </summary>
    private async Task<bool> PushToBackendAsync(LocationRecordRequest request, CancellationToken cancellationToken = default)
    {
        TrackedRealLocation? trackedRealLocation = null;
        try
        {
            // A default token cannot be cancelled, so in that case the connector's own shutdown
            // token is used instead.
            var ct = cancellationToken.CanBeCanceled ? cancellationToken : _cancellationTokenSource.Token;
            var appConnectService = _scope?.ServiceProvider.GetService<AppConnectService>();
            
            if (appConnectService == null)
            {
                _logger.Error("AppConnectService not available, cannot push location record");
                return false;
            }

            var token = Configuration?.Token;
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.Error("Connector token not available, cannot push location record");
                return false;
            }

            // A request that is already cancelled fails here, before any observation is recorded,
            // so the later rollback receives null.
            ct.ThrowIfCancellationRequested();
            // The tracked entry is kept so that Complete or Rollback acts on the same observation
            // this call created.
            trackedRealLocation = ObserveRealMatchedLocation(request);
            
            await appConnectService.PushLocationRecordAsync(token, request, ct);
            CompleteRealMatchedLocationObservation(request, trackedRealLocation);
            _logger.Information("Pushed location record to backend: ANI={Ani}, Matched={Matched}", 
                Redact(request.Ani), request.SolleViaCallId != null);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is swallowed and reported as false, unlike PushProviderLocationAsync,
            // which rethrows it.
            RollbackRealMatchedLocationObservation(request, trackedRealLocation);
            return false;
        }
        catch (Exception ex)
        {
            RollbackRealMatchedLocationObservation(request, trackedRealLocation);
            _logger.Error(ex, "Failed to push location record to backend for ANI={Ani}", Redact(request.Ani));
            return false;
        }
    }

    /// <summary>
    /// Delivers through a provider-scoped lease instead of AppConnectService and returns the
    /// lease's outcome. Any outcome other than Delivered rolls the observation back. Cancellation
    /// propagates to the caller, and other exceptions become RetryableFailure.
    /// </summary>
    private async Task<ConnectorLocationDeliveryOutcome> PushProviderLocationAsync(
        LocationRecordRequest request,
        ILocationProviderDeliveryLease deliveryLease,
        CancellationToken cancellationToken = default)
    {
        TrackedRealLocation? trackedRealLocation = null;
        try
        {
            var ct = cancellationToken.CanBeCanceled ? cancellationToken : _cancellationTokenSource.Token;
            ct.ThrowIfCancellationRequested();
            trackedRealLocation = ObserveRealMatchedLocation(request);

            var outcome = await deliveryLease.DeliverLocationAsync(ToConnectorLocationRecord(request), ct).ConfigureAwait(false);
            if (outcome == ConnectorLocationDeliveryOutcome.Delivered)
            {
                CompleteRealMatchedLocationObservation(request, trackedRealLocation);
                _logger.Information(
                    "Pushed provider-scoped location record to backend: ANI={Ani}, Matched={Matched}",
                    Redact(request.Ani), request.SolleViaCallId != null);
            }
            else
            {
                RollbackRealMatchedLocationObservation(request, trackedRealLocation);
            }

            return outcome;
        }
        catch (OperationCanceledException)
        {
            RollbackRealMatchedLocationObservation(request, trackedRealLocation);
            throw;
        }
        catch (Exception ex)
        {
            RollbackRealMatchedLocationObservation(request, trackedRealLocation);
            _logger.Error(ex, "Failed to deliver provider-scoped location record for ANI={Ani}", Redact(request.Ani));
            // Unexpected exceptions are reported as retryable, so the caller can try the delivery
            // again rather than drop it.
            return ConnectorLocationDeliveryOutcome.RetryableFailure;
        }
    }

    /// <summary>
    /// Copies the request field by field. LocationConfig becomes a JSON string using default
    /// System.Text.Json options, and a null config stays null.
    /// </summary>
    private static ConnectorLocationRecord ToConnectorLocationRecord(LocationRecordRequest request)
    {
        return new ConnectorLocationRecord
        {
            SolleViaCallId = request.SolleViaCallId,
            ReferenceCallId = request.ReferenceCallId,
            Ani = request.Ani,
            Timestamp = request.Timestamp,
            Address = request.Address,
            City = request.City,
            State = request.State,
            PostalCode = request.PostalCode,
            Latitude = request.Latitude,
            Longitude = request.Longitude,
            AccuracyMeters = request.AccuracyMeters,
            Carrier = request.Carrier,
            ClassOfService = request.ClassOfService,
            PsapId = request.PsapId,
            PositionId = request.PositionId,
            Source = request.Source,
            Esrn = request.Esrn,
            RawData = request.RawData,
            LocationConfigJson = request.LocationConfig == null
                ? null
                : System.Text.Json.JsonSerializer.Serialize(request.LocationConfig)
        };
    }

    /// <summary>
    /// Trims the value and collapses every run of whitespace into one space. For example, "  12
    /// Main\tSt " becomes "12 Main St". Null or blank input returns null.
    /// </summary>
    private static string? NormalizeWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"\s+", " ");
    }

    /// <summary>
    /// Masks all but the last two characters, so "5551234" becomes "*****34". Values of one or two
    /// characters are fully masked, and null or empty values log as the text "null".
    /// </summary>
    private static string Redact(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "null";
        }

        if (value.Length <= 2)
        {
            return new string('*', value.Length);
        }

        return new string('*', value.Length - 2) + value[^2..];
    }

    /// <summary>
    /// Uses the same masking on the coordinate's ToString text, so -73.9857 becomes "******57".
    /// Unlike Redact, a missing value returns null.
    /// </summary>
    private static string? RedactCoordinate(double? value)
    {
        if (!value.HasValue)
        {
            return null;
        }

        var text = value.Value.ToString();
        if (text.Length <= 2)
        {
            return new string('*', text.Length);
        }

        return new string('*', text.Length - 2) + text[^2..];
    }

    /// <summary>
    /// Existing subscriptions are always torn down first, so calling this again with a new config
    /// cannot leave stale handlers behind. When the feature is disabled, the connector stays
    /// unsubscribed.
    /// </summary>
    private void SubscribeEarlyPhaseLifecycleEvents(LocationConnectorConfig config)
    {
        UnsubscribeEarlyPhaseLifecycleEvents();

        if (!config.EarlyPhaseLocation.Enabled)
        {
            return;
        }

        // The flag must be set before reconciling, because Reconcile returns early while it is
        // false.
        lock (_earlyPhaseLifecycleLock)
        {
            _earlyPhaseSubscriptionsActive = true;
        }

        ReconcileEarlyPhaseLifecycleSubscriptions(config);
        // The count was written by the reconcile pass just above; zero means no capability could
        // be subscribed.
        if (_earlyPhaseLifecycleSubscriptionCount == 0)
        {
            _logger.Warning("Early Phase Location is enabled but no SIPY connectors are available for lifecycle events");
        }
    }

    /// <summary>
    /// Makes the subscriptions match the current target capabilities, with ids compared
    /// case-insensitively. It disposes generations that are no longer offered, subscribes new ones
    /// and leaves existing ones alone. The whole pass holds the lock so it cannot interleave with
    /// Unsubscribe.
    /// </summary>
    private void ReconcileEarlyPhaseLifecycleSubscriptions(LocationConnectorConfig config)
    {
        lock (_earlyPhaseLifecycleLock)
        {
            if (!_earlyPhaseSubscriptionsActive)
            {
                return;
            }

            var capabilities = GetTargetSipyCapabilities<ITelephonyLifecycleCapability>(config);
            var candidateIds = capabilities
                .Select(capability => capability.ProviderGenerationId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // ToArray takes a snapshot of the keys because entries are removed from the dictionary
            // inside the loop.
            foreach (var connectorId in _earlyPhaseSubscriptions.Keys
                         .Where(id => !candidateIds.Contains(id))
                         .ToArray())
            {
                _earlyPhaseSubscriptions[connectorId].Dispose();
                _earlyPhaseSubscriptions.Remove(connectorId);
            }

            foreach (var capability in capabilities)
            {
                // Generations that are already subscribed are skipped, so no second handler is
                // attached to them.
                if (_earlyPhaseSubscriptions.ContainsKey(capability.ProviderGenerationId))
                {
                    continue;
                }
                IDisposable? subscription = null;
                try
                {
                    subscription = capability.SubscribeLifecycle(evt =>
                    {
                        // When TryEnterBackgroundWorkProducer returns null, the event is dropped.
                        // Otherwise the handle is disposed when the handler returns.
                        using var backgroundWork = TryEnterBackgroundWorkProducer();
                        if (backgroundWork is null) return;
                        // Only Created (the SIPY connector creates the backend call once the
                        // call is answered and its media starts) schedules a fallback; every other
                        // event kind is treated as the end of the call and cancels it.
                        if (evt.Kind == TelephonyLifecycleEventKind.Created)
                        {
                            ScheduleEarlyPhaseFallback(evt);
                        }
                        else
                        {
                            CancelEarlyPhaseFallback(evt.SolleViaCallId, "call ended");
                        }
                    });
                    _earlyPhaseSubscriptions.Add(capability.ProviderGenerationId, subscription);
                    // Clearing the local after the dictionary takes ownership stops the catch
                    // block from disposing a subscription that is still stored.
                    subscription = null;
                    _logger.Information("Subscribed to SIPY lifecycle events for Early Phase Location from connector '{ConnectorName}'", capability.ProviderName);
                }
                catch (Exception ex)
                {
                    // A failed generation is not stored, so a later reconcile will try to
                    // subscribe it again.
                    subscription?.Dispose();
                    _logger.Error(ex, "Failed to subscribe to SIPY lifecycle events for Early Phase Location from connector '{ConnectorName}' generation '{ProviderGenerationId}'; waiting for capability changes", capability.ProviderName, capability.ProviderGenerationId);
                }
            }

            // The count mirrors the dictionary so SubscribeEarlyPhaseLifecycleEvents can check it
            // after reconciling.
            _earlyPhaseLifecycleSubscriptionCount = _earlyPhaseSubscriptions.Count;
        }
    }

    private void UnsubscribeEarlyPhaseLifecycleEvents()
    {
        lock (_earlyPhaseLifecycleLock)
        {
            // Clearing the flag first makes any later reconcile return early until Subscribe runs
            // again.
            _earlyPhaseSubscriptionsActive = false;

            foreach (var subscription in _earlyPhaseSubscriptions.Values)
            {
                subscription.Dispose();
            }

            _earlyPhaseSubscriptions.Clear();
            _earlyPhaseLifecycleSubscriptionCount = 0;
        }
    }

    /// <summary>
    /// Cancels each pending fallback with the given reason, then forgets every call recorded as
    /// having a real location.
    /// </summary>
    private void CancelAllEarlyPhaseFallbacks(string reason)
    {
        foreach (var solleViaCallId in _pendingEarlyPhaseFallbacks.Keys)
        {
            CancelEarlyPhaseFallback(solleViaCallId, reason);
        }

        _callsWithRealLocation.Clear();
    }
}
