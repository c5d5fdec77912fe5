/*
 * Every object initializer must set both the file name and content type.
 */
namespace ObmeNo.Models.AppConnect;

public class TempUploadUrlRequest
{
    public required string Filename  { get; set; }
    public required string ContentType  { get; set; }
}
