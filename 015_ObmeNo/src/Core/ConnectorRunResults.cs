using System.Collections.Generic;

namespace ObmeNo.Core;

public class ConnectorRunResults
{
    public ConnectorPipelineCounts? PipelineCounts { get; set; }

    public List<ConnectorProcessedRecord> ProcessedRecords { get; } = new();

    public Dictionary<string, object> Data { get; } = new();

    public bool RunIncomplete { get; set; }

    /// <summary>
    /// Builds a result marked incomplete (see <see cref="RunIncomplete"/>) that carries
    /// forward the given data from the last run.
    /// </summary>
    public static ConnectorRunResults IncompletePreservingState(IReadOnlyDictionary<string, object> lastRunData)
    {
        // Flagged incomplete up front so the caller can tell this result came from an unfinished
        // run.
        var results = new ConnectorRunResults { RunIncomplete = true };
        // Copies entries one by one, so later writes to this result's Data leave the caller's
        // dictionary unchanged.
        foreach (var (key, value) in lastRunData)
        {
            results.Data[key] = value;
        }

        return results;
    }
}
