using System.Text.Json;

using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>The swap journal file: read, written and deleted as a whole.</summary>
internal sealed class SwapJournalStore(UpdaterLayout layout)
{
    /// <summary>The schema this binary writes, and the highest it will read.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A schema-1 that is <i>torn</i> or otherwise <i>corrupt</i> reads as <c>null</c>. <c>onUnreadable</c> puts the caller on notice that
    /// <c>journal.json</c> exists but is not readable, so the caller can stop at <c>apply-failed</c> rather than delete the backup.
    /// <para>
    /// <c>onNewer</c> is the same trap one schema up. A journal <i>written by a newer supervisor</i> is not damage: <c>JsonSerializer</c> only ever looks
    /// for the properties its record declares, so a schema-2 document would parse as a <i>valid</i> <c>SwapJournal</c> and every step would run on a guess.
    /// Such a journal is reported through <c>onNewer</c> and read as <c>null</c>, so the caller can keep the backup and let the newer binary finish or
    /// roll back once it starts.
    /// </para></summary>
    public SwapJournal? Read(Action<Exception>? onUnreadable = null, Action<NewerJournal>? onNewer = null)
    {
        // The schema probe runs before any binding, so a newer journal is never parsed as
        // SwapJournal and acted on.
        var newer = ReadNewer();
        if (newer is not null)
        {
            onNewer?.Invoke(newer);

            // Null here means the same to the caller as no journal, so onNewer is the only signal
            // that a newer supervisor's journal is present.
            return null;
        }

        // Reached when the journal is absent, unparseable, or at or below schema 1; a missing
        // schemaVersion also lands here.
        return DurableFile.ReadJson<SwapJournal>(layout.JournalFile, onUnreadable);
    }

    /// <summary>
    /// <c>journal.json</c>'s schema number, without trusting the rest of it. Deliberately <i>not</i> a binding: a journal written by a schema-2 supervisor is
    /// allowed to carry fields this binary has never heard of, and parsing it into <c>SwapJournal</c> is exactly what makes the over-read silent.
    /// </summary>
    private NewerJournal? ReadNewer()
    {
        try
        {
            // The whole file is read into memory; a malformed document throws JsonException and
            // falls to the catch, leaving the verdict to ReadJson.
            using var document = JsonDocument.Parse(File.ReadAllBytes(layout.JournalFile));
            var root = document.RootElement;

            // Only an object root whose schemaVersion reads as an integer above 1 counts as newer;
            // a schemaVersion of 2 with no commandId gives NewerJournal(2, null).
            return root.ValueKind is JsonValueKind.Object
                && root.TryGetProperty("schemaVersion", out var schemaVersion)
                && DurableFile.ReadInt32(schemaVersion) is { } version
                && version > CurrentSchemaVersion
                    ? new(version, root.TryGetProperty("commandId", out var commandId) && commandId.ValueKind is JsonValueKind.String ? commandId.GetString() : null)
                    : null;
        }
        catch (Exception exception) when (exception is JsonException or FileNotFoundException or DirectoryNotFoundException)
        {
            // Absent, or not JSON at all — DurableFile.ReadJson owns those cases.
            return null;
        }
    }

    /// <summary>
    /// The whole journal is replaced on each write, never patched field by field.
    /// </summary>
    public void Write(SwapJournal journal) => DurableFile.WriteJson(layout.JournalFile, journal);

    /// <summary>
    /// File.Delete does not throw when the file is already gone, so repeating a delete is harmless.
    /// </summary>
    public void Delete() => File.Delete(layout.JournalFile);
}
