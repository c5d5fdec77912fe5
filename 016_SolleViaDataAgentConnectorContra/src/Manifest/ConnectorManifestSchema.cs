/*
 * Holds the current manifest schema version, the contracts assembly name, and a factory for strict
 * JSON serializer options used with manifests.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

public static class ConnectorManifestSchema
{
    public const string CurrentVersion = "1.0.0";
    public const string ContractsAssemblyName = "SolleVia.DataAgent.ConnectorContracts";

    /// <summary>
    /// Builds a new options object on every call, so a caller can change its copy without affecting
    /// others. Property names must match camel case exactly, JSON comments are skipped, unknown
    /// properties fail, and nullable annotations are enforced.
    /// </summary>
    public static JsonSerializerOptions CreateSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            ReadCommentHandling = JsonCommentHandling.Skip,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            RespectNullableAnnotations = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters =
            {
                new RejectExplicitNullConnectorManifestConverter(),
                new StrictStringEnumConverter<ConnectorConfigurationValueType>(),
                new StrictStringEnumConverter<ConnectorPackageDependencyKind>(),
                new StrictStringEnumConverter<ConnectorConditionOperator>(),
                new StrictStringEnumConverter<ConnectorUpgradeStrategy>()
            }
        };
    }
}
