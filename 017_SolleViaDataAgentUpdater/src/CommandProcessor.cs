using System.Text.RegularExpressions;
using SolleVia.DataAgent.AgentPayload;
using SolleVia.DataAgent.Updater.Agent;
using SolleVia.DataAgent.Updater.Lab;
using SolleVia.DataAgent.Updater.Staging;
using SolleVia.DataAgent.Updater.Status;
using SolleVia.DataAgent.Updater.Swap;
using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Service;

namespace SolleVia.DataAgent.Updater;

/// <summary>
/// Carries one command through: checks it, stages the release it names, waits for the agent to
/// be idle, and hands the swap to <see cref="SwapEngine"/>. A command from the cloud is reported
/// to <see cref="StatusStore"/>, a lab command to <see cref="LabReports"/>.
/// </summary>
internal sealed partial class CommandProcessor(
    AgentChannel agent,
    StatusStore statuses,
    LabReports labReports,
    PayloadStager stager,
    IdleWaiter idle,
    SwapEngine swap,
    UpdaterStateStore states,
    ILogger<CommandProcessor> logger)
{
    /// <summary>Runs a command the agent relayed from the cloud, unless it was handled before.</summary>
    public async Task RunAsync(UpgradeCommand command, CancellationToken cancellationToken)
    {
        if (statuses.IsHandled(command.CommandId))
        {
            return;
        }

        logger.LogInformation("Received {Command}", command);
        switch (command.Action)
        {
            case "upgrade" when command.RequiresInstaller:
                statuses.Record(command.CommandId, "failed", command.TargetVersion, UpdaterReasons.RequiresInstaller, command.Force);
                return;

            case "upgrade" when command.TargetVersion is { } version && ReleaseVersion().IsMatch(version)
                                && Uri.TryCreate(command.DownloadUrl, UriKind.Absolute, out var url)
                                && command.Sha256 is { } sha256 && command.Size is { } size:
                await UpgradeAsync(statuses, command.CommandId, lab: false, version, command.Force,
                    token => stager.StageAsync(new StagingRequest(version, url, sha256, size), token), cancellationToken);
                return;

            case "rollback":
                await RollbackAsync(statuses, command.CommandId, lab: false, command.TargetVersion, command.Force, cancellationToken);
                return;

            default:
                statuses.Record(command.CommandId, "failed", command.TargetVersion, UpdaterReasons.InvalidCommand, command.Force);
                return;
        }
    }

    /// <summary>Runs a command an operator queued with <c>lab-upgrade</c> or <c>lab-rollback</c>.</summary>
    public async Task RunLabAsync(LabCommand command, CancellationToken cancellationToken)
    {
        if (command.Action == "rollback")
        {
            await RollbackAsync(labReports, command.CommandId, lab: true, command.Version, command.Force, cancellationToken);
            return;
        }

        try
        {
            await UpgradeAsync(labReports, command.CommandId, lab: true, command.Version, command.Force,
                token => stager.StageLocalAsync(command.Version, command.ArchivePath!, command.Sha256!, command.SizeBytes, token), cancellationToken);
        }
        finally
        {
            // The queued copy has served its purpose, staged or not.
            File.Delete(command.ArchivePath!);
        }
    }

    private async Task UpgradeAsync(
        IStatusSink sink, string commandId, bool lab, string version, bool force,
        Func<CancellationToken, Task<StagedVersion>> stage, CancellationToken cancellationToken)
    {
        var current = await CurrentVersionAsync(cancellationToken);
        if (current is null)
        {
            sink.Record(commandId, "failed", version, UpdaterReasons.AgentVersionUnknown, force);
            return;
        }

        if (Version.Parse(version) < Version.Parse(current) && !force)
        {
            sink.Record(commandId, "failed", version, UpdaterReasons.DowngradeRefused, force);
            return;
        }

        sink.Record(commandId, "staging", version, forced: force);
        StagedVersion staged;
        try
        {
            staged = await stage(cancellationToken);
        }
        catch (StagingException exception)
        {
            logger.LogWarning(exception, "Staging {Version} failed", version);
            sink.Record(commandId, "failed", version, exception.Reason, force);
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OverflowException)
        {
            logger.LogWarning(exception, "Staging {Version} failed", version);
            sink.Record(commandId, "failed", version, UpdaterReasons.StagingFailed, force);
            return;
        }

        sink.Record(commandId, "staged", version, forced: force);
        await SwapAsync(sink, new SwapRequest(commandId, lab, SwapKind.Upgrade, version,
            Path.Combine(staged.Folder, AgentSigningTargets.EntryExecutable), force, Before: null), cancellationToken);
    }

    private async Task RollbackAsync(
        IStatusSink sink, string commandId, bool lab, string? version, bool force, CancellationToken cancellationToken)
    {
        if (states.Read().RollbackTarget is not { } target)
        {
            sink.Record(commandId, "failed", version, UpdaterReasons.NoPreviousVersion, force);
            return;
        }

        // Only the version the last upgrade replaced can be gone back to.
        if (version is not null && version != target.Version)
        {
            sink.Record(commandId, "failed", version, UpdaterReasons.RollbackTargetNotAllowed, force);
            return;
        }

        await SwapAsync(sink, new SwapRequest(commandId, lab, SwapKind.Rollback, target.Version,
            ServiceImagePath.Parse(target.ImagePath).Executable, force, Before: null), cancellationToken);
    }

    private async Task SwapAsync(IStatusSink sink, SwapRequest request, CancellationToken cancellationToken)
    {
        sink.Record(request.CommandId, "waiting_for_idle", request.ToVersion, forced: request.Forced);
        var outcome = await idle.WaitAsync(request.Forced, cancellationToken);
        if (outcome.FailureReason is { } reason)
        {
            sink.Record(request.CommandId, "failed", request.ToVersion, reason, request.Forced);
            return;
        }

        await swap.RunAsync(request with { Before = outcome.State }, cancellationToken);
    }

    /// <summary>The version the agent runs: the updater's own record, or else what the agent says.</summary>
    private async Task<string?> CurrentVersionAsync(CancellationToken cancellationToken)
    {
        if (states.Read().Current is { } current)
        {
            return current.Version;
        }

        try
        {
            var version = (await agent.GetStateAsync(cancellationToken)).State?.Agent.Version;
            return version is not null && ReleaseVersion().IsMatch(version) ? version : null;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested && AgentChannel.IsUnreachable(exception))
        {
            return null;
        }
    }

    [GeneratedRegex(@"^(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})$")]
    private static partial Regex ReleaseVersion();
}
