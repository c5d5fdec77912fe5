/*
 * Resolves location-provider capabilities from built-in SIPY service connectors and, when a
 * package registry is supplied, from packaged connectors, then merges the two lists. Each built-in
 * connector is wrapped in a proxy that carries a provider generation id. That id is cached per
 * connector instance in a static weak table and renewed whenever the connector's
 * LocationCapabilityGeneration changes. Each generation owns a delivery context that hands out
 * leases, and a lease forwards location records only until it is disposed. A change subscription
 * runs its handler once immediately, then again on connector-manager or package changes.
 */
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Connectors.SIPY;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Location;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.Capabilities;

internal sealed class SipyLocationCapabilitySource : ILocationSipyCapabilitySource, IDisposable
{
	private readonly ConnectorManager _connectorManager;
	private readonly AppConnectService _appConnectService;
	private readonly PackagedSipyLocationCapabilitySource? _packages;
	/// <summary>
	/// Keyed weakly by connector instance, so the cached state goes away with the connector. It is
	/// static, so every source instance sees the same generation id for the same connector.
	/// </summary>
	private static readonly ConditionalWeakTable<SipyServiceConnector, ProviderGenerationState>
		GenerationIdentities = new();
	/// <summary>
	/// Incremented only through Interlocked, so generation suffixes are unique across all
	/// connectors in the process.
	/// </summary>
	private static long _nextGenerationId;
	private readonly ILogger _logger;

	private sealed record ProviderGenerationContext(
		string Id,
		long RuntimeGeneration,
		ILocationProviderDeliveryContext DeliveryContext);

	private sealed class ProviderGenerationState
	{
		public ProviderGenerationContext? Current { get; set; }
		public long RuntimeGeneration { get; set; } = -1;
	}

	public SipyLocationCapabilitySource(
		ConnectorManager connectorManager,
		AppConnectService appConnectService,
		ConnectorCapabilityRegistry? packageRegistry = null)
	{
		_connectorManager = connectorManager;
		_appConnectService = appConnectService;
		_packages = packageRegistry is null
			? null
			: new PackagedSipyLocationCapabilitySource(packageRegistry);
		_logger = Log.ForContext<SipyLocationCapabilitySource>();
	}

	public IReadOnlyList<TCapability> Resolve<TCapability>(
		string? configuredProviderNames)
		where TCapability : class, ILocationProviderCapability
	{
		var packaged = _packages?.Resolve<TCapability>(configuredProviderNames)
			?? Array.Empty<TCapability>();
		var resolved = ResolveBuiltIn(configuredProviderNames, packaged);
		// Only Active packaged items hide a built-in one. A packaged item with instance id "7"
		// that is not Active leaves the built-in "7" in place, and both are returned.
		var activeInstances = packaged
			.Where(item => item.GenerationState == ConnectorGenerationState.Active)
			.Select(item => item.ProviderInstanceId)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Built-in results come first and packaged results follow, matching is case-insensitive.
		return resolved
			.Where(item => !activeInstances.Contains(item.ProviderInstanceId))
			.Concat(packaged)
			.ToArray();
	}

	private IReadOnlyList<TCapability> ResolveBuiltIn<TCapability>(
		string? configuredProviderNames,
		IReadOnlyList<TCapability> packaged)
		where TCapability : class, ILocationProviderCapability
	{
		// With no names configured, every active built-in connector is used, in the manager's
		// order.
		if (string.IsNullOrWhiteSpace(configuredProviderNames))
			return _connectorManager.GetAllSipyConnectors()
				.Where(IsAvailable)
				.Select(CreateProxy)
				.OfType<TCapability>()
				.ToList();

		var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var resolved = new List<TCapability>();
		foreach (var name in configuredProviderNames
			.Split(
				',',
				StringSplitOptions.RemoveEmptyEntries
					| StringSplitOptions.TrimEntries))
		{
			// Names are deduplicated case-insensitively, so "Main, main" resolves one connector.
			if (!selected.Add(name))
				continue;

			var connector = _connectorManager.GetSipyConnectorByName(name);
			if (connector is null || !IsAvailable(connector))
			{
				// The warning is suppressed when a packaged provider already answers to that name,
				// since that name is still served.
				if (!packaged.Any(provider => string.Equals(
					provider.ProviderName,
					name,
					StringComparison.OrdinalIgnoreCase)))
				{
					_logger.Warning(
						"Configured SIPY connector '{ConnectorName}' was not found or is inactive",
						name);
				}
				continue;
			}

			if (CreateProxy(connector) is TCapability provider)
				resolved.Add(provider);
		}

		// If nothing resolves, this returns an empty list instead of falling back to all
		// connectors. The error is logged only when there are no packaged providers either.
		if (resolved.Count > 0)
			return resolved;

		if (packaged.Count == 0)
		{
			_logger.Error(
				"All configured SIPY connector names failed to resolve; refusing to use unconfigured SIPY connectors");
		}
		return Array.Empty<TCapability>();
	}

	public IDisposable SubscribeChanges(Action handler)
	{
		ArgumentNullException.ThrowIfNull(handler);
		// The handler is attached before its first call, so a change raised during that call is
		// still delivered. If the first call throws, the handler is detached and the exception
		// rethrown.
		_connectorManager.ServiceConnectorsChanged += handler;
		try
		{
			handler();
		}
		catch
		{
			_connectorManager.ServiceConnectorsChanged -= handler;
			throw;
		}
		IDisposable? packages;
		try
		{
			// A failure while subscribing to packages also rolls back the connector-manager
			// subscription.
			packages = _packages?.SubscribeChanges(handler);
		}
		catch
		{
			_connectorManager.ServiceConnectorsChanged -= handler;
			throw;
		}
		return new HostEventSubscription(() =>
		{
			_connectorManager.ServiceConnectorsChanged -= handler;
			packages?.Dispose();
		});
	}

	public void Dispose() => _packages?.Dispose();

	private static bool IsAvailable(SipyServiceConnector connector)
	{
		return connector.Configuration?.IsActive == true;
	}

	private SipyLocationCapabilityProxy CreateProxy(SipyServiceConnector connector)
	{
		var name = connector.Configuration?.Name ?? string.Empty;
		// When Configuration is missing or its Id is 0, the identity falls back to the name, which
		// is an empty string if Configuration is null.
		var identity = connector.Configuration?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
		if (string.IsNullOrWhiteSpace(identity) || identity == "0")
			identity = name;
		var token = connector.Configuration?.Token;

		var providerGeneration = GetProviderGeneration(connector, _appConnectService);
		// The connector is bound to the generation id only when there is an app-connect service
		// and a non-blank token.
		if (_appConnectService is not null && !string.IsNullOrWhiteSpace(token))
			connector.BindCdrPolicyGeneration(providerGeneration.Id);

		return new SipyLocationCapabilityProxy(
			connector,
			identity,
			providerGeneration.Id,
			providerGeneration.RuntimeGeneration,
			providerGeneration.DeliveryContext);
	}

	internal static string GetCdrProviderGenerationId(SipyServiceConnector connector, AppConnectService? app)
		=> GetProviderGeneration(connector, app).Id;

	/// <summary>
	/// Suppose connector Id is 7 and the counter is at 41. The first call creates "7:42". Later
	/// calls return that same context while LocationCapabilityGeneration is unchanged; after it
	/// changes, "7:43" is created. The token is captured when the context is created, so a token
	/// change alone does not refresh it.
	/// </summary>
	private static ProviderGenerationContext GetProviderGeneration(
		SipyServiceConnector connector,
		AppConnectService? appConnectService)
	{
		var identity = connector.Configuration?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
		if (string.IsNullOrWhiteSpace(identity) || identity == "0")
			identity = connector.Configuration?.Name ?? "";
		var token = connector.Configuration?.Token;
		var state = GenerationIdentities.GetValue(connector, _ => new ProviderGenerationState());
		// Locking the per-connector state lets concurrent callers for one connector share a single
		// new context instead of each minting one.
		lock (state)
		{
			if (state.Current is null
				|| state.RuntimeGeneration != connector.LocationCapabilityGeneration)
			{
				var generation = identity + ":" + Interlocked.Increment(ref _nextGenerationId)
					.ToString(System.Globalization.CultureInfo.InvariantCulture);
				state.RuntimeGeneration = connector.LocationCapabilityGeneration;
				state.Current = new ProviderGenerationContext(
					generation,
					state.RuntimeGeneration,
					new SipyLocationDeliveryContext(
						connector,
						token,
						generation,
						appConnectService));
			}
			return state.Current;
		}
	}
}

internal sealed partial class SipyLocationDeliveryContext : ILocationProviderDeliveryContext
{
	private readonly SipyServiceConnector _connector;
	private readonly string? _connectorToken;
	private readonly AppConnectService? _appConnectService;
	private readonly ILogger _logger;

	public SipyLocationDeliveryContext(
		SipyServiceConnector connector,
		string? connectorToken,
		string providerGenerationId,
		AppConnectService? appConnectService)
	{
		_connector = connector;
		_connectorToken = connectorToken;
		_appConnectService = appConnectService;
		_logger = Serilog.Log.ForContext<SipyLocationDeliveryContext>();
		ProviderGenerationId = providerGenerationId;
	}

	public string ProviderGenerationId { get; }

	/// <summary>
	/// Each call returns a new lease over this shared context. Disposing that lease detaches only
	/// the lease itself.
	/// </summary>
	public ILocationProviderDeliveryLease AcquireLease()
		=> new SipyLocationDeliveryLease(this);

	/// <summary>
	/// Fields are copied one to one. A blank LocationConfigJson becomes null, and any other value
	/// is deserialized into a dictionary, so malformed JSON throws here.
	/// </summary>
	private static LocationRecordRequest MapLocationRecord(ConnectorLocationRecord record)
	{
		return new LocationRecordRequest
		{
			SolleViaCallId = record.SolleViaCallId,
			ReferenceCallId = record.ReferenceCallId,
			Ani = record.Ani,
			Timestamp = record.Timestamp,
			Address = record.Address,
			City = record.City,
			State = record.State,
			PostalCode = record.PostalCode,
			Latitude = record.Latitude,
			Longitude = record.Longitude,
			AccuracyMeters = record.AccuracyMeters,
			Carrier = record.Carrier,
			ClassOfService = record.ClassOfService,
			PsapId = record.PsapId,
			PositionId = record.PositionId,
			Source = record.Source,
			Esrn = record.Esrn,
			RawData = record.RawData,
			LocationConfig = string.IsNullOrWhiteSpace(record.LocationConfigJson) ? null :
				JsonConvert.DeserializeObject<Dictionary<string, object>>(record.LocationConfigJson),
		};
	}
}

internal sealed class SipyLocationDeliveryLease : ILocationProviderDeliveryLease, IDisposable
{
	/// <summary>
	/// Set to null on dispose, and that null is how later deliveries detect disposal.
	/// </summary>
	private SipyLocationDeliveryContext? _deliveryContext;

	public SipyLocationDeliveryLease(SipyLocationDeliveryContext deliveryContext)
	{
		_deliveryContext = deliveryContext;
		ProviderGenerationId = deliveryContext.ProviderGenerationId;
	}

	public string ProviderGenerationId { get; }

	public ValueTask<ConnectorLocationDeliveryOutcome> DeliverLocationAsync(
		ConnectorLocationRecord record,
		CancellationToken cancellationToken)
	{
		// Once the lease is disposed, this returns a faulted ValueTask carrying
		// ObjectDisposedException rather than throwing synchronously.
		return Volatile.Read(ref _deliveryContext)?.DeliverLocationAsync(record, cancellationToken)
			?? ValueTask.FromException<ConnectorLocationDeliveryOutcome>(
				new ObjectDisposedException(nameof(SipyLocationDeliveryLease)));
	}

	/// <summary>
	/// Exchange makes repeated or concurrent disposal harmless. It does not dispose the context,
	/// which other leases and proxies still share.
	/// </summary>
	public void Dispose()
		=> Interlocked.Exchange(ref _deliveryContext, null);
}
