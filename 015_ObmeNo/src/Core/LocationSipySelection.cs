/*
 * Manages which SIPY audio connectors a location connector uses, stored in the sipy_connectors
 * variable either as comma-separated names or as comma-separated numeric connector ids. The
 * variable's type name picks the form: IdTypeName marks ids, RepairTypeName marks a selection
 * needing repair, and other values are read as names. Helpers parse ids, decide whether cloud
 * values replace local ones, migrate names to ids against the connector inventory, filter
 * providers against the selection, and build selection options. An empty id string selects every
 * provider, while null ids fall back to names.
 */
using System.Globalization;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Core;

internal static class LocationSipySelection {
    internal const string Key = "sipy_connectors", IdTypeName = "SipyConnectorIdInfo", RepairTypeName = "SipyConnectorRepairInfo";
    /// <summary>
    /// For this key a stored id or repair type survives a refresh; any other key or stored type
    /// takes the declared type.
    /// </summary>
    internal static string RefreshTypeName(string key, string declaredType, string storedType) =>
        key == Key && storedType is IdTypeName or RepairTypeName ? storedType : declaredType;
    /// <summary>
    /// Returns null when the selection is not in id form; SingleOrDefault throws if two id
    /// variables share the key.
    /// </summary>
    internal static string ReadIds(ConnectorDto configuration) =>
        configuration.Variables.SingleOrDefault(variable => variable.AttributeKey == Key && variable.TypeName == IdTypeName)?.Value;

    /// <summary>
    /// A local id selection gives way to a non-id cloud value only if the cloud timestamp is later;
    /// a missing local time counts as MinValue, and a null cloud timestamp compares false, so the
    /// local value stays.
    /// </summary>
    internal static bool AcceptCloudSelection(ConnectorVariable local, string cloudType, DateTime? cloudTimestamp) {
        if (local.TypeName == IdTypeName && cloudType != IdTypeName) {
            return cloudTimestamp > (local.LastModifiedAt ?? DateTime.MinValue);
        }
        return true;
    }
    /// <summary>
    /// The local repair marker survives when the cloud returns the same value with no type, the
    /// plain name type, or the repair type; otherwise the cloud type is used, defaulting to
    /// "SipyConnectorInfo".
    /// </summary>
    internal static string CloudTypeName(ConnectorVariable local, string cloudValue, string cloudType) =>
        local.TypeName == RepairTypeName && local.Value == cloudValue && cloudType is null or "SipyConnectorInfo" or RepairTypeName
            ? RepairTypeName : cloudType ?? "SipyConnectorInfo";
    /// <summary>
    /// Canonical means digits only with no leading zeros: "3,12" passes, while "03", "+3", "3, 12",
    /// "0", "3,3" or "3,," throw. An empty string yields an empty array.
    /// </summary>
    internal static string[] ParseIds(string value) {
        if (value.Length == 0) {
            return [];
        }
        var result = value.Split(',');
        if (result.Any(id => !int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0 ||
            id != parsed.ToString(CultureInfo.InvariantCulture)) || result.Distinct(StringComparer.Ordinal).Count() != result.Length) {
            throw new InvalidOperationException("SIPY connector IDs must be distinct positive canonical integers.");
        }
        return result;
    }
    /// <summary>
    /// Null ids fall back to names, which must hold non-whitespace; non-null ids are explicit only
    /// when non-empty.
    /// </summary>
    internal static bool IsExplicit(string ids, string names) => ids != null ? ids.Length > 0 : !string.IsNullOrWhiteSpace(names);
    /// <summary>
    /// With ids, every provider is fetched and filtered by instance id, and an empty list keeps all
    /// of them; with null ids, name filtering is left to the source.
    /// </summary>
    internal static IReadOnlyList<T> Resolve<T>(ILocationSipyCapabilitySource source, string ids, string names) where T : class, ILocationProviderCapability {
        if (ids == null) {
            return source.Resolve<T>(names);
        }
        var selected = ParseIds(ids);
        return source.Resolve<T>(null).Where(provider => selected.Length == 0 || selected.Contains(provider.ProviderInstanceId, StringComparer.Ordinal)).ToArray();
    }
    internal static bool Matches(string ids, string names, string instanceId, string name) => ids == null
        ? string.IsNullOrWhiteSpace(names) || names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(name, StringComparer.OrdinalIgnoreCase)
        : ids.Length == 0 || ParseIds(ids).Contains(instanceId, StringComparer.Ordinal);
    /// <summary>
    /// Ids compare ordinally with instance ids and names compare without case with provider names;
    /// null names select nothing and cannot fail, while malformed ids throw from ParseIds.
    /// </summary>
    internal static void RequireAvailable(string ids, string names, IEnumerable<(string InstanceId, string ProviderName)> inventory) {
        var configured = inventory.ToArray();
        var selected = ids == null ? names?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [] : ParseIds(ids);
        if (selected.Any(value => !configured.Any(provider => string.Equals(value, ids != null ? provider.InstanceId : provider.ProviderName, ids != null ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)))) {
            throw new InvalidOperationException("Location explicitly selects an unavailable SIPY connector.");
        }
    }

    /// <summary>
    /// Returns false without an error when there is nothing to migrate. Returns false with an error
    /// when a name maps to anything but one positive-id SIPY connector. Example: "Alpha, beta" with
    /// Alpha id 4 and Beta id 7 becomes "4,7", but a second "alpha" makes the selection ambiguous.
    /// </summary>
    internal static bool TryMigrate(ConnectorDto location, IReadOnlyList<ConnectorDto> inventory, out string error) {
        error = null;
        var variable = location.Variables.SingleOrDefault(variable => variable.AttributeKey == Key);
        if (variable == null || variable.TypeName == IdTypeName) {
            return false;
        }
        var normalized = ConnectorVariableValue.Normalize(variable.Value ?? "");
        var names = normalized.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A value of only separators is an error, but an empty or blank value migrates to an empty
        // id list, which selects every provider.
        if (names.Length == 0 && !string.IsNullOrWhiteSpace(normalized)) {
            error = "Legacy SIPY selection contains only separators; repair the selection before migration.";
            return false;
        }
        var ids = new List<string>();
        foreach (var name in names) {
            var matches = inventory.Where(provider => IsSipy(provider) && provider.Id > 0 && string.Equals(provider.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1) {
                error = "Legacy SIPY selection contains a missing or ambiguous name; repair the selection before migration.";
                return false;
            }
            var id = matches[0].Id.ToString(CultureInfo.InvariantCulture);
            // Two names that resolve to the same connector store its id only once.
            if (!ids.Contains(id)) {
                ids.Add(id);
            }
        }
        variable.Value = string.Join(',', ids);
        variable.TypeName = IdTypeName;
        return true;
    }
    internal static bool IsSipy(ConnectorDto connector) => string.Equals(connector.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Option values are ids for id and repair selections and names otherwise. Labels add the
    /// tenant, a disabled mark, and the id when another SIPY connector shares both name and tenant.
    /// Grouping by value keeps the first option, so providers with the same name collapse into one
    /// option in name mode.
    /// </summary>
    internal static List<SelectOption> Options(ConnectorVariable variable, IReadOnlyList<ConnectorDto> inventory) {
        var useIds = variable.TypeName is IdTypeName or RepairTypeName;
        var options = inventory.Where(provider => IsSipy(provider) && provider.Id > 0)
            .OrderBy(provider => provider.Name, StringComparer.OrdinalIgnoreCase)
            .Select(provider => new SelectOption {
                Value = useIds ? provider.Id.ToString(CultureInfo.InvariantCulture) : provider.Name,
                Label = provider.Name + (string.IsNullOrWhiteSpace(provider.TenantName) ? "" : " (" + provider.TenantName + ")") +
                    (provider.IsActive ? "" : " (disabled)") + (inventory.Any(other => IsSipy(other) && other.Id > 0 && other.Id != provider.Id &&
                    string.Equals(other.Name, provider.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(other.TenantName, provider.TenantName, StringComparison.OrdinalIgnoreCase)) ? $" (ID {provider.Id})" : "")
            })
            .GroupBy(option => option.Value, StringComparer.Ordinal).Select(group => group.First()).ToList();
        // Stored values missing from the inventory options are appended as unavailable so they
        // stay visible; repair selections are skipped, and entries here are not trimmed.
        foreach (var value in (variable.TypeName != RepairTypeName ? variable.Value : null)?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? []) {
            if (!options.Any(option => option.Value == value)) {
                options.Add(new SelectOption { Value = value, Label = value + " (unavailable)" });
            }
        }
        return options;
    }
}
