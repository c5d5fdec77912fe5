/*
 * Decides whether a connector variable is active by evaluating its visibility tree against the
 * other variables' effective values. Each public call builds a fresh Evaluation that indexes
 * variables by AttributeKey, memoizes results and tracks in-progress keys. As a result, dependency
 * chains are resolved recursively once per call, and cycles resolve to inactive. Both condition
 * values and actual values pass through ConnectorVariableValue, so comparisons ignore quoting,
 * case and boolean spelling.
 */
using ObmeNo.Models.Data;

namespace ObmeNo.Core;

/// <summary>
/// Shared evaluator for metadata-driven variable visibility.
/// </summary>
internal static class ConnectorVariableVisibilityEvaluator
{
    public static bool IsActive(
        ConnectorVariable variable,
        IReadOnlyCollection<ConnectorVariable> variables,
        IReadOnlyDictionary<string, string>? defaultValues = null)
    {
        return new Evaluation(variables, defaultValues).IsActive(variable);
    }

    public static bool MatchesConditionGroup(
        ConnectorVariableVisibility group,
        IReadOnlyCollection<ConnectorVariable> variables,
        IReadOnlyDictionary<string, string>? defaultValues = null)
    {
        return new Evaluation(variables, defaultValues).MatchesGroup(group);
    }

    private sealed class Evaluation
    {
        private readonly IReadOnlyDictionary<string, string>? _defaultValues;
        private readonly Dictionary<string, ConnectorVariable> _variablesByKey;
        private readonly Dictionary<string, bool> _memo;
        private readonly HashSet<string> _evaluating;
        private readonly HashSet<string> _cyclicVariables;

        public Evaluation(
            IReadOnlyCollection<ConnectorVariable> variables,
            IReadOnlyDictionary<string, string>? defaultValues)
        {
            _defaultValues = defaultValues;
            // Case-insensitive lookup; when keys repeat, the first variable wins.
            _variablesByKey = variables
                .GroupBy(candidate => candidate.AttributeKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            _memo = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _evaluating = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _cyclicVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public bool IsActive(ConnectorVariable variable)
        {
            if (_memo.TryGetValue(variable.AttributeKey, out var memoized))
            {
                return memoized;
            }

            // Re-entering a key that is still being evaluated means a cycle. Every key currently
            // in progress is marked cyclic, and this branch reports inactive.
            if (!_evaluating.Add(variable.AttributeKey))
            {
                _cyclicVariables.UnionWith(_evaluating);
                _cyclicVariables.Add(variable.AttributeKey);
                return false;
            }

            // No visibility rule means active. Cyclic keys are forced to false even if their tree
            // matched, and that false is memoized.
            var isActive = variable.Visibility is not { } visibility || MatchesGroup(visibility);
            if (_cyclicVariables.Contains(variable.AttributeKey))
            {
                isActive = false;
            }
            _evaluating.Remove(variable.AttributeKey);
            _memo[variable.AttributeKey] = isActive;
            return isActive;
        }

        public bool MatchesGroup(ConnectorVariableVisibility group)
        {
            // Leaf conditions and nested groups are evaluated together and combined by Match. An
            // empty group or an unrecognized Match yields false.
            var matches = (group.Conditions ?? [])
                .Select(Matches)
                .Concat((group.Groups ?? [])
                    .Select(MatchesGroup))
                .ToArray();
            if (matches.Length == 0)
            {
                return false;
            }

            return group.Match?.ToLowerInvariant() switch
            {
                "all" => matches.All(match => match),
                "any" => matches.Any(match => match),
                _ => false
            };
        }

        private bool Matches(ConnectorVariableVisibilityCondition condition)
        {
            // A condition on a missing or hidden variable never matches, so hiding propagates down
            // dependency chains.
            if (!_variablesByKey.TryGetValue(condition.ConfigurationKey, out var variable) ||
                !IsActive(variable))
            {
                return false;
            }

            string? externalDefault = null;
            _defaultValues?.TryGetValue(condition.ConfigurationKey, out externalDefault);
            var actual = ResolveEffectiveValue(variable, externalDefault);
            // The expected value is normalized the same way. For example, a Boolean variable with
            // value "Yes" and a condition value of "1" both become "true". An unparsable expected
            // value fails the condition.
            if (!ConnectorVariableValue.TryNormalizeForType(variable, condition.Value, out var expected))
            {
                return false;
            }

            var matches = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            // Unknown operators fail. With notEquals, an unresolvable actual value (null) counts
            // as not matching, so the condition passes.
            return string.Equals(condition.Operator, nameof(ConnectorVariableConditionOperator.Equals), StringComparison.OrdinalIgnoreCase)
                ? matches
                : string.Equals(condition.Operator, "notEquals", StringComparison.OrdinalIgnoreCase) && !matches;
        }
    }

    /// <summary>
    /// Precedence is the variable's current value, then the caller-supplied default for its key,
    /// then the variable's own DefaultValue. The first that normalizes for the type wins; otherwise
    /// the result is null.
    /// </summary>
    private static string? ResolveEffectiveValue(ConnectorVariable variable, string? externalDefault)
    {
        if (ConnectorVariableValue.TryNormalizeForType(variable, variable.Value, out var currentValue))
        {
            return currentValue;
        }

        if (ConnectorVariableValue.TryNormalizeForType(variable, externalDefault, out var defaultValue))
        {
            return defaultValue;
        }

        return ConnectorVariableValue.TryNormalizeForType(variable, variable.DefaultValue, out var attributeDefault)
            ? attributeDefault
            : null;
    }
}
