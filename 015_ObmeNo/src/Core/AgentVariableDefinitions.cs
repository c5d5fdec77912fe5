namespace ObmeNo.Core;

/// <summary>
/// Describes a DataAgent behavior flag: its persisted attribute key, display
/// caption, .NET type discriminator, default value, and sensitivity classification.
/// </summary>
public record AgentVariableDefinition(
    string AttributeKey,
    string Caption,
    string TypeName,
    string DefaultValue = "false",
    bool IsSensitive = false);

/// <summary>
/// Single source of truth for all DataAgent variable schemas.
/// </summary>
public static class AgentVariableDefinitions
{
    /// <summary>
    /// Values are strings, so the defaults are the text "false" rather than a bool, and TypeName
    /// tells how to parse them. Every entry here is off by default and not sensitive, the same
    /// values the record would supply if they were omitted.
    /// </summary>
    public static readonly IReadOnlyList<AgentVariableDefinition> All =
    [
        new AgentVariableDefinition(
            AttributeKey: "disable_log_shipping",
            Caption:      "Disable Datadog Log Shipping",
            TypeName:     "System.Boolean",
            DefaultValue: "false",
            IsSensitive:  false),
        new AgentVariableDefinition(
            AttributeKey: "disable_log_uploads",
            Caption:      "Disable Diagnostic Log Uploads",
            TypeName:     "System.Boolean",
            DefaultValue: "false",
            IsSensitive:  false),
    ];
}
