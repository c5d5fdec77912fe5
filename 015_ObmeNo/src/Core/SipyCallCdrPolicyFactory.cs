/*
 * Builds connector CDR policies by registering routes with the source CDR authority. Each route
 * sends call data through AppConnectService using the route's connector token. Connector routes
 * pass a null origin; package routes pass the binding's platform origin. ApplyConfiguration
 * recomputes which Sipy provider IDs are configured, and RequiresSourceCdr answers against that
 * set.
 */
using System.Globalization;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ObmeNo.Core;

/// <summary>
/// Composition-root helper that builds SipyConnector runtime CDR policies.
/// </summary>
internal sealed class SipyCallCdrPolicyFactory
{
    private readonly SourceCdrAuthority _authority;
    private readonly AppConnectService _app;

    public SipyCallCdrPolicyFactory(SourceCdrAuthority authority, AppConnectService app)
    {
        _authority = authority;
        _app = app;
    }

    public bool RequiresSourceCdr(string? providerId)
    {
        return _authority.IsConfiguredProvider(providerId);
    }

    public IConnectorCallCdrPolicy ForConnector(ConnectorDto connector, string? generationId = null)
    {
        // The token is read once so the callback sends with the same token the route was
        // registered under.
        var token = connector.Token;
        return _authority.RegisterRoute(
            token,
            connector.Id.ToString(CultureInfo.InvariantCulture),
            (method, path, body, ct) => _app.SendCallDataAsync(null, token, method, path, body, ct),
            generationId);
    }

    public IConnectorCallCdrPolicy ForPackage(
        ConnectorPlatformBinding binding,
        string generationId)
    {
        // A trailing '/' is removed from the origin before it is captured for sending.
        var origin = binding.PlatformOrigin.ToString().TrimEnd('/');
        return _authority.RegisterRoute(
            binding.ConnectorToken,
            binding.ConnectorId,
            (method, path, body, ct) => _app.SendCallDataAsync(origin, binding.ConnectorToken, method, path, body, ct),
            generationId);
    }

    /// <summary>
    /// Recomputes the provider set consulted by voice-recording adapters.
    /// Invalid SipyConnector configurations are deliberately excluded; their
    /// advertised repair action will help Platform re-save valid persisted
    /// values, without letting concurrent CDR traffic cycle the connector.
    /// </summary>
    public void ApplyConfiguration(IReadOnlyList<ConnectorDto> connectors)
    {
        // The Sipy connectors found here are the only ones whose IDs or names can be accepted
        // below.
        var providers = connectors
            .Where(LocationSipySelection.IsSipy)
            .ToArray();
        // IDs are compared ordinally, so "12" and " 12" are different entries.
        var providerIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var connector in connectors.Where(c => c.Type == "LOCATION" && c.IsActive))
        {
            var resolver = new ConnectorVariableResolver(connector, null);
            if (!resolver.ResolveBool("enable_cdr_parsing", false)
                || !LocationCdrConfiguration.TryValidate(connector, out _))
            {
                continue;
            }

            // A connector carrying the repair-info variable contributes no providers.
            if (connector.Variables.Any(v => v.AttributeKey == "sipy_connectors" && v.TypeName == "SipyConnectorRepairInfo"))
            {
                continue;
            }

            // Resolved IDs take precedence; the name list is read only when ReadIds returns null.
            var resolvedIds = LocationSipySelection.ReadIds(connector);
            if (resolvedIds is not null)
            {
                try
                {
                    var providerIdsForConnector = LocationSipySelection.ParseIds(resolvedIds);
                    // Only IDs that match a known Sipy connector are kept, so unknown IDs are
                    // ignored.
                    providerIds.UnionWith(providerIdsForConnector
                        .Where(id => providers.Any(p => p.Id.ToString(CultureInfo.InvariantCulture) == id)));
                }
                catch (InvalidOperationException)
                {
                    // Invalid resolved IDs are not a valid delivery source.
                }

                // The loop continues even after a parse failure, so invalid IDs never fall back to
                // name matching.
                continue;
            }

            var raw = resolver.ResolveString("sipy_connectors", "") ?? "";
            var names = raw.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Names are matched to Sipy connector names ignoring case; for example, "Main, ,
            // backup" gives ["Main","backup"].
            if (names.Length > 0)
            {
                providerIds.UnionWith(providers
                    .Where(p => names.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                    .Select(p => p.Id.ToString(CultureInfo.InvariantCulture)));
            }
        }

        // The authority's set is replaced as a whole, and it becomes empty when no connector
        // qualifies.
        _authority.SetConfiguredProviders(providerIds);
    }
}
