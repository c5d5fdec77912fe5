using Newtonsoft.Json;

namespace ObmeNo.Models.CAD;

/// <summary>
/// Logs adding and removal of units from an incident
/// </summary>
public class CADAuditRecord
{
    /// <summary>
    /// Left out of Newtonsoft.Json output, so the incident link must be set from context after
    /// reading.
    /// </summary>
    [JsonIgnore]
    public string? IncidentId { get; set; }
    public string? PersonnelId { get; set; }
    public string? UnitName { get; set; }
    public string? DispatchedBy { get; set; }
    /// <summary>
    /// The four times are separate and nullable, so a unit may be cleared without ever being marked
    /// enroute or arrived.
    /// </summary>
    public DateTime? DispatchedAt { get; set; }
    public DateTime? EnrouteAt { get; set; }
    public DateTime? ArrivedAt { get; set; }
    public DateTime? ClearedAt { get; set; }
}
