/*
 * Resolves an active connector id into its token and settings, and defines the records describing
 * one incident fetch request and its result manifest. Settings come from the connector's in-memory
 * configuration variables, then from its database rows, merged into one case-insensitive map.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;

namespace ObmeNo.Core.IncidentFetch;

public sealed record IncidentFetchRequest(
    string OperationId,
    string CadIncidentId,
    int ConnectorId,
    IncidentFetchSettings Settings,
    long MaximumDocumentBytes = long.MaxValue);

public sealed class FetchConnector(
    string token,
    IncidentFetchSettings settings)
{
    public string Token { get; } = token;

    public IncidentFetchSettings Settings { get; } = settings;

    /// <summary>
    /// Returns a fixed name, so the Token value is never part of the string form.
    /// </summary>
    public override string ToString() => "FetchConnector";
}

public sealed class ConnectorManagerFetchDirectory(
    ConnectorManager connectors,
    Func<AppDBContext> dbContextFactory) : IFetchConnectorDirectory
{
    public async Task<FetchConnector?> FindAsync(int connectorId, CancellationToken cancellationToken)
    {
        var connector = connectors.GetCurrentConfiguration()
            ?.Connectors
            .FirstOrDefault(c => c.Id == connectorId);
        // An unknown or inactive connector, or a blank token, yields null.
        if (connector is not { IsActive: true } || string.IsNullOrWhiteSpace(connector.Token))
            return null;

        // With case-insensitive keys, "Url" and "URL" end up as one entry.
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in connector.Variables.Where(v => v is not null))
            settings[variable.AttributeKey] = variable.Value;

        await using var db = dbContextFactory();
        var persisted = await db.ConnectorVariables
            .Where(v => v.ConnectorId == connectorId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Database rows are applied last, so they override configuration values with the same key.
        foreach (var variable in persisted)
            settings[variable.AttributeKey] = variable.Value;

        return new FetchConnector(connector.Token, new IncidentFetchSettings(settings));
    }
}

public sealed record CadFetchResultManifest(
    string Attempt,
    string Status,
    string CadIncidentId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    JsonElement? Incident,
    IReadOnlyList<CadFetchArtifact> Artifacts,
    string? Error);

public sealed record CadFetchArtifact(
    string Kind,
    string ObjectKey,
    string Sha256,
    long Bytes,
    string ContentType);
