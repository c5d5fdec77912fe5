/*
 * Holds a processed item's identifier, processing time and outcome status.
 */
using System;

namespace ObmeNo.Core;

public class ConnectorProcessedRecord
{
    public string Id { get; set; }
    public DateTime ProcessedAt { get; set; }
    public RecordStatus Status { get; set; }

    /// <summary>
    /// The aliases reuse the two underlying numbers, so SENT compares equal to SUCCESS and ToString
    /// cannot tell which name was written.
    /// </summary>
    public enum RecordStatus
    {
        SUCCESS,
        FAILURE,
        // Other names connectors use for the same two outcomes.
        Success = SUCCESS,
        SENT = SUCCESS,
        Uploaded = SUCCESS,
        Failed = FAILURE,
        FAILED = FAILURE,
        Error = FAILURE
    }
}
