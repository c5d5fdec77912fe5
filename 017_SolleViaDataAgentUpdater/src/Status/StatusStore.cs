using System.Text.Json;
using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Status;

// What the updater most recently did about each command, and which commands were
// handled. It is kept in a file, so it outlives a restart of either service.
internal sealed class StatusStore : IStatusSink
{
    private const int CurrentSchemaVersion = 1;
    private const int MaximumReports = 16;
    private const int MaximumHandledCommands = 64;

    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly TimeSpan _retention;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly List<StoredReport> _reports;
    private readonly List<string> _handledCommands;

    public StatusStore(string path, TimeProvider time, TimeSpan retention, ILogger<StatusStore> logger)
    {
        _path = path;
        _time = time;
        _retention = retention;
        _logger = logger;

        var stored = DurableFile.ReadJson<StatusFile>(path,
            error => logger.LogError(error,
                "Status file was unreadable; kept it aside and started empty"));
        // A stored entry with no report is skipped, so the lookups below can read Report without a
        // null check.
        _reports = stored?.Reports?.Where(report => report.Report is not null).ToList() ?? [];
        _handledCommands = stored?.HandledCommands?.ToList() ?? [];
    }

    // Fires after every change, so a pending status reaches the cloud at once
    // rather than after a schedule. Delivery comes back through an acknowledgement.
    public event Action? ReportRecorded;

    // Whether a command has been applied or rejected, and so must not run again.
    public bool IsHandled(string commandId)
    {
        lock (_gate)
            return _handledCommands.Contains(commandId, StringComparer.Ordinal);
    }

    // Replaces anything already held for the command. The stage history is a
    // progress indicator, not an audit trail.
    public UpgradeStatusReport Record(
        string commandId, string stage,
        string? version = null, string? reason = null, bool? forced = null,
        IReadOnlyList<MediaFamilyActivity>? liveMedia = null)
    {
        UpgradeStatusReport? report;
        lock (_gate)
        {
            // At most one entry per command is held, because any earlier one is removed before the
            // new one is added.
            var previous = _reports.FindIndex(stored => stored.Report.CommandId == commandId);
            report = new UpgradeStatusReport(
                commandId, stage, NextReportTime(previous >= 0 ? _reports[previous].Report.At : null),
                version, reason, forced, liveMedia);
            if (previous >= 0)
                _reports.RemoveAt(previous);
            _reports.Add(new StoredReport(report, Acknowledged: false));
            // The oldest entries go first, whether acknowledged or not. With 16 entries held, a
            // seventeenth command pushes out the earliest report.
            while (_reports.Count > MaximumReports)
                _reports.RemoveAt(0);
            // A command is marked handled on its first recorded stage, not only on a final one, so
            // a command that was interrupted is never started again.
            if (!_handledCommands.Contains(commandId, StringComparer.Ordinal))
            {
                _handledCommands.Add(commandId);
                // Only the 64 most recent commands are remembered. An older id could be taken as
                // new again.
                while (_handledCommands.Count > MaximumHandledCommands)
                    _handledCommands.RemoveAt(0);
            }
            // The save happens inside the lock, so the file always matches the lists in memory.
            Save();
        }
        _logger.LogInformation("Command {CommandId}: {Stage} {Version} {Reason}",
            commandId, stage, version, reason);
        // The event is raised outside the lock, so a handler that calls back into the store cannot
        // deadlock.
        ReportRecorded?.Invoke();
        return report;
    }

    void IStatusSink.Record(
        string commandId, string stage,
        string? version, string? reason, bool? forced,
        IReadOnlyList<MediaFamilyActivity>? liveMedia) =>
        Record(commandId, stage, version, reason, forced, liveMedia);

    public IReadOnlyList<UpgradeStatusReport> Unacknowledged()
    {
        lock (_gate)
        {
            var cutoff = _time.GetUtcNow() - _retention;
            // Only unacknowledged reports are subject to retention. Acknowledged ones stay until
            // the size limit pushes them out.
            var dropped = _reports.RemoveAll(stored => !stored.Acknowledged && stored.Report.At < cutoff);
            if (dropped > 0)
            {
                _logger.LogWarning("Dropped {Count} status reports the cloud never acknowledged", dropped);
                Save();
            }
            return _reports.Where(stored => !stored.Acknowledged).Select(stored => stored.Report).ToArray();
        }
    }

    // Reports whose command has not reached a final stage.
    public IReadOnlyList<UpgradeStatusReport> Unfinished()
    {
        lock (_gate)
            return _reports.Select(stored => stored.Report)
                .Where(report => report.Stage is not ("healthy" or "rolled_back" or "failed"))
                .ToArray();
    }

    // Whatever was last recorded for a command, whether or not it was acknowledged.
    public UpgradeStatusReport? Latest(string commandId)
    {
        lock (_gate)
            return _reports.LastOrDefault(stored => stored.Report.CommandId == commandId)?.Report;
    }

    // Matched by command, stage and time, so an acknowledgement of a report that has
    // since been replaced leaves the newer one unacknowledged.
    public void Acknowledge(UpgradeStatusAcknowledgement acknowledgement)
    {
        lock (_gate)
        {
            var index = _reports.FindIndex(stored =>
                !stored.Acknowledged
                && stored.Report.CommandId == acknowledgement.CommandId
                && stored.Report.Stage == acknowledgement.Stage
                && stored.Report.At == acknowledgement.At);
            if (index < 0)
                return;
            // Acknowledged entries stay in the store, so Latest and Unfinished can still see them.
            _reports[index] = _reports[index] with { Acknowledged = true };
            Save();
        }
    }

    // A status that could not be delivered is discarded. The command it reported
    // on stays handled.
    public void Drop(UpgradeStatusReport report)
    {
        lock (_gate)
        {
            // Matching by value as well as by reference also finds a report that was rebuilt from
            // the file, since it is equal in content but is a different object.
            if (_reports.RemoveAll(stored => ReferenceEquals(stored.Report, report) || stored.Report == report) > 0)
                Save();
        }
    }

    // Distinct and increasing for each command, even inside one clock tick, so an
    // acknowledgement matches exactly one report.
    private DateTimeOffset NextReportTime(DateTimeOffset? previous)
    {
        var now = _time.GetUtcNow();
        // Times are truncated to whole milliseconds. For example, if the previous report is at
        // 12.345 s and now is 12.3459 s, the new report gets 12.346 s.
        var sameClockTick = new DateTimeOffset(
            now.UtcTicks - (now.UtcTicks % TimeSpan.TicksPerMillisecond), TimeSpan.Zero);
        return previous is DateTimeOffset previousTime && sameClockTick <= previousTime
            ? previousTime.AddMilliseconds(1)
            : sameClockTick;
    }

    // Must be called with the gate held.
    private void Save()
    {
        DurableFile.WriteJson(_path, new StatusFile(
            CurrentSchemaVersion, _reports.ToList(), _handledCommands.ToList()));
    }

    private sealed record StatusFile(int SchemaVersion, List<StoredReport>? Reports, List<string>? HandledCommands);
    private sealed record StoredReport(UpgradeStatusReport Report, bool Acknowledged);
}
