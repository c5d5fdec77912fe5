using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

/// <summary>
/// Rejects a manifest document containing an explicit JSON null at any depth, before binding.
/// </summary>
internal sealed class RejectExplicitNullConnectorManifestConverter : JsonConverter<ConnectorManifest>
{
    public override bool HandleNull => true;

    public override ConnectorManifest Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        if (ContainsNull(document.RootElement))
            throw new JsonException("Connector manifests cannot contain explicit JSON null values.");
        return JsonSerializer.Deserialize<ConnectorManifest>(document.RootElement, WithoutThisConverter(options))
            ?? throw new JsonException("Connector manifest cannot be null.");
    }

    public override void Write(Utf8JsonWriter writer, ConnectorManifest value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, WithoutThisConverter(options));

    private static bool ContainsNull(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Null) return true;
        if (element.ValueKind == JsonValueKind.Object)
            return element.EnumerateObject().Any(property => ContainsNull(property.Value));
        return element.ValueKind == JsonValueKind.Array && element.EnumerateArray().Any(ContainsNull);
    }

    private static JsonSerializerOptions WithoutThisConverter(JsonSerializerOptions options)
    {
        var clone = new JsonSerializerOptions(options);
        for (var index = clone.Converters.Count - 1; index >= 0; index--)
            if (clone.Converters[index] is RejectExplicitNullConnectorManifestConverter)
                clone.Converters.RemoveAt(index);
        return clone;
    }
}

/// <summary>
/// Reads and writes an enum only as the exact camel-case name of a declared member; numbers and
/// other casings are rejected.
/// </summary>
internal sealed class StrictStringEnumConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    private static readonly IReadOnlyDictionary<string, TEnum> ValuesByName
        = Enum.GetValues<TEnum>().ToDictionary(
            value => JsonNamingPolicy.CamelCase.ConvertName(value.ToString()),
            StringComparer.Ordinal);

    private static readonly IReadOnlyDictionary<TEnum, string> NamesByValue
        = ValuesByName.ToDictionary(pair => pair.Value, pair => pair.Key);

    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var name = reader.GetString();
            if (name is not null && ValuesByName.TryGetValue(name, out var value))
                return value;
        }
        throw new JsonException($"Value must be a camel-case name of enum '{typeof(TEnum).Name}'.");
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        if (!NamesByValue.TryGetValue(value, out var name))
            throw new JsonException($"Value '{value}' is not defined for enum '{typeof(TEnum).Name}'.");
        writer.WriteStringValue(name);
    }
}
