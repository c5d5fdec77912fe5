/*
 * Turns OptionsWhen attributes on a connector type into conditional choice lists, then picks the
 * list that applies to a variable. Build checks each attribute against the declared variables and
 * makes it an option set gated by one "equals" condition on another variable, grouping the sets by
 * target variable. Resolve evaluates the gates of a ConnectorVariable's option sets with
 * ConnectorVariableVisibilityEvaluator and accepts exactly one matching set, checking its choices
 * again. ResolveValue maps the variable's stored value, or the set's default, onto one of those
 * choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObmeNo.Models.Data;
using ObmeNo.Models.Realtime;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace ObmeNo.Core;

internal static class ConnectorVariableOptionDefinitions
{
    public static IReadOnlyDictionary<string, List<ConnectorVariableOptionSet>> Build(
        Type connectorType,
        IReadOnlyCollection<ConnectorVariableAttribute> variables)
    {
        // ToDictionary throws if two declared variables share a name that differs only in case.
        var byName = variables.ToDictionary(
            variable => variable.Name,
            StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, List<ConnectorVariableOptionSet>>(StringComparer.OrdinalIgnoreCase);

        // Every attribute yields one option set, and sets that target the same variable accumulate
        // in that variable's list.
        foreach (var binding in connectorType.GetCustomAttributes<OptionsWhenAttribute>())
        {
            // Both the target variable and the variable it depends on must be declared, with names
            // compared ignoring case.
            if (!byName.TryGetValue(binding.TargetVariable, out var target) ||
                !byName.ContainsKey(binding.ConfigurationKey))
            {
                throw new InvalidOperationException(
                    "Conditional options must reference declared connector variables.");
            }
            if (string.Equals(
                    binding.TargetVariable,
                    binding.ConfigurationKey,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Conditional options cannot depend on their own value.");
            }
            if (target.IsSensitive)
            {
                throw new InvalidOperationException(
                    "Sensitive variables cannot declare public conditional choices.");
            }

            var options = binding.Options.Select(option =>
            {
                // With a split count of 2 only the first bar separates: "a|b|c" gives value "a"
                // and label "b|c", and "a" alone uses "a" for both.
                var pair = option.Split('|', 2);
                return new SelectOption
                {
                    Value = pair[0],
                    Label = pair.Length == 2 ? pair[1] : pair[0]
                };
            }).ToList();
            // The attribute's default takes precedence over the variable's own default, and a null
            // result means no default, which passes the check below.
            var defaultValue = binding.DefaultValue ?? target.DefaultValue;
            // Rejects an empty list, blank values, values equal apart from case such as "X" and
            // "x", and a default that is not one of the values.
            if (options.Count == 0 ||
                options.Any(option => string.IsNullOrWhiteSpace(option.Value)) ||
                options.Select(option => option.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                    options.Count ||
                (defaultValue is not null &&
                 !options.Any(option => string.Equals(
                     option.Value,
                     defaultValue,
                     StringComparison.OrdinalIgnoreCase))))
            {
                throw new InvalidOperationException(
                    "Conditional options require distinct nonblank choices and a valid default.");
            }
            // Keys use the declared spelling of the target name, while the dictionary itself
            // matches any casing.
            if (!result.TryGetValue(target.Name, out var predicates))
            {
                result[target.Name] = predicates = [];
            }
            // Each set is a one-condition "all" group that compares the configuration key's value
            // with binding.Value.
            predicates.Add(new ConnectorVariableOptionSet
            {
                Options = options,
                DefaultValue = defaultValue,
                When = new ConnectorVariableVisibility
                {
                    Match = "all",
                    Conditions =
                    [
                        new ConnectorVariableVisibilityCondition
                        {
                            ConfigurationKey = binding.ConfigurationKey,
                            Operator = "equals",
                            Value = binding.Value
                        }
                    ]
                }
            });
        }
        return result;
    }
}

internal sealed record ConnectorVariableOptionSelection(
    IReadOnlyList<SelectOption> Options,
    string? DefaultValue);

internal static class ConnectorVariableOptions
{
    public static ConnectorVariableOptionSelection? Resolve(
        ConnectorVariable variable,
        IReadOnlyCollection<ConnectorVariable> variables,
        IReadOnlyDictionary<string, string?>? defaults = null)
    {
        // With no option sets the static choices are used, with an empty list standing in for null
        // options.
        if (variable.OptionSets is null)
        {
            return new ConnectorVariableOptionSelection(
                variable.Options ?? new List<SelectOption>(),
                variable.DefaultValue);
        }

        // Sets without a When never match, and taking two is enough to tell none, one and several
        // apart; anything but a single match returns null.
        var matches = variable.OptionSets.Where(set => set?.When is not null &&
        ConnectorVariableVisibilityEvaluator.MatchesConditionGroup(set.When, variables, defaults))
            .Take(2).ToArray();
        if (matches.Length != 1)
        {
            return null;
        }
        var selected = matches[0];
        var selectedValues = selected.Options;
        // Repeats Build's checks on the chosen set, also rejecting null entries and null labels,
        // and compares values after ConnectorVariableValue.Normalize; any failure returns null.
        return selectedValues is null or { Count: 0 } ||
               selected.Options!.Any(option => option is null ||
                                               string.IsNullOrWhiteSpace(option.Value) ||
                                               option.Label is null) ||
               selected.Options!.Select(option => ConnectorVariableValue.Normalize(option.Value))
                  .Distinct(StringComparer.OrdinalIgnoreCase).Count() != selected.Options.Count ||
               (selected.DefaultValue is not null &&
                !selected.Options.Any(option => string.Equals(
                    ConnectorVariableValue.Normalize(option.Value),
                    ConnectorVariableValue.Normalize(selected.DefaultValue),
                    StringComparison.OrdinalIgnoreCase)))
            ? null
            : new ConnectorVariableOptionSelection(
                selected.Options,
                selected.DefaultValue);
    }

    public static string? ResolveValue(
        ConnectorVariable variable,
        IReadOnlyCollection<ConnectorVariable> variables)
    {
        // Passes no visibility defaults, so only the variables' own values decide which set
        // applies.
        var selected = Resolve(variable, variables, defaults: null);
        if (selected is null)
        {
            return null;
        }
        // A blank stored value falls back to the set's default, and the result is the matching
        // option's own Value text rather than the stored text, or null when nothing matches.
        var value = ConnectorVariableValue.Normalize(variable.Value ?? string.Empty);
        if (string.IsNullOrWhiteSpace(value))
        {
            value = ConnectorVariableValue.Normalize(selected.DefaultValue ?? string.Empty);
        }
        return selected.Options.FirstOrDefault(option => string.Equals(
            ConnectorVariableValue.Normalize(option.Value),
            value,
            StringComparison.OrdinalIgnoreCase))?.Value;
    }
}
