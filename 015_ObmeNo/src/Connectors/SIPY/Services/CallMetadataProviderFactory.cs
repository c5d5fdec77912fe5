/*
 * Picks the call metadata provider for a configured name and falls back to SIPREC XML parsing.
 * Create rejects a null logger, then CreateProvider normalizes the name and switches on it. An i3
 * provider is used only when the caller passes one in. Unrecognized names go through a fallback
 * that logs a warning and still returns the SIPREC XML provider.
 */
using Serilog;

namespace ObmeNo.Connectors.SIPY.Services;

internal static class CallMetadataProviderFactory
{
    internal static string NormalizeProviderName(string providerName)
    {
        // A null name becomes empty and " I3 " becomes "i3", so matching ignores case and
        // surrounding spaces.
        return providerName?.Trim().ToLowerInvariant() ?? string.Empty;
    }

    public static ICallMetadataProvider Create(
        string providerName,
        ILogger logger,
        I3CallMetadataProvider? i3Provider = null)
    {
        ArgumentNullException.ThrowIfNull(logger);

        return CreateProvider(providerName, logger, i3Provider);
    }

    private static ICallMetadataProvider CreateProvider(
        string providerName,
        ILogger logger,
        I3CallMetadataProvider? i3Provider)
    {
        var normalizedProvider = NormalizeProviderName(providerName);

        switch (normalizedProvider)
        {
            // An empty or null name goes to the SIPREC XML provider without any warning.
            case "":
            case "siprec_xml":
                return new SipRecXmlMetadataProvider(logger);
            case "i3":
                // The cast gives both sides of ?? a common type. Without an injected i3 provider,
                // a placeholder provider named "i3" is returned instead of failing.
                return (ICallMetadataProvider?)i3Provider ?? new UnavailableCallMetadataProvider(
                    "i3",
                    "The i3 metadata provider requires Sipy:I3:Enabled=true; continuing with structural SIPREC metadata.");
            case "prr":
                return new PrrCallMetadataProvider();
            case "api":
                throw new InvalidOperationException(
                    "The External API metadata provider has been removed. Select siprec_xml, i3 or prr.");
            default:
                // Passes the raw name, not the normalized one, so the warning shows the name as it
                // was configured.
                return CreateDefaultForUnknownProvider(providerName, logger);
        }
    }

    private static ICallMetadataProvider CreateDefaultForUnknownProvider(string providerName, ILogger logger)
    {
        logger.Warning(
            "Unknown SIPY metadata provider {Provider}; using {DefaultProvider}",
            providerName,
            "siprec_xml");

        return new SipRecXmlMetadataProvider(logger);
    }

}
