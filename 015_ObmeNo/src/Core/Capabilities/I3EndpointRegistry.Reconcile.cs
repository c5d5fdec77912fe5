/*
 * Turns connector settings into i3 endpoint configurations and applies them. ReconcileAsync
 * validates the desired host-owned endpoints and refuses the change if moving calls would exceed
 * capacity. It then starts listeners for new sockets, stopping conflicting old ones first and
 * restoring them if a start fails, and rebuilds the endpoint map under _gate. Endpoints that keep
 * their socket and path keep their state and MappingId. Moved or removed endpoints pass their
 * calls on as retired entries, and their consumers drain.
 */
using System.Globalization;
using System.Net;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.I3;
using ObmeNo.Connectors.SIPY;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Models.AppConnect;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Reconcile, configuration resolution, and SIPY ownership queries.
/// </summary>
public sealed partial class I3EndpointRegistry
{
    /// <summary>
    /// Runs one at a time under _reconcileGate. Configurations are validated before waiting, so
    /// invalid settings throw without touching state. Only configurations whose connector is active
    /// and host-owned get listeners.
    /// </summary>
    public async Task ReconcileAsync(IReadOnlyCollection<ConnectorDto> connectors, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connectors);
        var configurations = ValidateConfiguration(connectors);
        var desired = configurations.Where(item => item.ConnectorEnabled && item.HostOwned).ToArray();
        await _reconcileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Endpoints that share an exact socket key share one listener.
            var desiredBindings = desired.GroupBy(ToSocketKey)
                .ToDictionary(group => group.Key, group => group.ToArray());

            Dictionary<SocketKey, ListenerBinding> existing;
            lock (_gate)
            {
                ThrowIfDisposed();
                existing = _bindings.ToDictionary();
                var now = _timeProvider.GetUtcNow();
                foreach (var endpoint in _endpoints.Values)
                {
                    RemoveExpiredCallOwnersLocked(endpoint, now);
                }

                SweepExpiredRetiredOwnersLocked(now);
                var prior = _endpoints.Values.ToDictionary(
                    item => item.Configuration.ProviderInstanceId,
                    StringComparer.OrdinalIgnoreCase);
                // Calls owned by an endpoint that changes socket or path are counted a second
                // time, because they will also sit in a retired group. With 99990 tracked entries
                // and a moving endpoint holding 20 calls, 100010 exceeds 100000, so the reconcile
                // is refused before any listener changes.
                var retainedCapacity = desired.Sum(configuration => prior.TryGetValue(
                    configuration.ProviderInstanceId,
                    out var endpoint)
                    && (ToSocketKey(endpoint.Configuration) != ToSocketKey(configuration)
                        || !string.Equals(
                        endpoint.Configuration.Path,
                        configuration.Path,
                        StringComparison.OrdinalIgnoreCase))
                    ? endpoint.CallOwners.Count
                    : 0);
                if (TrackedCallEntryCountLocked() + retainedCapacity > _maxTrackedCallEntries)
                {
                    throw new I3EndpointConfigurationException(
                        ["i3 call ownership capacity is full; endpoint remapping is deferred until owned calls complete."]);
                }
            }

            // New socket keys. Any existing binding that conflicts with one of them must stop
            // before the new one can bind.
            var missingKeys = desiredBindings.Keys.Where(key => !existing.ContainsKey(key)).ToArray();
            var stoppingFirst = existing.Where(pair => missingKeys.Any(key => SocketBindingsConflict(pair.Key, key)))
                .ToDictionary();
            Dictionary<SocketKey, ListenerBinding> created = new();
            Dictionary<SocketKey, ListenerBinding> replacements = new();
            try
            {
                // Keys with no conflicting existing listener are started first, while the old
                // listeners are still serving.
                foreach (var key in missingKeys.Where(key => !existing.Keys.Any(existingKey => SocketBindingsConflict(existingKey, key))))
                {
                    created.Add(key, await StartBindingAsync(key, cancellationToken).ConfigureAwait(false));
                }

                lock (_gate)
                {
                    ThrowIfDisposed();
                    foreach (var (key, binding) in stoppingFirst)
                    {
                        // A conflicting binding is removed from _bindings only if it is still the
                        // same instance, and it is remembered so it can be restored.
                        if (_bindings.Remove(key, out var current) && ReferenceEquals(current, binding))
                        {
                            replacements.Add(key, binding);
                        }
                    }
                }

                foreach (var binding in replacements.Values)
                {
                    await DisposeBindingAsync(binding).ConfigureAwait(false);
                }

                // The remaining keys, which needed a conflicting listener gone first, are started
                // now.
                foreach (var key in missingKeys.Where(key => !created.ContainsKey(key)))
                {
                    created.Add(key, await StartBindingAsync(key, cancellationToken).ConfigureAwait(false));
                }
            }
            catch (Exception failure)
            {
                // On failure, every listener started in this attempt is closed. Removed listeners
                // are restarted without cancellation, so a cancelled reconcile does not leave
                // their sockets unbound.
                foreach (var binding in created.Values)
                {
                    await DisposeBindingAsync(binding).ConfigureAwait(false);
                }

                if (replacements.Count > 0)
                {
                    Dictionary<SocketKey, ListenerBinding> restored = new();
                    try
                    {
                        foreach (var key in replacements.Keys)
                        {
                            restored.Add(key, await StartBindingAsync(key, CancellationToken.None).ConfigureAwait(false));
                        }

                        lock (_gate)
                        {
                            ThrowIfDisposed();
                            foreach (var (key, binding) in restored)
                            {
                                _bindings.Add(key, binding);
                            }
                        }
                    }
                    catch (Exception restoreFailure)
                    {
                        foreach (var binding in restored.Values)
                        {
                            await DisposeBindingAsync(binding).ConfigureAwait(false);
                        }

                        // If restoring also fails, both errors are kept in the thrown exception.
                        throw new InvalidOperationException(
                            "The replacement i3 listener failed and the previous socket could not be restored.",
                            new AggregateException(failure, restoreFailure));
                    }
                }

                throw;
            }

            List<EndpointState> retiredWithCalls;
            ListenerBinding[] obsolete;
            lock (_gate)
            {
                ThrowIfDisposed();
                foreach (var binding in created)
                {
                    _bindings.Add(binding.Key, binding.Value);
                }

                // The endpoint map is rebuilt from scratch; prior holds the old states so they can
                // be reused or retired.
                var prior = _endpoints.Values.ToDictionary(item => item.Configuration.ProviderInstanceId, StringComparer.OrdinalIgnoreCase);
                _endpoints.Clear();
                var retainedEndpoints = new HashSet<EndpointState>();
                foreach (var configuration in desired)
                {
                    // Same id, socket and path (the path compared case-insensitively): the
                    // existing state keeps its MappingId, consumers and calls, and only its
                    // configuration object is swapped. Listeners' admitted mappings therefore stay
                    // valid.
                    if (prior.TryGetValue(configuration.ProviderInstanceId, out var retained)
                        && ToSocketKey(retained.Configuration) == ToSocketKey(configuration)
                        && string.Equals(retained.Configuration.Path, configuration.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        retained.Configuration = configuration;
                        _endpoints.Add(configuration.ProviderInstanceId, retained);
                        retainedEndpoints.Add(retained);
                        continue;
                    }

                    // Otherwise a fresh endpoint gets a new MappingId, so RouteFromBinding drops
                    // events admitted under the old one. Unexpired calls are carried over as
                    // Retired, so Route rejects them as late instead of giving them to new
                    // generations.
                    var replacement = new EndpointState(configuration);
                    if (prior.TryGetValue(configuration.ProviderInstanceId, out var previous))
                    {
                        RemoveExpiredCallOwnersLocked(previous, _timeProvider.GetUtcNow());
                        foreach (var owner in previous.CallOwners)
                        {
                            owner.Value.Retired = true;
                            replacement.CallOwners.Add(owner.Key, owner.Value);
                        }
                    }

                    _endpoints.Add(configuration.ProviderInstanceId, replacement);
                }

                // Every prior endpoint that was not kept as-is is retired, including moved ones.
                // Calls left after pruning go to _retiredEndpointOwners so events for them on a
                // conflicting socket and matching path are rejected, and the endpoint's consumers
                // are set to Draining.
                retiredWithCalls = prior.Values
                    .Where(endpoint => !retainedEndpoints.Contains(endpoint))
                    .ToList();
                foreach (var endpoint in retiredWithCalls)
                {
                    RemoveExpiredCallOwnersLocked(endpoint, _timeProvider.GetUtcNow());
                    if (endpoint.CallOwners.Count > 0)
                    {
                        foreach (var owner in endpoint.CallOwners.Values)
                        {
                            owner.Retired = true;
                        }

                        _retiredEndpointOwners.Add(new(endpoint.Configuration, endpoint.CallOwners));
                    }

                    foreach (var consumer in endpoint.Consumers.Values)
                    {
                        consumer.State = ConnectorGenerationState.Draining;
                    }
                }

                // Listeners for socket keys that no desired endpoint uses any more.
                obsolete = _bindings
                    .Where(pair => !desiredBindings.ContainsKey(pair.Key))
                    .Select(pair => pair.Value)
                    .ToArray();
                foreach (var binding in obsolete)
                {
                    _bindings.Remove(binding.Key);
                }
            }

            // Obsolete listeners are disposed after the lock is released.
            foreach (var binding in obsolete)
            {
                await DisposeBindingAsync(binding).ConfigureAwait(false);
            }

            _logger.Information(
                "Reconciled {EndpointCount} host-owned i3 endpoints across {SocketCount} stable listeners",
                desired.Length,
                desiredBindings.Count);
        }
        finally
        {
            _reconcileGate.Release();
        }
    }
    
    /// <summary>
    /// Static entry for tests: resolves with an optional service provider and no logger, then
    /// applies the same validation.
    /// </summary>
    internal static IReadOnlyList<I3EndpointConfiguration> ParseAndValidateForTest(
        IReadOnlyCollection<ConnectorDto> connectors,
        IServiceProvider? serviceProvider = null)
    {
        var resolved = ResolveConfigurations(connectors, serviceProvider, logger: null);
        ValidateConfigurations(resolved);
        return resolved;
    }

    /// <summary>
    /// Resolves with this instance's service provider and logger. Throws
    /// I3EndpointConfigurationException listing every validation error found.
    /// </summary>
    internal IReadOnlyList<I3EndpointConfiguration> ValidateConfiguration(IReadOnlyCollection<ConnectorDto> connectors)
    {
        var resolved = ResolveConfigurations(connectors, _serviceProvider, _logger);
        ValidateConfigurations(resolved);
        return resolved;
    }

    /// <summary>
    /// True only for a SIPY_AUDIO connector whose enabled and host-owned variables are both true;
    /// both default to false.
    /// </summary>
    internal bool UsesHostOwnership(ConnectorDto connector)
    {
        if (!string.Equals(connector.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var variables = _serviceProvider is null
            ? new ConnectorVariableResolver(connector)
            : new ConnectorVariableResolver(connector, _serviceProvider);
        return variables.ResolveBool(EnabledKey, false) && variables.ResolveBool(HostOwnedKey, false);
    }

    /// <summary>
    /// Keeps SIPY_AUDIO connectors, matching the type case-insensitively, whose i3 enabled variable
    /// is true. The first connector with an invalid setting stops the whole resolution with an
    /// exception.
    /// </summary>
    private static IReadOnlyList<I3EndpointConfiguration> ResolveConfigurations(
        IReadOnlyCollection<ConnectorDto> connectors,
        IServiceProvider? serviceProvider,
        ILogger? logger)
    {
        List<I3EndpointConfiguration> configurations = [];
        foreach (var connector in connectors.Where(connector =>
                     string.Equals(connector.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase)))
        {
            var variables = serviceProvider is null
                ? new ConnectorVariableResolver(connector, logger)
                : new ConnectorVariableResolver(connector, serviceProvider, logger);
            if (!variables.ResolveBool(EnabledKey, false))
            {
                continue;
            }

            configurations.Add(ParseConfiguration(connector, variables));
        }

        return configurations.ToArray();
    }

    private static I3EndpointConfiguration ParseConfiguration(ConnectorDto connector, ConnectorVariableResolver variables)
    {
        var providerInstanceId = connector.Id.ToString(CultureInfo.InvariantCulture);
        var address = NormalizeListenAddress(variables.ResolveString(ListenAddressKey, "0.0.0.0"));
        var path = NormalizePath(variables.ResolveString(PathKey, "/"));
        var portText = variables.ResolveString(PortKey, "5100");
        if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            throw new I3EndpointConfigurationException(
                [$"SIPY connector '{connector.Name}' has invalid i3 port '{portText}'."]);
        }

        var ttlText = variables.ResolveString(CorrelationTtlKey, "300");
        if (!int.TryParse(ttlText, NumberStyles.None, CultureInfo.InvariantCulture, out var ttlSeconds) || ttlSeconds <= 0)
        {
            throw new I3EndpointConfigurationException(
                [$"SIPY connector '{connector.Name}' has invalid i3 correlation TTL '{ttlText}'."]);
        }

        return new(
            providerInstanceId,
            connector.Name,
            address,
            port,
            variables.ResolveBool(UseTlsKey, false),
            path,
            variables.ResolveBool(LogEventsKey, false),
            TimeSpan.FromSeconds(ttlSeconds),
            connector.IsActive,
            variables.ResolveBool(HostOwnedKey, false));
    }

    private static void ValidateConfigurations(IReadOnlyList<I3EndpointConfiguration> configurations)
    {
        List<string> errors = [];
        foreach (var duplicate in configurations.GroupBy(item => item.ProviderInstanceId, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
        {
            errors.Add($"Provider instance '{duplicate.Key}' has more than one i3 endpoint configuration.");
        }

        for (var left = 0; left < configurations.Count; left++)
        {
            for (var right = left + 1; right < configurations.Count; right++)
            {
                var first = configurations[left];
                var second = configurations[right];
                if (first.Port != second.Port || !AddressesOverlap(first.ListenAddress, second.ListenAddress))
                {
                    continue;
                }

                if (first.UseTls != second.UseTls)
                {
                    errors.Add(
                        $"SIPY connectors '{first.ProviderName}' and '{second.ProviderName}' use incompatible TLS modes on the same i3 socket.");
                    continue;
                }

                if (first.HostOwned != second.HostOwned)
                {
                    errors.Add(
                        $"SIPY connectors '{first.ProviderName}' and '{second.ProviderName}' cannot mix host-owned and connector-owned i3 listeners on the same socket.");
                    continue;
                }

                if (!string.Equals(first.ListenAddress, second.ListenAddress, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(
                        $"SIPY connectors '{first.ProviderName}' and '{second.ProviderName}' use overlapping i3 listen addresses on port {first.Port}; use one shared address with distinct paths or separate ports.");
                    continue;
                }

                if (!first.HostOwned)
                {
                    errors.Add(
                        $"SIPY connectors '{first.ProviderName}' and '{second.ProviderName}' cannot each own a legacy i3 listener on the same socket.");
                }
                else if (first.Path == "/" || second.Path == "/" || string.Equals(first.Path, second.Path, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(
                        $"SIPY connectors '{first.ProviderName}' and '{second.ProviderName}' have ambiguous i3 endpoint mappings on port {first.Port}.");
                }
            }
        }

        if (errors.Count > 0)
        {
            throw new I3EndpointConfigurationException(errors);
        }
    }

    private static string NormalizeListenAddress(string value)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? "0.0.0.0" : value.Trim();
        if (trimmed is "*" or "+")
        {
            return "0.0.0.0";
        }

        if (string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return "localhost";
        }

        if (!IPAddress.TryParse(trimmed, out var parsed))
        {
            throw new I3EndpointConfigurationException(
                [$"i3 listen address '{trimmed}' is not a valid IP address."]);
        }

        return parsed.IsIPv4MappedToIPv6 ? parsed.MapToIPv4().ToString() : parsed.ToString();
    }

    /// <summary>
    /// A blank path becomes "/". A path must start with "/" and must not contain "?", "#" or "..".
    /// Trailing slashes are removed except on the root, so "/calls//" becomes "/calls".
    /// </summary>
    private static string NormalizePath(string value)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? "/" : value.Trim();
        if (!trimmed.StartsWith("/", StringComparison.Ordinal)
            || trimmed.Contains('?', StringComparison.Ordinal)
            || trimmed.Contains('#', StringComparison.Ordinal)
            || trimmed.Contains("..", StringComparison.Ordinal))
        {
            throw new I3EndpointConfigurationException([$"i3 endpoint path '{trimmed}' is invalid."]);
        }

        return trimmed.Length == 1 ? trimmed : trimmed.TrimEnd('/');
    }

    private static bool AddressesOverlap(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase)
            || IsAnyAddress(left) || IsAnyAddress(right)
            || (left == "localhost" && IsLocalhostBinding(right))
            || (right == "localhost" && IsLocalhostBinding(left));
    }

    private static bool IsAnyAddress(string address) => address is "0.0.0.0" or "::";

    private static bool IsLocalhostBinding(string address) => address is "127.0.0.1" or "::1";

    /// <summary>
    /// Routes straight to an endpoint without a socket key, so the mapping and retired-owner checks
    /// are skipped. An unknown id throws KeyNotFoundException.
    /// </summary>
    internal bool RouteForTest(string providerInstanceId, I3LogEvent evt)
    {
        EndpointState endpoint;
        lock (_gate)
        {
            endpoint = _endpoints[providerInstanceId];
        }

        return Route(endpoint, evt);
    }

    /// <summary>
    /// TLS mode is not part of this conflict test.
    /// </summary>
    internal static bool ConflictsOnSocket(I3EndpointConfiguration left, I3EndpointConfiguration right) =>
        SocketBindingsConflict(ToSocketKey(left), ToSocketKey(right));
}
