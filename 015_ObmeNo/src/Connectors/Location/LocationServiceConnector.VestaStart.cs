/*
 * Applies a changed connector configuration to a running Vesta-feed location connector without
 * restarting it, and starts the Vesta capture pipeline. TryApplyVestaConfiguration returns false
 * unless the connector is live, every transport is running, the identity fields match and the
 * capture settings are unchanged. When it proceeds, it swaps the configuration under _vestaGate,
 * resubscribes events and restores the previous state if any step throws. StartVesta builds the
 * decoder and health tracker, then starts a timer that repeatedly checks feed health and schedules
 * CDR flushes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SolleVia.Location.Core.Transport;
using SolleVia.PlatformClient;
using SolleVia.Sipy.Core.Models;
using SolleVia.Sipy.Core.Services;
using SolleVia.Vesta.Core;
using ObmeNo.Core;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
{
    internal bool TryApplyVestaConfiguration(ConnectorDto configuration)
    {
        // Wait(0) does not block: a concurrent lifecycle transition makes this throw instead of
        // returning false, so the caller must retry rather than fall back.
        if (!_sipyRebindGate.Wait(0)) throw new InvalidOperationException("Location lifecycle transition is in progress; retry configuration application.");
        try
        {
            var current = Configuration;
            var currentConfig = _connectorConfig;
            // A false result means only that in-place application is impossible. candidateConfig
            // is assigned only once the earlier checks pass, and it is read only on the true path.
            if (!(IsRunning && !_disposed && current != null && current.IsActive && configuration.IsActive &&
                currentConfig != null && currentConfig.UsesVestaFeed && _vestaDecoder != null &&
                _transports.Count != 0 && _transports.All(transport => transport.IsRunning) &&
                current.Id == configuration.Id && current.Type == configuration.Type &&
                current.Token == configuration.Token && current.TenantId == configuration.TenantId &&
                TryBuildConfigurationSnapshot(configuration, out var candidateConfig) &&
                candidateConfig.UsesVestaFeed && SameVestaCapture(currentConfig, candidateConfig)))
                return false;
            var currentProviders = _packagedSipyOwner?.GetLocationActivationProviders();
            // Rebind verification runs before any subscription or state changes, so a throw here
            // leaves everything as it was, and the outer finally still releases the gate.
            if (currentProviders is not null) VerifySipyRebind(candidateConfig, currentProviders, false, true);
            UnsubscribeSipyCapabilityChanges();
            try
            {
                // Configuration, _connectorConfig and the provider set change together inside one
                // lock, so readers taking _vestaGate never see a mismatched pair.
                lock (_vestaGate) { Configuration = configuration; _connectorConfig = candidateConfig; ReconcileVestaProviders(candidateConfig); }
                if (currentConfig.EarlyPhaseLocation != candidateConfig.EarlyPhaseLocation)
                    CancelAllEarlyPhaseFallbacks("location settings changed");
                SubscribeEarlyPhaseLifecycleEvents(candidateConfig);
                SubscribeSipyCapabilityChanges(candidateConfig);
                VerifySipyActivation(true);
                return true;
            }
            catch
            {
                try
                {
                    // Rollback restores the previous values, and the finally block resubscribes
                    // with the old config even if reconciliation fails; the original exception is
                    // then rethrown.
                    lock (_vestaGate) { Configuration = current; _connectorConfig = currentConfig; ReconcileVestaProviders(currentConfig); }
                }
                finally
                {
                    SubscribeSipyCapabilityChanges(currentConfig);
                    SubscribeEarlyPhaseLifecycleEvents(currentConfig);
                }
                throw;
            }
        }
        finally { _sipyRebindGate.Release(); }
    }

    /// <summary>
    /// Interfaces and server addresses are compared order-insensitively, so "eth0, ETH1" matches
    /// "eth1,eth0".
    /// </summary>
    private static bool SameVestaCapture(LocationConnectorConfig current, LocationConnectorConfig candidate) =>
        current.TransportType == candidate.TransportType &&
        current.CdrParserType == candidate.CdrParserType &&
        current.CdrSourceTimeZone == candidate.CdrSourceTimeZone &&
        current.CaptureFilterPort == candidate.CaptureFilterPort &&
        current.SipyConnectorIds == candidate.SipyConnectorIds &&
        current.SipyConnectorNames == candidate.SipyConnectorNames &&
        CaptureInterfaces(current).SequenceEqual(CaptureInterfaces(candidate), StringComparer.OrdinalIgnoreCase) &&
        ParseVestaServers(current.CaptureFilterIp).OrderBy(ip => ip.ToString(), StringComparer.Ordinal)
            .SequenceEqual(ParseVestaServers(candidate.CaptureFilterIp).OrderBy(ip => ip.ToString(), StringComparer.Ordinal));

    /// <summary>
    /// Null yields an empty sequence; " eth0,,eth1 " yields eth0 and eth1 after trimming, dropping
    /// empties and removing case-insensitive duplicates.
    /// </summary>
    private static IEnumerable<string> CaptureInterfaces(LocationConnectorConfig config) =>
        (config.CaptureInterfaces ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase);

    private void StartVesta(LocationConnectorConfig config)
    {
        lock (_vestaLifecycleGate)
        {
            _sourceCdr = _scope!.ServiceProvider.GetRequiredService<SourceCdrAuthority>();
            // A fresh GUID in "N" format makes each start's source id distinct, even for the same
            // connector Id.
            _vestaOwner = $"location:{Configuration!.Id}:{Guid.NewGuid():N}";
            _vestaDecoder = new CallFeedParserRegistry().Create(config.CdrParserType, new VestaDecoderOptions
            {
                SourceId = _vestaOwner,
                SourceTimeZone = TimeZoneInfo.FindSystemTimeZoneById(config.CdrSourceTimeZone),
                ServerAddresses = ParseVestaServers(config.CaptureFilterIp)
            });
            _vestaHealth = new VestaFeedHealth(null, ParseVestaServers(config.CaptureFilterIp));
            _vestaSubscriptionsActive = true;
            ReconcileVestaProviders(config);
            // The first tick comes after five seconds, then every five seconds. A tick does
            // nothing if no background-work lease is granted or if the CDR authority or owner has
            // been cleared.
            _vestaRetryTimer = new Timer(_ =>
            {
                using var lease = TryEnterBackgroundWorkProducer();
                if (lease == null || _sourceCdr == null || _vestaOwner == null) return;
                CheckVestaHealth();
                ScheduleSourceCdrFlush(_vestaOwner);
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }
    }
}
