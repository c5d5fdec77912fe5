/*
 * Sets the OTLP exporter retry setting to in-memory when the configuration leaves it missing,
 * empty or whitespace, keeping any value already given.
 */
using Microsoft.Extensions.Configuration;

namespace ObmeNo.Core.Monitoring;

public static class OtlpExporterRetry
{
    public const string ConfigurationKey = "OTEL_DOTNET_EXPERIMENTAL_OTLP_RETRY";
    public const string InMemory = "in_memory";

    public static void ApplyDefault(IConfiguration configuration)
    {
        if (string.IsNullOrWhiteSpace(configuration[ConfigurationKey]))
        {
            configuration[ConfigurationKey] = InMemory;
        }
    }
}
