/*
 * Entity logging one item a connector handled, with its key, creation and upload times and status.
 */
using Microsoft.EntityFrameworkCore;

namespace ObmeNo.Models.Data;

/// <summary>
/// A non-unique index speeds up lookups by CorrelationKey.
/// </summary>
[Index(nameof(CorrelationKey))]
public class ConnectorItemLog
{
    public int Id { get; set; }

    public required int ConnectorId { get; set; }

    public required string Key { get; set; }
    public required DateTime? CreatedAt { get; set; }

    public DateTime? UploadedAt { get; set; }
    public string? Status { get; set; }

    public string? CorrelationKey { get; set; }
}
