/*
 * Parses JSON that maps capture source identities to transcription profile ids and resolves a
 * profile for a given source. Parse turns malformed JSON, unknown properties and invalid or
 * duplicate mappings into InvalidOperationException. Resolve needs an exact ordinal match on all
 * four identity fields.
 */
using System.Text.Json;

namespace ObmeNo.Capture;

public sealed record CaptureTranscriptionMapping(
    string CaptureInstanceId,
    string Vendor,
    string SourceId,
    string ChannelId,
    string ProfileId);

public sealed class CaptureTranscriptionRouting
{
    /// <summary>
    /// Settable so the deserializer can fill it. Parse then rejects a null value.
    /// </summary>
    public List<CaptureTranscriptionMapping> Mappings { get; set; } = [];

    public static CaptureTranscriptionRouting Parse(string? json)
    {
        // Null or blank input gives an empty routing, for which Resolve returns null for every
        // source.
        if (string.IsNullOrWhiteSpace(json))
            return new CaptureTranscriptionRouting();

        CaptureTranscriptionRouting routing;
        try
        {
            // Web defaults match camelCase names case-insensitively. Disallow turns an unknown
            // property into a JsonException, and a literal JSON null throws directly.
            routing = JsonSerializer.Deserialize<CaptureTranscriptionRouting>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            }) ?? throw new InvalidOperationException("Transcription routing must be an object.");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Transcription routing must contain a mappings array of string identifiers.");
        }
        // Uniqueness is checked on the four identity strings; ProfileId is not part of it and may
        // be null or blank. This keeps Resolve's SingleOrDefault from finding two matches, but
        // only for routings built by Parse.
        var identities = new HashSet<(string, string, string, string)>();
        if (routing.Mappings is null)
            throw new InvalidOperationException("Transcription mappings cannot be null.");
        foreach (var mapping in routing.Mappings)
        {
            // CaptureInstanceId must be non-blank. Vendor, SourceId and ChannelId may be empty but
            // not null.
            if (mapping is null || string.IsNullOrWhiteSpace(mapping.CaptureInstanceId) ||
                mapping.Vendor is null || mapping.SourceId is null || mapping.ChannelId is null ||
                mapping.ProfileId?.Length > 256 || !identities.Add((mapping.CaptureInstanceId, mapping.Vendor, mapping.SourceId, mapping.ChannelId)))
                throw new InvalidOperationException("Transcription mappings require unique source identities and profile IDs of at most 256 characters.");
        }
        return routing;
    }

    public string? Resolve(string? captureInstanceId, string? vendor, string? sourceId, string? channelId)
    {
        // A null vendor, source or channel is matched as an empty string. A null captureInstanceId
        // matches nothing, because parsed instance ids are non-blank.
        var mapped = Mappings.SingleOrDefault(mapping =>
            string.Equals(mapping.CaptureInstanceId, captureInstanceId, StringComparison.Ordinal) &&
            string.Equals(mapping.Vendor, vendor ?? "", StringComparison.Ordinal) &&
            string.Equals(mapping.SourceId, sourceId ?? "", StringComparison.Ordinal) &&
            string.Equals(mapping.ChannelId, channelId ?? "", StringComparison.Ordinal))?.ProfileId;
        // A null or blank profile counts as unmapped.
        return string.IsNullOrWhiteSpace(mapped) ? null : mapped;
    }
}
