/*
 * Condition attribute for classes and structs that pairs a target variable with a configuration
 * key and value. Operator, combination, group and group match default to EqualTo, OnlyIf, 0 and
 * OnlyIf.
 */
namespace ObmeNo.Core;

/// <summary>
/// AllowMultiple lets one type carry several conditions, each with its own Group number.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
public sealed class VisibleIfAttribute(
    string targetVariable,
    string configurationKey,
    string value) : Attribute
{
    public string TargetVariable { get; } = targetVariable;
    public string ConfigurationKey { get; } = configurationKey;
    public string Value { get; } = value;
    public ConnectorVariableConditionOperator Operator { get; set; } = ConnectorVariableConditionOperator.EqualTo;
    public ConnectorVariableConditionMatch Combination { get; set; } = ConnectorVariableConditionMatch.OnlyIf;
    public int Group { get; set; } = 0;
    public ConnectorVariableConditionMatch GroupMatch { get; set; } = ConnectorVariableConditionMatch.OnlyIf;
}
