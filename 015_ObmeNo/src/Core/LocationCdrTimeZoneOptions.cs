using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Core;

/// <summary>
/// Fills the option list of a LOCATION connector's cdr_source_timezone variable, with a "local"
/// entry first, followed by the system time zones ordered by base UTC offset and then by id.
/// Connectors of another type, or those without the variable, are left unchanged.
/// </summary>
internal static class LocationCdrTimeZoneOptions {
    public static void Populate(ConnectorDto connector) {
        if (connector.Type != "LOCATION") {
            return;
        }
        var variable = connector.Variables.FirstOrDefault(variable => variable.AttributeKey == "cdr_source_timezone");
        if (variable == null) {
            return;
        }
        var options = new List<SelectOption> { new SelectOption { Value = "local", Label = "Agent system time zone (" + TimeZoneInfo.Local.Id + ")" } };
        // UTC and Local are appended and duplicates removed by id, so each appears once even when
        // missing from the system list.
        var zones = TimeZoneInfo.GetSystemTimeZones().Append(TimeZoneInfo.Utc).Append(TimeZoneInfo.Local)
            .DistinctBy(zone => zone.Id, StringComparer.Ordinal).OrderBy(zone => zone.BaseUtcOffset).ThenBy(zone => zone.Id, StringComparer.Ordinal);
        foreach (var zone in zones) {
            options.Add(new SelectOption { Value = zone.Id, Label = zone.DisplayName + " — " + zone.Id });
        }
        // Keeps a saved value that matches no option selectable; for example " Local " differs
        // from "local" exactly, so it is added with the agent label.
        if (!string.IsNullOrWhiteSpace(variable.Value) && !options.Any(option => option.Value == variable.Value)) {
            options.Add(new SelectOption { Value = variable.Value, Label = string.Equals(variable.Value.Trim(), "local", StringComparison.OrdinalIgnoreCase)
                ? "Agent system time zone (" + TimeZoneInfo.Local.Id + ")" : variable.Value + " (saved selection)" });
        }
        variable.Options = options;
    }
}
