/*
 * Supplies strict serializer options for release sets. Properties are camelCase with exact-case
 * matching, unknown members are rejected, and nulls are omitted on write. A top-level converter
 * scans the whole JSON tree and rejects any explicit null before binding with the same options
 * minus itself. A generic enum converter reads and writes only the exact camelCase member names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleVia.DataAgent.ConnectorContracts.Manifest;

namespace SolleVia.DataAgent.UpgradeGraph;

internal sealed class RejectExplicitNullConnectorReleaseSetConverter
  : JsonConverter<ConnectorReleaseSet>
{
  /// <summary>
  /// With HandleNull true, a bare top-level null also reaches Read, where ContainsNull rejects it
  /// with the explicit-null message.
  /// </summary>
  public override bool HandleNull => true;
  public override ConnectorReleaseSet Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
  {
    // Buffering the value as a document lets the whole tree be checked before any object is built.
    using var document = JsonDocument.ParseValue(ref reader);
    if (ContainsNull(document.RootElement))
      throw new JsonException("Connector release sets cannot contain explicit JSON null values.");
    // Dropping this converter from the options prevents Read from calling itself again for the
    // same type.
    return JsonSerializer.Deserialize<ConnectorReleaseSet>(document.RootElement, WithoutThisConverter(options))
      ?? throw new JsonException("Connector release set cannot be null.");
  }

  public override void Write(Utf8JsonWriter writer, ConnectorReleaseSet value, JsonSerializerOptions options)
    => JsonSerializer.Serialize(writer, value, WithoutThisConverter(options));

  /// <summary>
  /// The scan is recursive and depth-first. Strings, numbers and booleans are never null, and empty
  /// objects and arrays pass.
  /// </summary>
  private static bool ContainsNull(JsonElement element)
  {
    if (element.ValueKind == JsonValueKind.Null) return true;
    if (element.ValueKind == JsonValueKind.Object)
      return element.EnumerateObject().Any(property => ContainsNull(property.Value));
    return element.ValueKind == JsonValueKind.Array && element.EnumerateArray().Any(ContainsNull);
  }

  private static JsonSerializerOptions WithoutThisConverter(JsonSerializerOptions options)
  {
    // The copy leaves the caller's options untouched. Walking backwards keeps RemoveAt from
    // skipping the next converter.
    var clone = new JsonSerializerOptions(options);
    for (var index = clone.Converters.Count - 1; index >= 0; index--)
      if (clone.Converters[index] is RejectExplicitNullConnectorReleaseSetConverter)
        clone.Converters.RemoveAt(index);
    return clone;
  }
}

internal sealed class StrictReleaseSetEnumConverter<TEnum> : JsonConverter<TEnum>
  where TEnum : struct, Enum
{
  /// <summary>
  /// Keys are the camelCase forms of member names, for example FooBar becomes "fooBar". Lookup is
  /// ordinal, so "FooBar" in JSON is rejected.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, TEnum> ValuesByName
    = Enum.GetValues<TEnum>().ToDictionary(
      value => JsonNamingPolicy.CamelCase.ConvertName(value.ToString()),
      StringComparer.Ordinal);

  private static readonly IReadOnlyDictionary<TEnum, string> NamesByValue
    = ValuesByName.ToDictionary(pair => pair.Value, pair => pair.Key);

  /// <summary>
  /// Numbers, nulls and names in any other casing all fall through to the exception.
  /// </summary>
  public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
  {
    if (reader.TokenType == JsonTokenType.String)
    {
      var name = reader.GetString();
      if (name is not null && ValuesByName.TryGetValue(name, out var value))
        return value;
    }
    throw new JsonException(
      $"Value must be a canonical camel-case name for enum '{typeof(TEnum).Name}'.");
  }

  public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
  {
    // A value cast from an integer that no member defines throws here instead of being written as
    // a number.
    if (!NamesByValue.TryGetValue(value, out var name))
      throw new JsonException($"Value '{value}' is not defined for enum '{typeof(TEnum).Name}'.");
    writer.WriteStringValue(name);
  }
}

/// <summary>Reusable deterministic JSON serializer options for release-set contracts.</summary>
public static class ConnectorReleaseSetJson
{
  /// <summary>
  /// Each call returns a new instance, so callers can adjust it without affecting others. Omitting
  /// nulls on write keeps this serializer's own output readable by the null-rejecting converter.
  /// </summary>
  public static JsonSerializerOptions CreateSerializerOptions()
    => new()
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      PropertyNameCaseInsensitive = false,
      RespectNullableAnnotations = true,
      UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
      Converters =
      {
        new RejectExplicitNullConnectorReleaseSetConverter(),
        new StrictReleaseSetEnumConverter<ConnectorDependentActionKind>(),
        new StrictReleaseSetEnumConverter<ConnectorUpgradeStrategy>(),
        new StrictReleaseSetEnumConverter<ConnectorNewWorkCutoverCondition>(),
        new StrictReleaseSetEnumConverter<ConnectorDrainCompletionCondition>(),
        new StrictReleaseSetEnumConverter<ConnectorDrainTimeoutAction>(),
        new StrictReleaseSetEnumConverter<ConnectorGenerationLeaseReleaseCondition>(),
        new StrictReleaseSetEnumConverter<ConnectorRuntimeRollbackAction>(),
        new StrictReleaseSetEnumConverter<ConnectorReleaseSetFailurePolicy>(),
        new StrictReleaseSetEnumConverter<ConnectorDependencyBindingState>(),
        new StrictReleaseSetEnumConverter<ConnectorInstallationState>()
      }
    };
}
