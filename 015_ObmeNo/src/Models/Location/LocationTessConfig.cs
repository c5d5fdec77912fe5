using System.Text.Json.Serialization;

namespace ObmeNo.Models.Location;

/// <summary>
/// A captured location data record.
/// </summary>
public sealed record CapturedLocationRecordDto(
    string Hex,
    int ByteLength,
    DateTimeOffset ReceivedAt,
    string Source);

/// <summary>
/// Capture state and the captured location records.
/// </summary>
public sealed record LocationToolRecordsResponse(
    bool Running,
    bool CaptureEnabled,
    List<CapturedLocationRecordDto> Records);

/// <summary>
/// Request to enable/disable record capture.
/// </summary>
public sealed record LocationCaptureRequest(
    bool Enabled);
