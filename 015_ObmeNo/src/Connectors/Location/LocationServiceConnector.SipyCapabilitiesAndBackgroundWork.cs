/*
 * Parses two location configuration strings into typed values, picks the SIPY provider
 * capabilities the connector should use, and coordinates the shutdown of background work.
 * Capability selection keeps only capabilities whose generation is Active, with exactly one per
 * provider instance. Correlation targets built from them are cached until a capability change or
 * an unsubscribe clears the cache. A change callback is registered only when some feature or
 * transport needs SIPY; it rebuilds subscriptions only while the config it captured is still the
 * current one and cancellation is not requested. Background producers enter through a gate, and
 * stopping closes the gate and yields a task that completes when the last producer exits.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Core;
using ObmeNo.Models.Realtime;
using Microsoft.Extensions.Configuration;
using NetworkInterface = ObmeNo.Models.Realtime.NetworkInterface;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
{
    /// <summary>
    /// Parses the Mock transport walk configuration. An empty value keeps the
    /// default origin, step and drift values.
    /// </summary>
    private bool TryParseMockWalkConfig(string raw, bool isMock, out double originLatitude, out double originLongitude, out double maxStepMeters, out double maxDriftMeters, out string? city, out string? state, out string? address)
    {
        // These defaults are what an empty or whitespace value returns; on a later parse failure
        // some outs may already be overwritten, so only the return value says whether they are
        // usable.
        originLatitude = 37.1826;
        originLongitude = -104.5011;
        maxStepMeters = 55d;
        maxDriftMeters = 220d;
        city = null;
        state = null;
        address = null;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // Fields after the fourth are optional text, e.g. "37.2,-104.5,50,200,Town,ST,1 Main St,
        // Unit 2" gives city "Town", state "ST" and an address rebuilt from the remaining parts.
        var parts = raw.Split(',');
        if (parts.Length < 4)
        {
            _logger.Error("mock_walk_config must be 'lat,lon,maxStepMeters,maxDriftMeters[,city,state,address]' (first four values required), got '{Raw}'", raw);
            return false;
        }

        // InvariantCulture makes '.' the decimal separator whatever the machine locale, which
        // matters because ',' is already the field separator.
        if (!double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out originLatitude)
            || !double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out originLongitude)
            || !double.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out maxStepMeters)
            || !double.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out maxDriftMeters))
        {
            _logger.Error("mock_walk_config contains non-numeric values; expected 'lat,lon,maxStepMeters,maxDriftMeters[,city,state,address]', got '{Raw}'", raw);
            return false;
        }

        // Step and drift must be positive only for the Mock transport; otherwise zero or negative
        // values pass.
        if (isMock)
        {
            if (maxStepMeters <= 0)
            {
                _logger.Error("mock_walk_config maxStepMeters must be > 0, got {Value}", maxStepMeters);
                return false;
            }
            if (maxDriftMeters <= 0)
            {
                _logger.Error("mock_walk_config maxDriftMeters must be > 0, got {Value}", maxDriftMeters);
                return false;
            }
        }

        if (parts.Length > 4)
        {
            city = NormalizeWhitespace(parts[4]);
        }
        if (parts.Length > 5)
        {
            state = NormalizeWhitespace(parts[5]);
        }
        if (parts.Length > 6)
        {
            // The address rejoins every part from index 6 with commas, so an address containing
            // commas survives the earlier split.
            address = NormalizeWhitespace(string.Join(",", parts[6..]));
        }
        return true;
    }

    private bool TryParseEarlyPhaseLocation(string? raw, out string latitude, out string longitude, out string city, out string state, out string address)
    {
        latitude = string.Empty;
        longitude = string.Empty;
        city = string.Empty;
        state = string.Empty;
        address = string.Empty;

        // A count of 5 leaves any further commas inside the fifth part, so "1.5,2.5,Town,ST,10 A
        // St, Unit 3" yields address "10 A St, Unit 3"; fewer than five fields fails.
        var parts = (raw ?? string.Empty).Split(',', 5);
        if (parts.Length != 5)
        {
            _logger.Error("early_phase_location must be configured as latitude,longitude,city,state,address when Early Phase Location is enabled");
            return false;
        }

        // Latitude and longitude stay trimmed strings and are never parsed as numbers, so only
        // emptiness is checked below.
        latitude = parts[0].Trim();
        longitude = parts[1].Trim();
        // When NormalizeWhitespace returns null the out becomes empty rather than null, and the
        // checks below then reject it.
        city = NormalizeWhitespace(parts[2]) ?? string.Empty;
        state = NormalizeWhitespace(parts[3]) ?? string.Empty;
        address = NormalizeWhitespace(parts[4]) ?? string.Empty;

        // Fields are checked in order and the first empty one is logged and fails; the outs keep
        // the values already assigned.
        if (string.IsNullOrWhiteSpace(latitude))
        {
            _logger.Error("early_phase_location latitude is required when Early Phase Location is enabled");
            return false;
        }

        if (string.IsNullOrWhiteSpace(longitude))
        {
            _logger.Error("early_phase_location longitude is required when Early Phase Location is enabled");
            return false;
        }

        if (string.IsNullOrWhiteSpace(city))
        {
            _logger.Error("early_phase_location city is required when Early Phase Location is enabled");
            return false;
        }

        if (string.IsNullOrWhiteSpace(state))
        {
            _logger.Error("early_phase_location state is required when Early Phase Location is enabled");
            return false;
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            _logger.Error("early_phase_location address is required when Early Phase Location is enabled");
            return false;
        }

        return true;
    }

    private IReadOnlyList<TCapability> GetTargetSipyCapabilities<TCapability>(LocationConnectorConfig cfg)
        where TCapability : class, ILocationProviderCapability
    {
        return LocationSipySelection.Resolve<TCapability>(_locationCapabilities, cfg.SipyConnectorIds, cfg.SipyConnectorNames);
    }

    private void SubscribeSipyCapabilityChanges(LocationConnectorConfig config)
    {
        // Dropping the earlier subscription first leaves at most one callback registered and
        // clears the cached correlation targets.
        UnsubscribeSipyCapabilityChanges();

        // No callback is registered unless CDR parsing, SIPY correlation, Early Phase Location, or
        // a Mock, SIPY I3 or SIPY PRR transport is in use.
        if (!config.EnableCdrParsing
            && !config.EnableSipyCorrelation
            && !config.EarlyPhaseLocation.Enabled
            && !string.Equals(config.TransportType, TransportTypeMock, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(config.TransportType, TransportTypeSipyI3, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(config.TransportType, TransportTypeSipyPrr, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _sipyCapabilityChangeSubscription = _locationCapabilities.SubscribeChanges(() =>
        {
            // The cache is cleared before the guard, so even a stale callback for a replaced
            // config or a cancelled connector drops cached targets.
            InvalidateCorrelationTargets();
            // ReferenceEquals against the captured config makes a callback from an older
            // subscription do nothing once the config has been replaced.
            if (_cancellationTokenSource.IsCancellationRequested
                || !ReferenceEquals(_connectorConfig, config))
            {
                return;
            }
            try
            {
                // Vesta reconciliation runs regardless of transport, the three transport branches
                // exclude each other, and early-phase reconciliation runs last.
                if (config.UsesVestaFeed)
                {
                    ReconcileVestaProviders(config);
                }
                if (string.Equals(config.TransportType, TransportTypeMock, StringComparison.OrdinalIgnoreCase))
                {
                    ReconcileMockSubscriptions(config);
                }
                else if (string.Equals(config.TransportType, TransportTypeSipyI3, StringComparison.OrdinalIgnoreCase))
                {
                    ReconcileSipyI3Subscriptions();
                }
                else if (string.Equals(config.TransportType, TransportTypeSipyPrr, StringComparison.OrdinalIgnoreCase))
                {
                    TryAdvanceSipyPrrSubscriptions();
                }

                if (config.EarlyPhaseLocation.Enabled)
                {
                    ReconcileEarlyPhaseLifecycleSubscriptions(config);
                }
            }
            catch (Exception ex)
            {
                // Logging here keeps a failed reconcile from propagating to the caller of the
                // change callback; steps after the failing one are skipped for this change.
                _logger.Error(ex, "Error reconciling SIPY generation subscriptions for Location connector");
            }
        });
    }

    private void UnsubscribeSipyCapabilityChanges()
    {
        // With no subscription present this only clears the correlation cache.
        _sipyCapabilityChangeSubscription?.Dispose();
        _sipyCapabilityChangeSubscription = null;
        InvalidateCorrelationTargets();
    }

    private void InvalidateCorrelationTargets()
    {
        lock (_correlationTargetsLock)
        {
            _correlationTargets = null;
        }
    }

    private ActiveCorrelationTargets GetActiveCorrelationTargets(LocationConnectorConfig cfg)
    {
        // The lock-free read serves the cached targets; the second read under the lock covers
        // another thread building them in between.
        var cached = _correlationTargets;
        if (cached is not null)
        {
            return cached;
        }

        lock (_correlationTargetsLock)
        {
            cached = _correlationTargets;
            if (cached is not null)
            {
                return cached;
            }

            var captures = GetActiveSipyCapabilities<ITelephonySessionsCapability>(cfg);
            // The positions map is built only in station-id correlation mode and is null
            // otherwise; keys are generation ids compared case-insensitively, and ToDictionary
            // throws on a duplicate key.
            var modes = string.Equals(ResolveCorrelationMode(cfg), CorrelationModeStationId, StringComparison.Ordinal)
                ? GetActiveSipyCapabilities<ISipyPositionsCapability>(cfg)
                    .ToDictionary(capability => capability.ProviderGenerationId, StringComparer.OrdinalIgnoreCase)
                : null;

            cached = new ActiveCorrelationTargets(captures, modes);
            _correlationTargets = cached;
            return cached;
        }
    }

    private IReadOnlyList<TCapability> GetActiveSipyCapabilities<TCapability>(LocationConnectorConfig cfg)
        where TCapability : class, ILocationProviderCapability
    {
        var active = new List<TCapability>();
        // Active capabilities are grouped by provider instance id ignoring case; e.g. instance "a"
        // with two active generations is skipped entirely, while "b" with one is kept.
        var capabilitiesByProviderInstance = GetTargetSipyCapabilities<TCapability>(cfg)
            .Where(capability => capability.GenerationState == ConnectorGenerationState.Active)
            .GroupBy(
                capability => capability.ProviderInstanceId,
                StringComparer.OrdinalIgnoreCase);

        foreach (var capabilities in capabilitiesByProviderInstance)
        {
            var activeCapabilities = capabilities.ToArray();
            // A group always has at least one member, so this branch means two or more active
            // generations.
            if (activeCapabilities.Length != 1)
            {
                _logger.Error(
                    "Provider instance '{ProviderInstanceId}' reported {GenerationCount} active generations; skipping it until host ownership is unambiguous",
                    capabilities.Key,
                    activeCapabilities.Length);
                continue;
            }

            active.Add(activeCapabilities[0]);
        }

        return active;
    }

    private void TrackBackgroundTask(Task task)
    {
        // The dictionary serves as a set; its value 0 is never read.
        lock (_backgroundWorkLifecycleGate)
        {
            _backgroundTasks.TryAdd(task, 0);
        }

        // The continuation removes the task once it finishes, so the set holds only unfinished or
        // just-finished tasks.
        _ = task.ContinueWith(
            completed => _backgroundTasks.TryRemove(completed, out _),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void StartAcceptingBackgroundWorkProducers()
    {
        lock (_backgroundWorkLifecycleGate)
        {
            // Clearing the old completion source lets a later stop create a fresh one instead of
            // returning an already completed task.
            _acceptingBackgroundWorkProducers = true;
            _backgroundWorkProducersDrained = null;
        }
    }

    private IDisposable? TryEnterBackgroundWorkProducer()
    {
        lock (_backgroundWorkLifecycleGate)
        {
            // Null means the gate is closed and the caller gets no registration; each successful
            // entry raises the count that ExitBackgroundWorkProducer lowers.
            if (!_acceptingBackgroundWorkProducers)
            {
                return null;
            }

            _activeBackgroundWorkProducers++;
            return new BackgroundWorkProducerRegistration(this);
        }
    }

    private Task StopAcceptingBackgroundWorkProducers()
    {
        lock (_backgroundWorkLifecycleGate)
        {
            _acceptingBackgroundWorkProducers = false;
            // With no producers active the stop completes at once; otherwise every caller shares
            // one completion source.
            if (_activeBackgroundWorkProducers == 0)
            {
                return Task.CompletedTask;
            }

            // RunContinuationsAsynchronously keeps awaiters of the drain from running inline on
            // the thread that signals it.
            _backgroundWorkProducersDrained ??= new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            return _backgroundWorkProducersDrained.Task;
        }
    }

    private void ExitBackgroundWorkProducer()
    {
        TaskCompletionSource<bool>? drained = null;
        lock (_backgroundWorkLifecycleGate)
        {
            _activeBackgroundWorkProducers--;
            // The drain is signalled only when the last producer leaves after the gate has closed;
            // while accepting, nothing is signalled.
            if (_activeBackgroundWorkProducers == 0 && !_acceptingBackgroundWorkProducers)
            {
                drained = _backgroundWorkProducersDrained;
            }
        }

        // Completing outside the lock avoids running any work under the gate, and TrySetResult
        // ignores a source already completed.
        drained?.TrySetResult(true);
    }

    private async Task AwaitBackgroundTasksAsync()
    {
        // The loop repeats because tasks can be tracked while earlier ones are awaited; each pass
        // awaits a snapshot of the keys.
        while (!_backgroundTasks.IsEmpty)
        {
            var tasks = _backgroundTasks.Keys.ToArray();
            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A faulted task is logged as a warning and not rethrown, so stopping continues.
                _logger.Warning(ex, "A Location background task failed while the connector was stopping");
            }
            finally
            {
                // Removing the snapshot here guarantees progress even if a task's removal
                // continuation has not run yet.
                foreach (var task in tasks)
                {
                    _backgroundTasks.TryRemove(task, out _);
                }
            }
        }
    }
}
