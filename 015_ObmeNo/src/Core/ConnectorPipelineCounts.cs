/*
 * Settable per-run counters for records read, filtered out, deduplicated, uploaded and failed.
 */
namespace ObmeNo.Core;

public class ConnectorPipelineCounts
{
    public int RecordsRead { get; set; }

    public int RecordsFilteredOut { get; set; }

    public int RecordsDeduped { get; set; }

    public int RecordsUploaded { get; set; }

    public int RecordsFailed { get; set; }
}
