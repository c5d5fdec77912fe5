/*
 * Turns VESTA capture traffic into source CDR calls and ALI location records.
 * ReconcileVestaProviders runs under the lifecycle lock. It picks the SIPY providers, builds a
 * SHA-256 identity of the capture settings, passes both to the source CDR component, and keeps one
 * lifecycle subscription per provider generation whose callback schedules a flush. ProcessVesta
 * decodes each capture under a separate gate, updates health, submits calls and, when location
 * parsing is on, submits outbound ALI records keyed by hashes. CheckVestaHealth logs warnings
 * under that same gate.
 */
using ObmeNo.Core;
using ObmeNo.Models.Location;
using ObmeNo.Models.Realtime;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Location.Core.Models;
using SolleVia.Location.Core.Transport;
using SolleVia.Vesta.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
{
	private void ReconcileVestaProviders(LocationConnectorConfig config)
	{
		lock (_vestaLifecycleGate)
		{
			// Skips the work when subscriptions are off, shutdown has begun, a newer config has
			// replaced this one (compared by reference), or the source or owner is missing.
			if (!_vestaSubscriptionsActive || _cancellationTokenSource!.IsCancellationRequested || !ReferenceEquals(_connectorConfig, config) || _sourceCdr is null || _vestaOwner is null) return;
			// Without an explicit SIPY selection the list is empty, so the loop below disposes
			// every existing subscription.
			var selection = !LocationSipySelection.IsExplicit(config.SipyConnectorIds, config.SipyConnectorNames)
				? Array.Empty<ITelephonyLifecycleCapability>()
				: GetTargetSipyCapabilities<ITelephonyLifecycleCapability>(config);
			var policyGenerations = GetTargetSipyCapabilities<IExternalCdrPolicyCapability>(config).Select(p => p.ProviderGenerationId).ToHashSet(StringComparer.Ordinal);
			// Throws before any source or subscription change if a selected generation lacks the
			// CDR policy capability.
			if (selection.Any(p => !policyGenerations.Contains(p.ProviderGenerationId))) throw new System.InvalidOperationException("A selected SIPY provider does not support the host CDR policy; update its connector package first.");
			// Servers and provider ids are sorted, and ids are made distinct, so reordering them
			// in config yields the same identity hash.
			var identityJson = SourceCdrAuthority.Json(new
			{
				configurationId = Configuration.Id, configurationToken = Configuration.Token,
				networkInterfaces = config.CaptureInterfaces, vestaServers = ParseVestaServers(config.CaptureFilterIp).Select(ip => ip.ToString()).Order(StringComparer.Ordinal).ToArray(),
				port = config.CaptureFilterPort, smdrParser = config.CdrParserType, cdrTimeZone = config.CdrSourceTimeZone,
				providers = selection.Select(p => p.ProviderInstanceId).Distinct().Order(StringComparer.Ordinal).ToArray()
			}).ToString(Newtonsoft.Json.Formatting.None);
			var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identityJson)));
			// The local copy makes callbacks flush the owner that was current when they were
			// registered.
			var owner = _vestaOwner;
			_sourceCdr.ConfigureSource(owner, selection.Cast<ILocationProviderCapability>().ToArray(), identity, config.EnableLocationParsing, () =>
			{
				// A null scope means background work is no longer accepted, so no flush is
				// scheduled.
				using var inFlight = TryEnterBackgroundWorkProducer();
				if (inFlight is not null) ScheduleSourceCdrFlush(owner);
			});
			// ToArray snapshots the stale keys so the dictionary is not changed while it is being
			// enumerated.
			foreach (var id in _vestaLifecycleSubscriptions.Keys.Except(selection.Select(p => p.ProviderGenerationId)).ToArray()) { _vestaLifecycleSubscriptions[id].Dispose(); _vestaLifecycleSubscriptions.Remove(id); }
			foreach (var provider in selection.Where(p => !_vestaLifecycleSubscriptions.ContainsKey(p.ProviderGenerationId)))
			{
				IDisposable? subscription = null;
				// Clearing the variable after Add hands ownership to the dictionary; the finally
				// disposes the subscription only if Add throws.
				try { subscription = provider.SubscribeLifecycle(_ =>
				{
					using var inFlight = TryEnterBackgroundWorkProducer();
					if (inFlight is not null) ScheduleSourceCdrFlush(owner);
				}); _vestaLifecycleSubscriptions.Add(provider.ProviderGenerationId, subscription); subscription = null; }
				finally { subscription?.Dispose(); }
			}
		}
	}

	private void ProcessVesta(LocationDataReceivedEventArgs data)
	{
		lock (_vestaGate)
		{
			if (_vestaDecoder is null || _connectorConfig is null || _vestaOwner is null) return;
			var result = _vestaDecoder.Decode(data);
			_vestaHealth?.Observe(result, data.CaptureStream?.Source.Address);
			foreach (var diagnostic in result.Diagnostics)
				_logger.Debug("VESTA capture diagnostic: {Code}", diagnostic.Code);
			// Calls are submitted whether or not location parsing is enabled.
			_sourceCdr!.Submit(_vestaOwner, result.Calls);
			if (!_connectorConfig.EnableLocationParsing)
			{
				if (result.Calls.Count != 0) ScheduleSourceCdrFlush(_vestaOwner);
				return;
			}
			// Only outbound messages with ALI produce location submissions.
			foreach (var message in result.Messages.Where(m => m.Stream.Direction == VestaDirection.Outbound))
			{
				var ali = message.Ali;
				if (ali is null) continue;
				var record = MapVestaAli(message); var request = MapToRequest(record, ali.RawText, null, null, null, CorrelationModeAni, null, "ALI");
				_sourceCdr!.SubmitLocation(_vestaOwner, AliIdentity(message), message.CallId, SourceCdrAuthority.Json(request), ali.Pani, AliContentIdentity(message));
			}
			// A flush is scheduled if any message, inbound or outbound, carried ALI.
			if (result.Calls.Count != 0 || result.Messages.Any(m => m.Ali != null)) ScheduleSourceCdrFlush(_vestaOwner);
		}
	}

	internal static bool TryParseVestaServers(string? value, out System.Net.IPAddress[] addresses)
	{
		addresses = Array.Empty<System.Net.IPAddress>();
		var values = value?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
		if (values.Length == 0 || values.Length > 16 || values.Any(ip => !System.Net.IPAddress.TryParse(ip, out var parsed) || (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !string.Equals(parsed.ToString(), ip, StringComparison.Ordinal)))) return false;
		// Duplicate addresses are dropped.
		addresses = values.Select(System.Net.IPAddress.Parse).Distinct().ToArray();
		return true;
	}
	private static System.Net.IPAddress[] ParseVestaServers(string value)
	{
		if (!TryParseVestaServers(value, out var addresses)) throw new ArgumentException("Invalid VESTA server IP addresses.", nameof(value));
		return addresses;
	}

	internal static string AliIdentity(VestaMessage message)
	{
		var rows = string.Join("\n", message.Ali!.Lines.Select(row => row.TrimEnd()));
		// Keys by call id, then PANI, then empty. Call "7" with lines "A  " and "B" hashes the
		// text "7\nA\nB".
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((message.CallId ?? message.Ali.Pani ?? "") + "\n" + rows)));
	}
	/// <summary>
	/// Omits the call key, so identical ALI text from different calls yields the same hash.
	/// </summary>
	internal static string AliContentIdentity(VestaMessage message) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", message.Ali!.Lines.Select(row => row.TrimEnd())))));

	private void CheckVestaHealth()
	{
		lock (_vestaGate)
		{
			if (_vestaHealth is null || _vestaOwner is null) return;
			// A null source health is still passed on when no source CDR exists.
			var source = _sourceCdr?.GetHealth(_vestaOwner);
			var warning = _vestaHealth.Warning(source);
			if (warning is not null) _logger.Warning("VESTA feed health: {Health}", warning);
		}
	}
}
