/*
 * Holds the connector identity used to tag metrics, built from connector configuration.
 */
using System.Diagnostics.Metrics;

namespace ObmeNo.Core.Monitoring
{
    public readonly record struct ConnectorMetricsContext(
        string Name,
        string Type,
        string Version,
        string Tenant)
    {
        /// <summary>
        /// Each missing field gets a default: name and version "unknown", type "SIPY_AUDIO" and
        /// tenant "default". A null configuration throws on the first field access.
        /// </summary>
        public static ConnectorMetricsContext From(ObmeNo.Models.AppConnect.ConnectorDto configuration)
        {
            return new ConnectorMetricsContext(
                configuration.Name ?? "unknown",
                configuration.Type ?? "SIPY_AUDIO",
                configuration.Version ?? "unknown",
                configuration.TenantName ?? "default");
        }
    }
}
