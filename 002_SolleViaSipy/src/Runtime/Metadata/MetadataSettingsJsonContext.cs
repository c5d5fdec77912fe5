/*
 * Provides source-generated JSON metadata for SipyMetadataOptions and the shared serializer
 * options that Read uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.Sipy.Runtime.Metadata;

[JsonSerializable(typeof(SipyMetadataOptions))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
internal partial class MetadataSettingsJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Web defaults expect camelCase names, and case-sensitive matching keeps a field such as
    /// "Provider" from binding.
    /// </summary>
    internal static JsonSerializerOptions SettingsOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        TypeInfoResolver = new MetadataSettingsJsonContext()
    };
}
