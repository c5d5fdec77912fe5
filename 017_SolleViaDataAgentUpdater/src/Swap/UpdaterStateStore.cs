using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>One installed version: its number and the directory holding its image.</summary>
internal sealed record InstalledVersion(string Version, string ImagePath);

/// <summary>
/// The updater's own pointer — <c>current</c> and <c>rollbackTarget</c>: two <i>immutable</i> version directories.
/// On the machine the pointers are <c>ProgramData\…\state\state.json</c>.
/// </summary>
/// <remarks>
/// Every field is nullable on its own: a fail-safe entry leaves <c>current</c> empty, and first-install bootstrap has no
/// <c>rollbackTarget</c> until an upgrade lands.
/// </remarks>
internal sealed record UpdaterStateFile(
    InstalledVersion? Current,
    InstalledVersion? RollbackTarget,
    int SchemaVersion = SwapJournalStore.CurrentSchemaVersion);

/// <summary>Durable read/write of the pointer document. There is no in-place <i>content</i> swap — the pointer is replaced as a whole, atomically.</summary>
internal sealed class UpdaterStateStore(UpdaterLayout layout)
{
    /// <summary>
    /// A missing or unreadable state file reads as both pointers empty, the same shape as a
    /// fail-safe entry, rather than throwing.
    /// </summary>
    public UpdaterStateFile Read() =>
        DurableFile.ReadJson<UpdaterStateFile>(layout.StateFile) ?? new UpdaterStateFile(null, null);

    /// <summary>
    /// Both pointers are written together, so current and rollbackTarget never come from two
    /// different writes.
    /// </summary>
    public void Write(UpdaterStateFile state) => DurableFile.WriteJson(layout.StateFile, state);
}
