/*
 * Turns the VisibleIf attributes declared on a connector type, plus applicable global conditions,
 * into a case-insensitive map from target variable name to a visibility tree in wire form.
 * Conditions are first validated against the declared variable names and then grouped by target.
 * Each group is either kept flat or nested into sub-groups by its Group numbers. The resulting
 * ConnectorVariableVisibility objects use "all"/"any" match strings and "equals"/"notEquals"
 * operators, which is the form ConnectorVariableVisibilityEvaluator walks.
 */
using System.Reflection;
using ObmeNo.Models.Data;

namespace ObmeNo.Core;

/// <summary>
/// Builds authored-intent visibility contracts from connector metadata.
/// </summary>
internal static class ConnectorVariableVisibilityDefinitions
{
    public static IReadOnlyDictionary<string, ConnectorVariableVisibility> Build(
        Type connectorType,
        IReadOnlyCollection<ConnectorVariableAttribute> variables)
    {
        // Declared names, compared case-insensitively; every condition's target and referenced key
        // must appear here.
        var knownVariables = variables
            .Select(variable => variable.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Global conditions are pre-filtered to known variables, so only the type's own attributes
        // can trigger the exceptions below. Inherited attributes are not read.
        var conditions = connectorType.GetCustomAttributes<VisibleIfAttribute>(false)
            .Concat(GlobalConnectorVariables.VisibilityConditions(connectorType)
                .Where(condition => knownVariables.Contains(condition.TargetVariable)
                                    && knownVariables.Contains(condition.ConfigurationKey)))
            .ToArray();

        foreach (var condition in conditions)
        {
            if (!knownVariables.Contains(condition.TargetVariable))
            {
                throw new InvalidOperationException(
                    $"Visibility condition targets undeclared connector variable '{condition.TargetVariable}'.");
            }

            if (!knownVariables.Contains(condition.ConfigurationKey))
            {
                throw new InvalidOperationException(
                    $"Visibility condition for '{condition.TargetVariable}' references undeclared connector variable '{condition.ConfigurationKey}'.");
            }
        }

        var visibilities = new Dictionary<string, ConnectorVariableVisibility>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in conditions.GroupBy(condition => condition.TargetVariable, StringComparer.OrdinalIgnoreCase))
        {
            var members = group.ToArray();
            // All conditions for one target must share a Combination, which becomes the outer
            // Match.
            var combinations = members.Select(condition => condition.Combination).Distinct().ToArray();
            if (combinations.Length != 1)
            {
                throw new InvalidOperationException(
                    $"Visibility conditions for '{group.Key}' must use one consistent match mode.");
            }

            if (members.Any(condition => condition.Group < 0))
            {
                throw new InvalidOperationException(
                    $"Visibility condition groups for '{group.Key}' must be positive numbers.");
            }

            // When every condition is in group 0, the result is flat: one condition list combined
            // by the shared match mode.
            if (members.All(condition => condition.Group == 0))
            {
                visibilities[group.Key] = new ConnectorVariableVisibility
                {
                    Match = ToWireValue(combinations[0]),
                    Conditions = members.Select(ToCondition).ToList()
                };
                continue;
            }

            // Mixed case: each group-0 condition becomes its own single-condition "all" sub-group,
            // and each nonzero group number becomes one sub-group at its first occurrence. For
            // example, Combination Any with A(0), B(1) and C(1) gives any[ all[A], groupMatch[B,
            // C] ], keeping member order.
            var visibilityGroups = new List<ConnectorVariableVisibility>();
            var admittedGroups = new HashSet<int>();
            foreach (var condition in members)
            if (condition.Group == 0)
            {
                visibilityGroups.Add(new ConnectorVariableVisibility
                {
                    Match = "all",
                    Conditions = [ToCondition(condition)]
                });
            }
            else if (admittedGroups.Add(condition.Group))
            {
                var admittedConditions = members.Where(candidate => candidate.Group == condition.Group).ToArray();
                // Members of one numbered group must agree on GroupMatch, which sets that
                // sub-group's Match.
                var groupMatches = admittedConditions.Select(member => member.GroupMatch).Distinct().ToArray();
                if (groupMatches.Length != 1)
                {
                    throw new InvalidOperationException(
                        $"Visibility group {condition.Group} for '{group.Key}' must use one consistent match mode.");
                }

                visibilityGroups.Add(new ConnectorVariableVisibility
                {
                    Match = ToWireValue(groupMatches[0]),
                    Conditions = admittedConditions.Select(ToCondition).ToList()
                });
            }

            // Top-level Conditions stay empty here; the evaluator combines the sub-group results
            // using the outer Match.
            visibilities[group.Key] = new ConnectorVariableVisibility
            {
                Match = ToWireValue(combinations[0]),
                Conditions = [],
                Groups = visibilityGroups
            };
        }

        return visibilities;
    }

    private static ConnectorVariableVisibilityCondition ToCondition(VisibleIfAttribute condition)
    {
        return new ConnectorVariableVisibilityCondition
        {
            ConfigurationKey = condition.ConfigurationKey,
            Operator = ToWireValue(condition.Operator),
            Value = condition.Value
        };
    }

    /// <summary>
    /// Anything other than All maps to "any".
    /// </summary>
    private static string ToWireValue(ConnectorVariableConditionMatch match)
    {
        return match switch
        {
            ConnectorVariableConditionMatch.All => "all",
            _ => "any"
        };
    }

    /// <summary>
    /// Equals is emitted as "equals"; every other operator becomes "notEquals".
    /// </summary>
    private static string ToWireValue(ConnectorVariableConditionOperator op)
    {
        return op switch
        {
            ConnectorVariableConditionOperator.Equals => nameof(ConnectorVariableConditionOperator.Equals).ToLowerInvariant(),
            _ => "notEquals"
        };
    }
}
