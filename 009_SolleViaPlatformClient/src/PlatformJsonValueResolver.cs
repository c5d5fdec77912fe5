using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace SolleVia.PlatformClient;

/// <summary>
/// Resolves JSON metadata for types handled by configured converters while keeping reflection-based fallback for non-collectible custom types.
/// </summary>
internal sealed class PlatformJsonValueResolver : IJsonTypeInfoResolver
{
    /// <summary>
    /// Receives only types that no configured converter handles and that are not collectible.
    /// </summary>
    private readonly DefaultJsonTypeInfoResolver _nonCollectibleResolver = new();

    public JsonTypeInfo? GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        if (options.Converters.Any(converter => converter.CanConvert(type)))
        {
            // A configured converter owns this type's conversion, so only basic metadata is
            // created and no member discovery runs for it.
            return JsonTypeInfo.CreateJsonTypeInfo(type, options);
        }

        // Types from collectible assemblies are refused rather than handed to the reflection
        // resolver, which would hold metadata for them in its cache.
        if (type.IsCollectible)
        {
            throw new NotSupportedException("Private location configuration values must use JSON values or an explicit converter.");
        }

        return _nonCollectibleResolver.GetTypeInfo(type, options);
    }
}
