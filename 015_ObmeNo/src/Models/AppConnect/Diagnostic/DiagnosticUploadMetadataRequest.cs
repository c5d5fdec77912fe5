namespace ObmeNo.Models.AppConnect.Diagnostic;

/// <summary>
/// Metadata reported after a diagnostic ZIP has been uploaded directly to blob storage.
/// </summary>
public class DiagnosticUploadMetadataRequest
{
    /// <summary>
    /// Empty when not set, unlike the required fields next to it.
    /// </summary>
    public string ObjectKey { get; set; } = string.Empty;
    public required string Category { get; set; }
    /// <summary>
    /// Values are typed as object, so whatever the serializer produces is accepted, nested data
    /// included.
    /// </summary>
    public required Dictionary<string, object> Metadata { get; set; }
}
