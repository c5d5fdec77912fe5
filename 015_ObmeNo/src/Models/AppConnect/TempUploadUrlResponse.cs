/*
 * Carries an upload URL and object key, read from JSON keys url and objectKey.
 */
using Newtonsoft.Json;

namespace ObmeNo.Models.AppConnect;

public class TempUploadUrlResponse
{
    [JsonProperty("url")]
    public required string URL  { get; set; }
    [JsonProperty("objectKey")]
    public required string ObjectKey  { get; set; }
}
