namespace SolleVia.DataAgent.AgentPayload;

// Carries a stable, machine-checkable code so callers can branch on the failure category
// without parsing the human-readable message.
public sealed class ArchiveEntryException(string code, string message)
    : Exception(message)
{
    /// <summary>
    /// These values are the stable contract callers branch on; renaming one breaks every caller
    /// that compares against it.
    /// </summary>
    public const string UnsafePath = "unsafe_archive_path";
    public const string PathCollision = "archive_path_collision";
    public const string LinkedEntry = "linked_archive_entry";

    public string Code { get; } = code;
}
