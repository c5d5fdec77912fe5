using Newtonsoft.Json.Converters;

namespace ObmeNo.Models.Realtime;

/// <summary>
/// Represents an active realtime call
/// </summary>
public class RealtimeCall
{
    public required string Id { get; set; }
    
    /// <summary>
    /// Position identifier, 0 if none
    /// </summary>
    public long PositionId { get; set; } = 0;
}
