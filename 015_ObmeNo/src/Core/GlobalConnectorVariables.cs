/*
 * Defines connector variables shared across connector kinds and merges them into a connector's
 * declared set. Every connector gets the mode and SLA settings. CAD jobs add the earliest-note
 * option, and CAD and audio recorder jobs add the position filter. Connectors whose
 * ConnectorAttribute type is a CAD source also get native report fetch settings, with visibility
 * conditions tied to native_report_fetch_enabled. ConnectorVariableVisibilityDefinitions consumes
 * VisibilityConditions when building visibility trees.
 */
using ObmeNo.Connectors.CAD;
using ObmeNo.Core.Jobs;
using ObmeNo.Models.Data;
using System.Reflection;

namespace ObmeNo.Core;

public static class GlobalConnectorVariables
{
    public const string CadReceivedAtFromEarliestNoteKey = "cad_received_at_from_earliest_note";

    private static readonly ConnectorVariableAttribute[] All =
    [
        new("dataagent_mode", false, typeof(string), "Mode")
        {
            // Options are "value|label" pairs; ValidSlaTiers relies on this format for the SLA
            // entry.
            Options = ["PRODUCTION|Production", "ONBOARDING|Onboarding"],
            DefaultValue = "ONBOARDING",
            Scope = VariableScope.ServerOnly
        },
        new("dataagent_sla_minutes", false, typeof(string), "SLA (minutes)")
        {
            Options = ["0|Unconfigured", "30|30 min", "60|60 min", "240|240 min", "480|480 min"],
            DefaultValue = "0",
            Scope = VariableScope.ServerOnly
        },
    ];

    private static readonly ConnectorVariableAttribute[] CadOnly =
    [
        new(CadReceivedAtFromEarliestNoteKey, false, typeof(bool), "Use earliest CAD note timestamp for Received At")
        {
            DefaultValue = "false",
            Scope = VariableScope.Both
        },
    ];

    private static readonly ConnectorVariableAttribute[] NativeReportFetch =
    [
        new("native_report_fetch_enabled", false, typeof(bool), "Native report fetch")
        {
            DefaultValue = "false",
            Scope = VariableScope.Both
        },
        new("recordfetcher_profile", false, typeof(string), "RecordFetcher profile (file name in the clicker's profiles folder)*")
        {
            Scope = VariableScope.Both
        },
        new("recordfetcher_username", false, typeof(string), "Native report fetch CAD username")
        {
            Scope = VariableScope.ClientOnly
        },
        new("recordfetcher_password", true, typeof(string), "Native report fetch CAD password")
        {
            Scope = VariableScope.ClientOnly
        },
    ];

    /// <summary>
    /// Each of the three fetch settings is conditioned on native_report_fetch_enabled with the
    /// value "true".
    /// </summary>
    private static readonly VisibleIfAttribute[] NativeReportFetchVisibility =
    [
        new("recordfetcher_profile", "native_report_fetch_enabled", "true"),
        new("recordfetcher_username", "native_report_fetch_enabled", "true"),
        new("recordfetcher_password", "native_report_fetch_enabled", "true")
    ];

    /// <summary>
    /// Collected by reflection from the public const string fields of CADSources, matched
    /// case-insensitively.
    /// </summary>
    private static readonly IReadOnlySet<string> CadSourceTypes =
        typeof(CADSources)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field is { IsLiteral: true } && field.FieldType == typeof(string))
            .Select(field => (string)field.GetRawConstantValue()!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static bool IsCadSourceType(string connectorType) => CadSourceTypes.Contains(connectorType);

    /// <summary>
    /// Appends global connector variables to the provided set unless they are already declared.
    /// </summary>
    public static ConnectorVariableAttribute[] WithGlobals(
        ConnectorVariableAttribute[] connectorAttributes,
        Type connectorType)
    {
        // Connector-declared names take precedence. A global with the same name in any casing is
        // skipped, and the connector's own entry keeps its position.
        var existing = connectorAttributes.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        IEnumerable<ConnectorVariableAttribute> globals = All;
        // Two different tests apply here. Job inheritance decides the CAD-only and position
        // globals, while the connector attribute's type decides native report fetch.
        var isCad = connectorType.IsAssignableTo(typeof(CADConnectorJob));
        if (isCad)
        {
            globals = globals.Concat(CadOnly);
        }
        if (isCad || connectorType.IsAssignableTo(typeof(AudioRecorderJob)))
        {
            globals = globals.Concat(PositionFiltered);
        }

        if (IsCadSource(connectorType))
        {
            globals = globals.Concat(NativeReportFetch);
        }

        // Globals are appended after the connector's own variables, in the order All, CadOnly,
        // PositionFiltered, NativeReportFetch.
        var missing = globals.Where(a => !existing.Contains(a.Name));

        var merged = new List<ConnectorVariableAttribute>();
        merged.AddRange(connectorAttributes);
        merged.AddRange(missing);
        return merged.ToArray();
    }

    public static IEnumerable<VisibleIfAttribute> VisibilityConditions(Type connectorType)
    {
        if (!IsCadSource(connectorType))
        {
            return [];
        }

        // Only attributes declared directly on the type are checked. If the connector declares a
        // target itself, the global condition for that target is dropped.
        var declared = connectorType
            .GetCustomAttributes<ConnectorVariableAttribute>(false)
            .Select(attribute => attribute.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return NativeReportFetchVisibility
            .Where(condition => !declared.Contains(condition.TargetVariable));
    }

    public static bool IsCadSource(Type connectorType)
    {
        var attribute = connectorType.GetCustomAttribute<ConnectorAttribute>(false);
        return attribute is not null && CadSourceTypes.Contains(attribute.Type);
    }

    private static readonly ConnectorVariableAttribute[] PositionFiltered =
    [
        new("filter.position_include", false, typeof(string), "Position Inclusion Filter")
        {
            Scope = VariableScope.Both
        },
    ];

    /// <summary>
    /// Parses the value half of each SLA option, giving {0, 30, 60, 240, 480}. This initializer
    /// must stay below All, because static fields initialize in textual order.
    /// </summary>
    public static readonly IReadOnlySet<int> ValidSlaTiers =
        All.First(a => a.Name == "dataagent_sla_minutes")
           .Options
           .Select(o => int.Parse(o.Split('|')[0]))
           .ToHashSet();
}
