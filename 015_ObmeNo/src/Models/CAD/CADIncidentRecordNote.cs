/*
 * Holds one note's text, author and time; IncidentId is left out of Newtonsoft output.
 */
using Newtonsoft.Json;

namespace ObmeNo.Models.CAD;

public class CADIncidentRecordNote
{
    public string? NoteId { get; set; }
    [JsonIgnore]
    public string? IncidentId { get; set; }
    public string? Note { get; set; }
    public string? NoteBy { get; set; }
    public DateTime? NoteAt { get; set; }
}
