using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using ObmeNo.Core.ConnectorUpgrades;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// Loads connector plugin packages into their own collectible load contexts, hands each generation
/// its host context, activates candidates and holds generations whose cleanup failed in
/// quarantine until their code has left the process.
/// </summary>
internal sealed class ConnectorPluginHost
{
    private const string HostApiVersion = "2.0.0";
    private static readonly TimeSpan ReleasePollInterval = TimeSpan.FromMilliseconds(250);
    private readonly ConnectorCapabilityRegistry _registry;
    private readonly ILogger _logger;
    private readonly IConnectorPlatformBindingSource _bindings;
    private readonly SipyCallCdrPolicyFactory? _cdrPolicies;
    private readonly ConcurrentDictionary<string, LoadedConnectorPlugin> _quarantined = new(StringComparer.Ordinal);
    private volatile bool _shuttingDown;

    public ConnectorPluginHost(
        ConnectorCapabilityRegistry registry,
        ILogger logger,
        IConnectorPlatformBindingSource bindings,
        SipyCallCdrPolicyFactory? cdrPolicies = null)
    {
        _registry = registry;
        _logger = logger;
        _bindings = bindings;
        _cdrPolicies = cdrPolicies;
    }

    /// <summary>
    /// Loads and initializes a plugin that the caller starts itself.
    /// </summary>
    public ValueTask<LoadedConnectorPlugin> LoadAsync(ConnectorPluginPackage package, string instanceId, string configurationRevision, CancellationToken cancellationToken) =>
        LoadCoreAsync(package, instanceId, configurationRevision, cancellationToken);

    /// <summary>
    /// Loads and initializes an upgrade candidate; it starts only through ActivateCandidatesAsync.
    /// </summary>
    public ValueTask<LoadedConnectorPlugin> LoadCandidateAsync(ConnectorPluginPackage package, string instanceId, string configurationRevision, CancellationToken cancellationToken) =>
        LoadCoreAsync(package, instanceId, configurationRevision, cancellationToken);

    /// <summary>
    /// Starts every candidate. If one fails, the ones already started are stopped and every
    /// candidate is disposed; a candidate whose cleanup fails stays quarantined.
    /// </summary>
    public async ValueTask ActivateCandidatesAsync(IReadOnlyList<IConnectorRuntimeGeneration> candidates, CancellationToken cancellationToken)
    {
        if (_shuttingDown) { throw new InvalidOperationException("The connector plugin host is shutting down."); }
        var plugins = candidates.Cast<LoadedConnectorPlugin>().ToArray();
        var started = new List<LoadedConnectorPlugin>();
        try
        {
            foreach (var plugin in plugins)
            {
                await plugin.StartAsync(cancellationToken).ConfigureAwait(false);
                started.Add(plugin);
            }
        }
        catch
        {
            foreach (var plugin in plugins)
            {
                try
                {
                    if (started.Contains(plugin))
                    {
                        await plugin.StopAsync(new ConnectorStopRequest(ConnectorStopReason.CutoverRollback, DateTimeOffset.UtcNow + ConnectorPluginShutdownDefaults.DrainAttemptTimeout), CancellationToken.None).ConfigureAwait(false);
                    }
                    await plugin.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger.Error("Connector candidate {ProviderGenerationId} cleanup after failed activation failed. Exception type={ExceptionType}", plugin.ProviderGenerationId, exception.GetType().FullName);
                }
                if (plugin.IsResident) { RetainQuarantinedGeneration(plugin); }
            }
            throw;
        }
    }

    public void RetainQuarantinedGeneration(IConnectorRuntimeGeneration generation) =>
        _quarantined[generation.ProviderGenerationId] = (LoadedConnectorPlugin)generation;

    public void ReleaseQuarantinedGeneration(IConnectorRuntimeGeneration generation) =>
        _quarantined.TryRemove(new KeyValuePair<string, LoadedConnectorPlugin>(generation.ProviderGenerationId, (LoadedConnectorPlugin)generation));

    /// <summary>
    /// Completes once the generation has been disposed and its load context collected.
    /// </summary>
    public async Task WaitForQuarantinedGenerationReleaseAsync(IConnectorRuntimeGeneration generation)
    {
        var plugin = (LoadedConnectorPlugin)generation;
        await plugin.DisposeAsync().ConfigureAwait(false);
        while (plugin.IsResident) { await Task.Delay(ReleasePollInterval).ConfigureAwait(false); }
    }

    /// <summary>
    /// Retries disposal of every quarantined generation and drops the ones no longer resident.
    /// </summary>
    public async ValueTask RetryQuarantinedActivationsAsync()
    {
        foreach (var plugin in _quarantined.Values.ToArray())
        {
            try { await plugin.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception)
            {
                _logger.Error("Quarantined connector generation {ProviderGenerationId} cleanup failed. Exception type={ExceptionType}", plugin.ProviderGenerationId, exception.GetType().FullName);
            }
            if (!plugin.IsResident) { ReleaseQuarantinedGeneration(plugin); }
        }
    }

    /// <summary>
    /// Waits, on the given clock, until no quarantined generation remains.
    /// </summary>
    public async Task AwaitQuarantinedActivationsAsync(TimeProvider clock)
    {
        while (!_quarantined.IsEmpty)
        {
            await RetryQuarantinedActivationsAsync().ConfigureAwait(false);
            if (_quarantined.IsEmpty) { return; }
            await Task.Delay(ReleasePollInterval, clock).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Refuses further loads and activations from now on.
    /// </summary>
    public void BeginShutdown() => _shuttingDown = true;

    private async ValueTask<LoadedConnectorPlugin> LoadCoreAsync(ConnectorPluginPackage package, string instanceId, string configurationRevision, CancellationToken cancellationToken)
    {
        if (_shuttingDown) { throw new InvalidOperationException("The connector plugin host is shutting down."); }
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        var generationId = string.Create(CultureInfo.InvariantCulture, $"{package.Manifest.PackageId}:{package.Manifest.PackageVersion}:{instanceId}:{Guid.NewGuid():N}");
        var loadContext = new PluginLoadContext(package, generationId);
        LoadedConnectorPlugin? loaded = null;
        try
        {
            var assembly = loadContext.LoadFromAssemblyPath(Path.GetFullPath(package.EntryAssemblyPath));
            var entryType = assembly.GetType(package.Manifest.EntryType, throwOnError: true)!;
            var plugin = (IConnectorPlugin)Activator.CreateInstance(entryType, new ConnectorIdentity(package.Manifest.PackageId, package.Manifest.PackageVersion, package.Manifest.ConnectorType, instanceId))!;
            loaded = new LoadedConnectorPlugin(plugin, loadContext, generationId, _registry);
            var binding = _bindings.Bind(instanceId, generationId);
            var context = new HostContext(generationId, _registry, _logger.ForContext("ProviderGenerationId", generationId), binding, _cdrPolicies?.ForPackage(binding, generationId));
            await plugin.InitializeAsync(context, new ConnectorConfiguration(configurationRevision, package.EffectiveConfiguration), cancellationToken).ConfigureAwait(false);
            return loaded;
        }
        catch
        {
            if (loaded is not null) { await loaded.DisposeAsync().ConfigureAwait(false); }
            else { loadContext.Unload(); }
            throw;
        }
    }

    /// <summary>
    /// Resolves the package's own assemblies from its folder and the host-shared ones (the
    /// contracts among them) from the host, so both sides see the same contract types.
    /// </summary>
    private sealed class PluginLoadContext(ConnectorPluginPackage package, string name) : AssemblyLoadContext(name, isCollectible: true)
    {
        private readonly AssemblyDependencyResolver _resolver = new(Path.GetFullPath(package.EntryAssemblyPath));

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (assemblyName.Name is null || package.SharedAssemblyNames.Contains(assemblyName.Name) ||
                assemblyName.Name == typeof(IConnectorPlugin).Assembly.GetName().Name)
            {
                return null;
            }
            var path = _resolver.ResolveAssemblyToPath(assemblyName);
            return path is null ? null : LoadFromAssemblyPath(path);
        }
    }

    private sealed class HostContext(string generationId, IConnectorCapabilityRegistry capabilities, ILogger logger, ConnectorPlatformBinding binding, IConnectorCallCdrPolicy? cdrPolicy)
        : IConnectorHostContext, IConnectorPlatformBindingContext, IConnectorCallCdrPolicyContext, IConnectorLogger, IConnectorTelemetry
    {
        public string HostApiVersion => ConnectorPluginHost.HostApiVersion;
        public string ProviderGenerationId => generationId;
        public IConnectorLogger Logger => this;
        public IConnectorTelemetry Telemetry => this;
        public IConnectorCapabilityRegistry Capabilities => capabilities;

        public ConnectorPlatformRoute GetPlatformRoute() => new(binding.ConnectorId, binding.TenantId);

        public IConnectorCallCdrPolicy GetCallCdrPolicy() =>
            cdrPolicy ?? throw new InvalidOperationException("No call CDR policy is available to this connector.");

        public void Write(ConnectorLogEntry entry)
        {
            var level = entry.Level switch
            {
                ConnectorLogLevel.Trace => Serilog.Events.LogEventLevel.Verbose,
                ConnectorLogLevel.Debug => Serilog.Events.LogEventLevel.Debug,
                ConnectorLogLevel.Information => Serilog.Events.LogEventLevel.Information,
                ConnectorLogLevel.Warning => Serilog.Events.LogEventLevel.Warning,
                ConnectorLogLevel.Error => Serilog.Events.LogEventLevel.Error,
                _ => Serilog.Events.LogEventLevel.Fatal
            };
            var enriched = entry.Properties.Aggregate(logger, (current, pair) => current.ForContext(pair.Key, pair.Value));
            enriched.Write(level, "{ConnectorMessage}", entry.Message);
        }

        public void RecordCounter(string name, long delta, IReadOnlyDictionary<string, string> tags) =>
            logger.Verbose("Connector counter {CounterName} += {Delta} {@Tags}", name, delta, tags);

        public void RecordDuration(string name, TimeSpan duration, IReadOnlyDictionary<string, string> tags) =>
            logger.Verbose("Connector duration {DurationName} = {Duration} {@Tags}", name, duration, tags);
    }
}
