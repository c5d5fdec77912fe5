/*
 * Describes a connector configuration variable: the stored columns (key, type name, caption,
 * value, sensitivity, modification time) plus properties that the Entity Framework NotMapped
 * attribute keeps out of the database, such as defaults, options, visibility rules and scope.
 * Visibility rules nest, because each has a match mode, a list of key, operator and value
 * conditions, and optional sub-groups of further rules. An option set pairs one such rule with its
 * options and an optional default.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ObmeNo.Core;
using ObmeNo.Models.Realtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ObmeNo.Models.Data;

public class ConnectorVariable
{
    public int Id { get; set; }
    public required int ConnectorId { get; set; }
    public required string AttributeKey { get; set; }
    public required string TypeName { get; set; }
    public required string Caption { get; set; }
    public string? Value { get; set; }
    public bool IsSensitive { get; set; }

    [NotMapped] public string? DefaultValue { get; set; }

    public DateTime? LastModifiedAt { get; set; }

    [NotMapped] public ConnectorVariableVisibility? Visibility { get; set; }

    [NotMapped] public List<SelectOption>? Options { get; set; }

    /// <summary>
    /// Both serializers use the key optionSets and drop it when null, so absent option sets leave
    /// no key in the output.
    /// </summary>
    [NotMapped]
    [JsonProperty("optionSets", NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonPropertyName("optionSets")]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<ConnectorVariableOptionSet>? OptionSets { get; set; }

    [NotMapped] public Dictionary<string, List<string>>? ArrayColumnOptions { get; set; }

    /// <summary>
    /// Both serializers write Scope as the enum member's name rather than its number.
    /// </summary>
    [NotMapped]
    [JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public VariableScope Scope { get; set; }
}

public sealed class ConnectorVariableOptionSet
{
    public required ConnectorVariableVisibility When { get; set; }
    public required List<SelectOption> Options { get; set; }

    /// <summary>
    /// A null default is left out of the output under either serializer.
    /// </summary>
    [JsonProperty("defaultValue", NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonPropertyName("defaultValue")]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? DefaultValue { get; set; }
}

public sealed class ConnectorVariableVisibility
{
    public required string Match { get; set; }
    public required List<ConnectorVariableVisibilityCondition> Conditions { get; set; }

    /// <summary>
    /// Groups holds the same type, so rules can nest to any depth; null groups are omitted from the
    /// JSON.
    /// </summary>
    [JsonProperty("groups", NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonPropertyName("groups")]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<ConnectorVariableVisibility>? Groups { get; set; }
}

public sealed class ConnectorVariableVisibilityCondition
{
    public required string ConfigurationKey { get; set; }
    public required string Operator { get; set; }
    public required string Value { get; set; }
}
