/*
 * Entity summarising a connector's latest run: start and end times, upload and error totals,
 * optional per-stage record counts and an incomplete flag.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace ObmeNo.Models.Data;

public class ConnectorLastRun
{
    public int Id { get; set; }

    [Required]
    public int ConnectorId { get; set; }

    public DateTime? LastRunStartAt { get; set; }

    public DateTime? LastRunEndAt { get; set; }

    public int NumRecordsUploaded { get; set; }

    public int NumErrors { get; set; }

    /// <summary>
    /// These nullable counts can stay null, whereas NumRecordsUploaded and NumErrors default to
    /// zero.
    /// </summary>
    public int? RecordsRead { get; set; }

    public int? RecordsFilteredOut { get; set; }

    public int? RecordsDeduped { get; set; }

    public int? RecordsUploaded { get; set; }

    public int? RecordsFailed { get; set; }

    public bool? LastRunIncomplete { get; set; }

    public string? Data { get; set; }
}
