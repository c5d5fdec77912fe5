/*
 * Defines the result shapes of an incident-fetch run and a string settings view. Outcomes come
 * only from two factories, each fixing the status string, and settings lookups treat blank values
 * as missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ObmeNo.Core.IncidentFetch;

/// <summary>
/// A document produced by an incident-fetch execution.
/// </summary>
public sealed record IncidentFetchDocument(
    string Kind,
    string Path,
    string ContentType,
    string? ExpectedSha256 = null,
    string? ContainedIn = null,
    bool Transient = false);

/// <summary>The result of executing an incident-fetch agent process.</summary>
public sealed record IncidentFetchOutcome(
    string Status,
    string? Error,
    IReadOnlyList<IncidentFetchDocument> Documents,
    JsonElement? Incident = null)
{
    /// <summary>
    /// The params array becomes Documents, so a call with no arguments yields an empty list;
    /// Incident stays null.
    /// </summary>
    public static IncidentFetchOutcome Completed(params IncidentFetchDocument[] documents) =>
        new("completed", null, documents);

    /// <summary>
    /// An empty array rather than null keeps Documents safe to enumerate on failure.
    /// </summary>
    public static IncidentFetchOutcome Failed(string error) =>
        new("failed", error, Array.Empty<IncidentFetchDocument>());
}

/// <summary>Flat string view of the incident-fetch connector's Agent settings.</summary>
public sealed class IncidentFetchSettings
{
    public static readonly IncidentFetchSettings Empty = new(new Dictionary<string, string>());

    private readonly IReadOnlyDictionary<string, string> values;

    public IncidentFetchSettings(IReadOnlyDictionary<string, string> values)
    {
        this.values = values;
    }

    /// <summary>
    /// Returns null for an absent key or a blank value, so "  " yields null.
    /// </summary>
    public string? Get(string key) => values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// Only the type name prints, keeping setting values out of formatted output.
    /// </summary>
    public override string ToString() => "IncidentFetchSettings";
}
