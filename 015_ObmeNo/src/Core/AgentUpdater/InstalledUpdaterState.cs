using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Reads the INSTALLED updater's files for the agent's self-update precondition.
///
/// The swap IPC is plain files agreed with the updater, so the agent reads
/// those files itself rather than importing a shared code library. The
/// contract is only the file paths and their JSON or text layout.
///
/// These files carry no signature. The reads below only decide whether to
/// wait for the updater and which agent version it reports as installed.
/// </summary>
internal static class InstalledUpdaterState
{
    // A lab report is trusted for a limited time only, so a crashed updater's
    // leftover report cannot hold the agent waiting forever.
    private static readonly TimeSpan LabCommandLifetime = TimeSpan.FromHours(5);

    /// <summary>
    /// Why the updater cannot start an install right now -- swapping, a
    /// queued lab command, an unfinished command, or a carried-out-but-
    /// unfinished lab command -- or null when it is idle.
    /// </summary>
    public static string? BusyReason(UpdaterSwapLayout layout, DateTimeOffset now)
    {
        // A swap journal on disk means a swap is under way; this is checked first so its reason
        // wins over any later state.
        if (File.Exists(layout.UpdaterJournalFile))
        {
            return "it is swapping the agent";
        }

        if (File.Exists(layout.UpdaterLabCommandFile))
        {
            return "a lab command is queued";
        }

        if (HasUnfinishedCommand(layout.UpdaterStatusFile))
        {
            return "it is carrying out a command";
        }

        // The lab report is checked last because it is the only check bounded by time.
        return LabCommandInProgress(layout.UpdaterLabReportFile, now)
            ? "it is carrying out a lab command"
            : null;
    }

    // The last report line carries its stage as the third field; anything but
    // a terminal stage inside the lifetime is still in progress.
    private static bool LabCommandInProgress(string reportFile, DateTimeOffset now)
    {
        string? lastLine;

        try
        {
            // Blank lines are skipped so a trailing newline does not hide the last real entry.
            lastLine = File.Exists(reportFile)
                ? File.ReadLines(reportFile).LastOrDefault(line => line.Length > 0)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable report is treated as idle rather than busy, so a locked file never
            // blocks the agent.
            return false;
        }

        var parts = lastLine?.Split(' ');
        // The first field must parse as a timestamp; a line with fewer than three fields or an
        // unparsable time counts as idle. For example, a report from six hours ago with stage
        // "installing" no longer blocks, since the lifetime is five hours.
        return parts is { Length: >= 3 }
            && DateTimeOffset.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var reportedAt)
            && now - reportedAt < LabCommandLifetime
            && parts[2] is not ("healthy" or "rolled_back" or "failed");
    }

    // The agent version the installed updater records as current in its
    // state file, or null when the file is missing or unreadable.
    public static string? CommittedAgentVersion(UpdaterSwapLayout layout)
    {
        using var document = TryRead(layout.UpdaterStateFile);
        // Every step of the path current.version must have the expected JSON kind, or the result
        // is null.
        return
            document is { RootElement.ValueKind: JsonValueKind.Object } state
            && state.RootElement.TryGetProperty("current", out var current)
            && current.ValueKind == JsonValueKind.Object
            && current.TryGetProperty("version", out var version)
            && version.ValueKind == JsonValueKind.String
                ? version.GetString()
                : null;
    }

    // Only a terminal stage ("healthy", "rolled_back", "failed") frees the
    // updater for another install.
    private static bool HasUnfinishedCommand(string statusFile)
    {
        using var document = TryRead(statusFile);
        // A missing, unreadable or malformed status file, or one without a "reports" array, counts
        // as no unfinished command.
        if (document is not { RootElement.ValueKind: JsonValueKind.Object } root
            || !root.RootElement.TryGetProperty("reports", out var reports)
            || reports.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var entry in reports.EnumerateArray())
        {
            // Entries without a string stage are ignored; one in-progress entry is enough to
            // report busy.
            if (entry.ValueKind is JsonValueKind.Object
                && entry.TryGetProperty("report", out var report)
                && report.ValueKind == JsonValueKind.Object
                && report.TryGetProperty("stage", out var stage)
                && stage.ValueKind == JsonValueKind.String
                && stage.GetString() is not ("healthy" or "rolled_back" or "failed"))
            {
                return true;
            }
        }

        return false;
    }

    private static JsonDocument? TryRead(string path)
    {
        try
        {
            // Missing, locked or malformed files all yield null so callers treat them as absent;
            // the caller disposes the document.
            return JsonDocument.Parse(File.ReadAllBytes(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
