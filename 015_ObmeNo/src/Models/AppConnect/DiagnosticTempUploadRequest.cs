/*
 * Asks for a temporary upload by category, file name and content type.
 */
namespace ObmeNo.Models.AppConnect;

public class DiagnosticTempUploadRequest
{
    public required string Category { get; set; }
    public required string Filename { get; set; }
    public required string ContentType { get; set; }
}
