namespace ObmeNo.Core.AgentUpdater;

/// <summary>One upgrade command as answered by the poll.</summary>
internal sealed record AgentPollCommand(
    string? CommandId,
    string? Action,
    string? TargetVersion = null,
    string? DownloadUrl = null,
    string? Sha256 = null,
    long? Size = null,
    bool RequiresInstaller = false,
    bool Force = false)
{
    /// <summary>Readable form with the download address redacted.</summary>
    public override string ToString() =>
        $"AgentPollCommand {{ CommandId = {CommandId}, Action = {Action}, TargetVersion = {TargetVersion}, " +
        $"DownloadUrl = {(DownloadUrl is null ? "null" : "[redacted]")}, Sha256 = {Sha256}, Size = {Size}, " +
        $"RequiresInstaller = {RequiresInstaller}, Force = {Force} }}";
}

/// <summary>One acknowledgement of a command stage as answered by the poll.</summary>
internal sealed record AgentPollAcknowledgement(string? CommandId, string? Stage, string? At);
