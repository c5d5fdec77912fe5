/*
 * Plain data shapes that incoming Service Bus message bodies are deserialized into; CAD365Labs
 * reads them with case-insensitive property names. Every member is nullable because any field may
 * be absent from the JSON. Timestamps stay as raw strings here and are converted later with an
 * invariant-culture parse, where unparsable text becomes null.
 */
using System.Text.Json.Serialization;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Root of one message body; only bodies whose EventType equals ResponseClosed, ignoring case, are
/// turned into incident records.
/// </summary>
public class Azure365LabsIncident
{
    public string? EventType { get; set; }
    public string? Id { get; set; }
    public string? Priority { get; set; }
    public string? IncidentType { get; set; }
    public string? IncidentNumber { get; set; }
    public string? Name { get; set; }
    public string? PhoneNumber { get; set; }
    public string? EndedAt { get; set; }
    public string? StartedAt { get; set; }
    public Azure365LabsCreatedBy? CreatedBy { get; set; }
    public Azure365LabsLocation? Location { get; set; }
    public List<Azure365LabsComment>? Comments { get; set; }
    public List<Azure365LabsDisposition>? Dispositions { get; set; }
    public List<Azure365LabsUnit>? Units { get; set; }
}

public class Azure365LabsLocation
{
    public string? Address { get; set; }
    public string? ApartmentNumber { get; set; }
    /// <summary>
    /// Parsed later as two comma-separated values, optionally wrapped in square brackets, with
    /// longitude first and latitude second.
    /// </summary>
    public string? Geolocation { get; set; }
}

public class Azure365LabsDisposition
{
    public string? Code { get; set; }
    public string? Reason { get; set; }
}

public class Azure365LabsComment
{
    public Azure365LabsCreatedBy? CreatedBy { get; set; }
    public string? CreatedDate { get; set; }
    public string? Text { get; set; }
}

public class Azure365LabsCreatedBy
{
    public string? BadgeNumber { get; set; }
    public string? Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// Each unit becomes one responder on the incident, and the first unit's Agency becomes the
/// incident's agency.
/// </summary>
public class Azure365LabsUnit
{
    public string? Name { get; set; }
    public string? Agency { get; set; }
    public string? AssignedAt { get; set; }
    public string? ClearedAt { get; set; }
    public string? EnRouteAt { get; set; }
    public string? OnSceneAt { get; set; }
}
