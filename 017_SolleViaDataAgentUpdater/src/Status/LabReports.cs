/*
 * Each lab command stage goes to the logger and is appended as one timestamped text line to
 * reports.log under the lab root. Absent values print as "-", and a lock serializes writes from
 * concurrent Record calls.
 */
using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Status;

/// <summary>
/// Append-only lab evidence (<c>reports.log</c>) and the durable lifecycle log.
/// </summary>
internal sealed class LabReports(UpdaterLayout layout, TimeProvider time, ILogger<LabReports> logger) : IStatusSink
{
    private readonly object _gate = new();

    public string ReportFile => Path.Combine(layout.LabRoot, "reports.log");

    public void Record(
        string commandId,
        string stage,
        string? version = null,
        string? reason = null,
        bool? forced = null,
        IReadOnlyList<MediaFamilyActivity>? liveMedia = null)
    {
        logger.LogInformation("Lab command {CommandId}: {Stage} {Version} {Reason}", commandId, stage, version, reason);

        // A null list prints "-", and a family with unknown ActiveSessions prints "?", for example
        // "x:2,y:?".
        var media = liveMedia is null ? "-" : string.Join(",", liveMedia.Select(family => family.Family + ":" + (family.ActiveSessions?.ToString() ?? "?")));
        var line = $"{time.GetUtcNow():O} {commandId} {stage} version={version ?? "-"} reason={reason ?? "-"} " +
                   $"forced={forced?.ToString() ?? "-"} liveMedia={media}";

        // Recreating the directory inside the lock lets the first append succeed even when the lab
        // root is missing.
        lock (_gate)
        {
            Directory.CreateDirectory(layout.LabRoot);
            File.AppendAllLines(ReportFile, [line]);
        }
    }
}
