/*
 * Defines connector package contract data: a host version range, a guard on capability type
 * arguments, and a call-line record that DataContract and System.Text.Json both serialize with the
 * same lowercase names. In that record, RuleId and InputField are left out of the output when
 * null, while Revision defaults to 0 and is still written.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>Host compatibility range for a package.</summary>
public sealed record ConnectorVersionRange(string MinimumInclusive, string? MaximumExclusive = null);

internal static class ConnectorCapabilityTypeGuard
{
    /// <summary>
    /// Checked at run time because the generic constraint alone still accepts classes and the bare
    /// marker interface.
    /// </summary>
    public static void EnsureContractInterface<TCapability>() where TCapability : class, IConnectorCapability
    {
        var type = typeof(TCapability);
        // Rejects the marker itself, any non-interface, a non-visible interface, and an interface
        // from another assembly; for example, a class implementing IConnectorCapability fails the
        // IsInterface test.
        if (type == typeof(IConnectorCapability) || !type.IsInterface || !type.IsVisible
            || type.Assembly != typeof(IConnectorCapability).Assembly)
        {
            throw new ArgumentException(
                $"Capability type '{type.FullName}' must be a public, non-marker capability interface " +
                $"declared in '{typeof(IConnectorCapability).Assembly.GetName().Name}'.");
        }
    }
}

/// <summary>Package-declared evidence that one call line is valid for a specific method/reason pair.</summary>
[DataContract]
public sealed record ConnectorCallLineType(
    [property: DataMember(Name = "value"), JsonPropertyName("value")] string Value,
    [property: DataMember(Name = "method"), JsonPropertyName("method")] string Method,
    [property: DataMember(Name = "reason"), JsonPropertyName("reason")] string Reason,
    [property: DataMember(Name = "ruleId", EmitDefaultValue = false), JsonPropertyName("ruleId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RuleId = null,
    [property: DataMember(Name = "inputField", EmitDefaultValue = false), JsonPropertyName("inputField"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InputField = null,
    [property: DataMember(Name = "revision"), JsonPropertyName("revision")] long Revision = 0);
