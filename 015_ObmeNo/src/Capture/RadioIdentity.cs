using System.Text.Json.Serialization;

namespace ObmeNo.Capture;

/// <summary>A decoded user or talkgroup identity of up to four segments.</summary>
/// <param name="Region">First segment, when present.</param>
/// <param name="Agency">Second segment, when present.</param>
/// <param name="User">Third segment, when present.</param>
/// <param name="Network">Fourth segment, when present.</param>
internal sealed record RadioIdentity(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Region,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Agency,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? User,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Network);
