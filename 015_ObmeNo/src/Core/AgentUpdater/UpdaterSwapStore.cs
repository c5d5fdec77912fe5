using System.Runtime.Versioning;
using System.Security.AccessControl;
using SolleVia.DataAgent.UpdaterPipe;

namespace ObmeNo.Core.AgentUpdater;

internal sealed record UpdaterLabRollbackRequest(string CommandId);

/// <summary>
/// Identity of one updater image: its version, the path it is launched from and the
/// SHA-256 hash of its executable.
/// </summary>
internal sealed record InstalledUpdater(string Version, string ImagePath, string ExecutableSha256);

/// <summary>
/// The single in-flight swap. <paramref name="Lab"/> marks a lab-pinned session.
/// </summary>
internal sealed record UpdaterSwapOperation(
    UpdaterSwapKind Kind,
    string CommandId,
    bool Lab,
    InstalledUpdater From,
    InstalledUpdater To,
    UpdaterSwapStep Step,
    DateTimeOffset StartedAt,
    string? FailureReason = null);

/// <summary>
/// The updater version and agent version of a failed install.
/// </summary>
internal sealed record FailedUpdaterInstall(string UpdaterVersion, string AgentVersion);

/// <summary>
/// The durable swap record. <see cref="Current"/> is the active build;
/// <see cref="RollbackTarget"/> is the build that rollback restores.
/// </summary>
/// <param name="BlockedVersions">Bounded agent versions blocked by the active updater.</param>
/// <param name="LastFailedInstall">The version pair of the last failed install.</param>
/// <param name="Reports">Bounded status reports awaiting upload.</param>
/// <param name="HandledCommands">Bounded de-duplication of accepted command ids.</param>
internal sealed record UpdaterSwapRecord(
    InstalledUpdater Current = null!,
    InstalledUpdater RollbackTarget = null!,
    UpdaterSwapOperation? Operation = null,
    IReadOnlyList<string>? BlockedVersions = null,
    FailedUpdaterInstall? LastFailedInstall = null,
    IReadOnlyList<UpgradeStatusReport>? Reports = null,
    IReadOnlyList<string>? HandledCommands = null,
    int SchemaVersion = UpdaterSwapStore.CurrentSchemaVersion)
{
    /// <summary>
    /// Null lists from an older or partial record read as empty, so callers and Write need no null
    /// checks.
    /// </summary>
    public IReadOnlyList<string> Blocked => BlockedVersions ?? [];

    public IReadOnlyList<UpgradeStatusReport> PendingReports => Reports ?? [];

    public IReadOnlyList<string> Handled => HandledCommands ?? [];
}

/// <summary>
/// Durable owner of <see cref="UpdaterSwapRecord"/>: one JSON document carrying both slot
/// identities, the operation step, blocked versions, pending statuses and the
/// command de-duplication set. Lists are bounded on write, and a record with a future
/// schema is read as null.
/// </summary>
internal sealed class UpdaterSwapStore(UpdaterSwapLayout layout)
{
    public const int CurrentSchemaVersion = 1;

    private const int MaximumBlockedVersions = 8;
    /// <summary>
    /// Command ids older than the last 32 are forgotten, so a replay of such an id is no longer
    /// detected as a duplicate.
    /// </summary>
    private const int MaximumHandledCommands = 32;
    private const int MaximumReports = 8;

    public UpdaterSwapRecord Read()
    {
        if (!File.Exists(layout.RecordFile))
        {
            // With no file yet, callers get an empty record whose Current and RollbackTarget are
            // null despite their non-null types, so they must check before use.
            return new UpdaterSwapRecord(
                Current: null!,
                RollbackTarget: null!,
                Operation: null,
                BlockedVersions: null,
                LastFailedInstall: null,
                Reports: null,
                HandledCommands: null,
                SchemaVersion: CurrentSchemaVersion);
        }

        // A future schema may rename required fields, so reject it before binding.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(layout.RecordFile));
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                document.RootElement.TryGetProperty("schemaVersion", out var schemaVersion) &&
                SolleVia.DataAgent.UpdaterPipe.DurableFile.ReadInt32(schemaVersion) is > CurrentSchemaVersion)
            {
                // A newer writer may have renamed or repurposed fields, so binding it with this
                // schema could silently drop data; callers get null instead of a default record.
                return null!;
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        // A null result from ReadJson also yields the empty record, so callers cannot tell it from
        // a missing file.
        return DurableFile.ReadJson<UpdaterSwapRecord>(layout.RecordFile)
            ?? new UpdaterSwapRecord(
                Current: null!,
                RollbackTarget: null!,
                Operation: null,
                BlockedVersions: null,
                LastFailedInstall: null,
                Reports: null,
                HandledCommands: null,
                SchemaVersion: CurrentSchemaVersion);
    }

    public void Write(UpdaterSwapRecord record)
    {
        // Each list keeps only its most recent entries, so the oldest blocked versions, handled
        // command ids and pending reports are dropped first once a cap is hit.
        var bounded = record with
        {
            BlockedVersions = record.Blocked.TakeLast(MaximumBlockedVersions).ToArray(),
            HandledCommands = record.Handled.TakeLast(MaximumHandledCommands).ToArray(),
            Reports = record.PendingReports.TakeLast(MaximumReports).ToArray(),
            SchemaVersion = CurrentSchemaVersion
        };

        DurableFile.WriteJson(layout.RecordFile, bounded);
    }
}
