/*
 * Source-generated System.Text.Json metadata for SipyPrrMetadata, exposed as shared serializer
 * options that resolve types through this context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.Sipy.Runtime.Metadata;

[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(SipyPrrMetadata))]
internal partial class MetadataJsonContext : JsonSerializerContext
{
    internal static JsonSerializerOptions PrrOptions { get; } = new()
    {
        TypeInfoResolver = new MetadataJsonContext()
    };
}
