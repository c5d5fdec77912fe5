/*
 * Decides whether a location connector's CDR parsing settings are usable, returning false with a
 * user-facing message for the first problem found. When parsing is off it passes at once.
 * Otherwise it requires the vesta-9000 parser over capture transport, VESTA server addresses and a
 * port, and an explicit, well-formed SIPY connector selection. Only after those pass does it check
 * that the source time zone resolves.
 */
using ObmeNo.Connectors.Location;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Core;

internal static class LocationCdrConfiguration {
    internal static bool TryValidate(ConnectorDto connector, out string error) {
        error = null;
        var variables = new ConnectorVariableResolver(connector, null);
        // The default is false, so an absent variable counts as parsing off and nothing else is
        // checked.
        if (!variables.ResolveBool("enable_cdr_parsing", false)) {
            return true;
        }
        // Both values are trimmed and compared without case; a missing parser type defaults to
        // "vesta-9000", but a missing transport defaults to "serial", which fails the capture
        // requirement.
        if (!string.Equals(variables.ResolveString("cdr_parser_type", "vesta-9000")?.Trim(), "vesta-9000", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(variables.ResolveString("transport_type", "serial")?.Trim(), "capture", StringComparison.OrdinalIgnoreCase)) {
            error = "The vesta-9000 CDR parser requires Wire Capture.";
        } else if (!LocationServiceConnector.TryParseVestaServers(variables.ResolveString("capture_filter_ip", null), out _) ||
            (variables.ResolveInt("capture_filter_port", 9000) is var port && port is <= 0 or > 65535)) {
            // The port defaults to 9000 when unset; values such as 0 or 70000 lead here.
            error = "VESTA requires explicit server IP addresses and a TCP port in 1..65535.";
        } else {
            var ids = LocationSipySelection.ReadIds(connector);
            var names = variables.ResolveString("sipy_connectors", "");
            // A stored variable with the repair type marks a selection needing repair, so it is
            // rejected even when it looks explicit.
            var repairVariable = connector.Variables.Any(variable => variable.AttributeKey == LocationSipySelection.Key &&
                variable.TypeName == LocationSipySelection.RepairTypeName);
            if (!LocationSipySelection.IsExplicit(ids, names) || repairVariable) {
                error = "Select SIPY connectors explicitly before enabling CDR parsing.";
            } else if (ids != null) {
                try {
                    // Called only for its exception; IsExplicit has already required a non-empty
                    // id string here.
                    LocationSipySelection.ParseIds(ids);
                } catch (InvalidOperationException) {
                    error = "Repair the SIPY connector selection before enabling CDR parsing.";
                }
            } else if (names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length == 0) {
                // A name list made only of commas or spaces, such as " , ", passes IsExplicit but
                // splits to nothing.
                error = "Select SIPY connectors explicitly before enabling CDR parsing.";
            }
        }
        // The time zone is checked only when no earlier error was found, so a single message is
        // reported.
        if (error != null) {
            return false;
        }
        var timeZone = variables.ResolveString("cdr_source_timezone", "local")?.Trim();
        try {
            // A blank value or "local" resolves to the machine's own zone id; any other value must
            // be a system time zone identifier.
            TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(timeZone) || string.Equals(timeZone, "local", StringComparison.OrdinalIgnoreCase)
                ? TimeZoneInfo.Local.Id : timeZone);
        } catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) {
            error = "CDR source time zone must be local or a valid time zone identifier.";
        }
        return error == null;
    }
}
