namespace SolleVia.DataAgent.Updater.Lab;

/// <summary>
/// One hands-on exercise, as an operator queues it with the <c>lab-upgrade</c> /
/// <c>lab-rollback</c> subcommands.
/// </summary>
/// <param name="Action"><c>upgrade</c> or <c>rollback</c>.</param>
/// <param name="ArchivePath">
/// A copy of the payload in the lab folder, made by <c>lab-upgrade</c>; null for a rollback.
/// </param>
internal sealed record LabCommand(
    string CommandId,
    string Version,
    string? ArchivePath,
    string? Sha256,
    long SizeBytes,
    bool Force,
    string Action = "upgrade");
