using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;

namespace ObmeNo.Connectors.PELVIREL.Services;

internal static class PelvirelLegacyConfiguration
{
    public const string SipHeaderKey = "Pelvirel:SipToLrdiHeaderName";

    /// <summary>
    /// Copies the header setting from the given configuration into the database, only for
    /// PELVIREL_AUDIO connectors that do not have it stored yet. Empty values are not copied. The
    /// caller must save the changes.
    /// </summary>
    public static void PreserveHeader(AppDBContext db, ConnectorDto configuration)
    {
        if (configuration.Type != "PELVIREL_AUDIO") return;
        bool exists = db.ConnectorVariables.Any(v =>
            v.ConnectorId == configuration.Id && v.AttributeKey == SipHeaderKey);
        if (exists) return;

        var variable = configuration.Variables.FirstOrDefault(v => v.AttributeKey == SipHeaderKey);
        if (string.IsNullOrWhiteSpace(variable?.Value)) return;

        db.ConnectorVariables.Add(new ConnectorVariable
        {
            ConnectorId = configuration.Id,
            AttributeKey = SipHeaderKey,
            Value = variable.Value,
            LastModifiedAt = variable.LastModifiedAt,
            TypeName = "String",
            Caption = "SIP to LRDI Header Name",
            Scope = ObmeNo.Core.VariableScope.Both
        });
    }

    /// <summary>
    /// Returns the fallback when the configuration has a non-empty header or when nothing is
    /// stored. Otherwise it returns the stored value with spaces trimmed.
    /// </summary>
    public static string ResolveHeader(Func<AppDBContext> database,
        ConnectorDto configuration, string fallback)
    {
        // A non-empty header in the current configuration wins; otherwise use the stored variable.
        if (configuration.Variables.Any(v =>
            v.AttributeKey == SipHeaderKey && !string.IsNullOrWhiteSpace(v.Value)))
            return fallback;

        using var db = database();
        var header = db.ConnectorVariables.AsNoTracking()
            .Where(v => v.ConnectorId == configuration.Id && v.AttributeKey == SipHeaderKey)
            .Select(v => v.Value)
            .SingleOrDefault();
        return string.IsNullOrWhiteSpace(header) ? fallback : header.Trim();
    }
}
