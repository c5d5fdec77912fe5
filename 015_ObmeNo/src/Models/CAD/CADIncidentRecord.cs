/*
 * Models one CAD incident with its caller, location, call-taker and timestamp fields, plus lists
 * of notes, responders and additional personnel, and a separate per-unit state record. Metadata,
 * AdditionalIncidentFieldsJson and CorrelationKey carry both the Newtonsoft and the
 * System.Text.Json ignore attributes, so neither library writes them. The responder and unit-state
 * types hide their own ids and IncidentId only from Newtonsoft output.
 */
using Newtonsoft.Json;

namespace ObmeNo.Models.CAD;

public class CADIncidentRecord
{
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Metadata { get; set; }
    public string? SysId { get; set; }
    public string? Number { get; set; }
    public string? CaseNumber { get; set; }

    public string? IncidentType { get; set; }
    public string? InitialIncidentType { get; set; }
    public string? InitialLocation { get; set; }

    public string? CallerNumber { get; set; }
    public string? CallerName { get; set; }
    public string? Agency { get; set; }
    public string? AgencyType { get; set; }

    public DateTime? IncidentDate { get; set; }
    public string? Disposition { get; set; }

    public string? Location { get; set; }

    public string? LocationName { get; set; }
    public string? StreetNumber { get; set; }
    public string? StreetName { get; set; }
    public string? Apartment { get; set; }
    public string? Building { get; set; }
    public string? Floor { get; set; }
    public string? City { get; set; }
    public string? Municipality { get; set; }
    public string? State { get; set; }
    public string? Zip { get; set; }
    public string? Subdivision { get; set; }
    public string? CrossStreet1 { get; set; }
    public string? CrossStreet2 { get; set; }
    public string? MapPage { get; set; }
    public string? County { get; set; }

    /// <summary>
    /// This dictionary is serialized, while AdditionalIncidentFieldsJson below is hidden from both
    /// libraries; nothing here keeps the two in step, so setting one leaves the other unchanged.
    /// </summary>
    public Dictionary<string, string>? AdditionalIncidentFields { get; set; }

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string? AdditionalIncidentFieldsJson { get; set; }

    public string? Priority { get; set; }

    /// <summary>
    /// Latitude and longitude are plain strings, so no numeric range or format is enforced here.
    /// </summary>
    public string? Latitude { get; set; }
    public string? Longitude { get; set; }
    public string? CallPosition { get; set; }

    // Call taker information
    public string? CallTakerId { get; set; }
    public string? CallTakerName { get; set; }
    public string? CallSource { get; set; }

    // Timestamps
    public DateTime? CallReceivedTime { get; set; }
    public DateTime? CallPickupTime { get; set; }
    public DateTime? CallHangupTime { get; set; }
    public DateTime? ClosedAt { get; set; }
    public DateTime? DispatchQueueAt { get; set; }

    public string? AdditionalContext { get; set; }

    public string? ResponseArea { get; set; }
    public string? RadioChannel { get; set; }

    public string? RelatedSysId { get; set; }
    public string? RelatedIncidentType { get; set; }

    /// <summary>
    /// Internal-only correlation key used by CAD import processing.
    /// Not serialized or stored in metadata JSON.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string? CorrelationKey { get; set; }

    /// <summary>
    /// Additional personnel responding to the incident (not tied to a specific unit/PersonnelID).
    /// </summary>
    public List<CADAdditionalPersonnel>? AdditionalPersonnel { get; set; }


    /// <summary>
    /// Notes has no setter, so callers add to the list created here instead of replacing it; by
    /// default Newtonsoft fills an existing get-only list in place when deserializing.
    /// </summary>
    public List<CADIncidentRecordNote> Notes { get; } = new List<CADIncidentRecordNote>();

    /// <summary>
    /// Unlike Notes, Responders can be replaced wholesale through its setter.
    /// </summary>
    public List<CADIncidentResponder> Responders { get; set; } = new List<CADIncidentResponder>();
}

public class CADIncidentResponder
{
    /// <summary>
    /// These ignores are Newtonsoft-only, so System.Text.Json would still write ResponderId and
    /// IncidentId.
    /// </summary>
    [JsonIgnore] public string? ResponderId { get; set; }
    [JsonIgnore] public string? IncidentId { get; set; }

    public string? PersonnelId { get; set; }
    public string? UnitName { get; set; }
    public string? DispatchedBy { get; set; }
    public DateTime? DispatchedAt { get; set; }
    public DateTime? EnrouteAt { get; set; }
    public DateTime? ArrivedAt { get; set; }
    public DateTime? ClearedAt { get; set; }
}

/// <summary>
/// Holds one state code and its time for a responder unit, identified by personnel id and unit
/// name.
/// </summary>
public class CADIncidentResponderUnitState
{
    [JsonIgnore] public string? IncidentId { get; set; }
    public string? PersonnelId { get; set; }
    public string? UnitName { get; set; }
    public string? StateCode { get; set; }
    public DateTime? StateDate { get; set; }
}
