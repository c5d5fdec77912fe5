namespace ObmeNo.Models.CAD;

/// <summary>
/// Every field is nullable, so a responder may arrive with only a name or only an id.
/// </summary>
public class CADAdditionalPersonnel
{
    public string? PersonnelId { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// Role Code or type of the responder.
    /// </summary>
    public string? Type { get; set; }
}
