using SolleVia.DataAgent.AgentPayload;
using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Security;

using Serilog;

using Service = SolleVia.DataAgent.UpdaterPipe.Service;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Keeps the updater as current as this agent version, and undoes that on request.
/// </summary>
/// <param name="layout">The agent's view of the folders.</param>
/// <param name="store">Where swap state is journaled.</param>
/// <param name="services">The service manager.</param>
/// <param name="folders">Restricts ACLs of the updater's folders.</param>
/// <param name="binaries">
/// Reads the bundled updater's version, checks its signature and hashes its files.
/// </param>
/// <param name="relay">Reports to the cloud relay.</param>
/// <param name="options">The swap tuning.</param>
/// <param name="agentVersion">The version of the running agent.</param>
/// <param name="time">The time source.</param>
/// <param name="logger">The logger.</param>
internal sealed class UpdaterSwapper
{
    private const string UpdaterService = "GWAgentUpdater";

    private readonly UpdaterSwapLayout layout;
    private readonly UpdaterSwapStore store;
    private readonly Service.IServiceManager services;
    private readonly IFolderSecurity folders;
    private readonly IUpdaterBinaries binaries;
    private readonly UpdaterRelay relay;
    private readonly UpdaterSelfUpdateOptions options;
    private readonly string agentVersion;
    private readonly TimeProvider time;
    private readonly ILogger logger;

    /// <summary>
    /// Remembers, for this run only, reports the relay accepted, keyed on command, stage and time.
    /// A report kept in the record after delivery is then recognised and not handed over twice.
    /// </summary>
    private readonly HashSet<(string CommandId, string Stage, DateTimeOffset At)> _delivered = [ ];

    private string? _lastSkip;
    private (string Target, string? Agent, bool Accepted)? _targetTrust;
    private DateTimeOffset _retryAfter = DateTimeOffset.MinValue;

    public UpdaterSwapper(
        UpdaterSwapLayout layout,
        UpdaterSwapStore store,
        Service.IServiceManager services,
        IFolderSecurity folders,
        IUpdaterBinaries binaries,
        UpdaterRelay relay,
        UpdaterSelfUpdateOptions options,
        string agentVersion,
        TimeProvider time,
        ILogger logger)
    {
        this.layout = layout;
        this.store = store;
        this.services = services;
        this.folders = folders;
        this.binaries = binaries;
        this.relay = relay;
        this.options = options;
        this.agentVersion = agentVersion;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>
    /// The updater this agent could go back to instead, or <see langword="null"/> when
    /// there is none.
    /// </summary>
    /// <returns>The updater's version.</returns>
    /// <remarks>
    /// Nothing is done: the caller must know an operation is possible before it agrees
    /// to queue one.
    /// </remarks>
    public string? RollbackVersion()
    {
        UpdaterSwapRecord? swap = store.Read();

        // A rollback is offered only when the record has both updaters, no swap is under way, and
        // the service still points at the updater the record calls current.
        if (swap is not { Current: { } current, RollbackTarget: { } target, Operation: null }
            || !RunsCurrent(current))
        {
            return null;
        }

        string executable = Service.ServiceImagePath.Parse(target.ImagePath).Executable;

        if (!File.Exists(executable) || !AcceptsThisAgent(target, executable))
        {
            return null;
        }

        return target.Version;
    }

    /// <summary>
    /// Checks the trust settings of the updater a rollback wants, for the signature of
    /// this agent's own payload.
    /// </summary>
    /// <param name="target">The updater to go back to.</param>
    /// <param name="executable">The updater's executable.</param>
    /// <returns><see langword="true"/> when the updater accepts this agent.</returns>
    /// <remarks>
    /// <para>
    /// A rollback runs before the new trust settings come into effect: the payload they
    /// are meant to distribute does not install while its own signature is refused, which
    /// is how a bad settings file gets rolled back. Refusing here leaves that correction
    /// standing.
    /// </para>
    /// </remarks>
    private bool AcceptsThisAgent(InstalledUpdater target, string executable)
    {
        string? agent;
        bool accepted;

        try
        {
            string settings = Path.Combine(Path.GetDirectoryName(executable)!, "appsettings.json");

            // A missing settings file is hashed as null and still checked. The publishers then
            // come from whatever TrustedPublishersOf resolves without it.
            agent = File.Exists(settings)
                ? binaries.Sha256(settings)
                : null;

            // The cache is keyed on the executable's recorded hash and the settings file's current
            // hash. An edited appsettings.json is checked again, while an unchanged one reuses the
            // last verdict, including a refusal.
            if (_targetTrust is { Target: var hash, Agent: var hashedAgent, Accepted: var decided }
                && hash == target.ExecutableSha256
                && hashedAgent == agent)
            {
                return decided;
            }

            TrustedPublisherResolution trust = binaries.TrustedPublishersOf(executable);

            AuthenticodeResult agentCheck = binaries.Verify(layout.AgentEntryAssembly, trust.Publishers);
            accepted = agentCheck.IsValid;

            if (!accepted)
            {
                logger.Warning(
                    "Updater {Version} cannot be rolled back to: its trust settings refuse this "
                    + "agent's signature ({Failure}{Detail})",
                    target.Version,
                    agentCheck.Failure,
                    Detail(trust));
            }
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or InvalidDataException
                or FormatException)
        {
            logger.Warning(exception, "Could not read the trust settings of updater {Version}", target.Version);
            return false;
        }

        // The verdict is cached only when the check completed. A read error returns false without
        // caching, so the next call tries again.
        _targetTrust = (target.ExecutableSha256, agent, accepted);
        return accepted;
    }

    /// <summary>
    /// Follows the service to the updater it now runs when something outside this agent —
    /// the installer, or a person — has pointed it at a different updater.
    /// </summary>
    public void AdoptOutsideChanges()
    {
        UpdaterSwapRecord? swap = store.Read();

        if (swap is not { Current: { } current, Operation: null })
        {
            return;
        }

        string pointingAt;

        try
        {
            pointingAt = services.GetConfiguration(UpdaterService).ImagePath;
        }
        catch (Service.ServiceControlException)
        {
            return;
        }

        if (pointingAt == current.ImagePath)
        {
            return;
        }

        logger.Information(
            "The updater service no longer runs updater {Version} that the agent installed; "
            + "taking the updater it runs as current",
            current.Version);

        // What the service ran before is unknown, so there is nothing to go back to.
        store.Write(swap with { Current = null, RollbackTarget = null });
    }

    /// <summary>
    /// Finishes or undoes a swap a previous agent left unfinished.
    /// </summary>
    /// <param name="cancellationToken">Stops waiting for the updater.</param>
    public async Task RecoverAsync(CancellationToken cancellationToken)
    {
        UpdaterSwapRecord? swap = store.Read();

        if (swap?.Operation is not { } operation)
        {
            return;
        }

        // Commands are held for the whole recovery, so none can start another swap while the
        // half-finished one is being resolved; the finally block always releases them.
        relay.CommandsHeld = true;

        try
        {
            string pointingAt = services.GetConfiguration(UpdaterService).ImagePath;

            logger.Warning(
                "Finishing the updater swap from {From} to {To} that stopped at {Step}",
                operation.From.Version,
                operation.To.Version,
                operation.Step);

            // A site keeps running the updater as it is. Whatever made the service point at
            // it stays; this agent stops claiming a swap fixed.
            if (ChosenElsewhere(operation, pointingAt))
            {
                Intervened(operation);
                return;
            }

            // While the updater's journal exists, this agent only records the outcome and does not
            // repoint or restart the service, which would collide with the updater's own recovery.
            if (File.Exists(layout.UpdaterJournalFile))
            {
                // The updater sees the service point at it and state says this swap, so it
                // recovers with it rather than rolling it back.
                if (pointingAt == operation.To.ImagePath)
                {
                    Commit(operation);
                }
                else
                {
                    Finish(operation with { FailureReason = operation.FailureReason ?? "interrupted" }, null);
                }

                return;
            }

            // During Switching with the service still on the old image path, nothing was changed,
            // so the operation is closed without a restart.
            if (operation.Step == UpdaterSwapStep.Switching && pointingAt == operation.From.ImagePath)
            {
                // The swap stopped before the service was repointed.
                Finish(operation with { FailureReason = "interrupted" }, null);
                return;
            }

            // Reverting resumes a revert that stopped part way. A later step with the service on
            // the old path also needs a restart and check of the old updater.
            if (operation.Step == UpdaterSwapStep.Reverting || pointingAt == operation.From.ImagePath)
            {
                await RevertAsync(operation with { FailureReason = operation.FailureReason ?? "interrupted" }, cancellationToken);
                return;
            }

            // The service points at the new updater but the journal is gone: the swap
            // finished and state simply was not written.
            await CheckAndFinishAsync(operation, cancellationToken);
        }
        finally
        {
            relay.CommandsHeld = false;
        }
    }

    /// <summary>
    /// Installs as current the updater this agent version carries, when that is newer
    /// than the running one.
    /// </summary>
    /// <param name="cancellationToken">Stops waiting for the updater.</param>
    /// <remarks>
    /// <para>
    /// An agent does not install a payload itself — the payload is placed by the updater
    /// the agent updates, and a file it placed under its own name would be put back by
    /// it at the next swap. The payload appears inside the agent, which is what the agent
    /// carries: an agent installed in a lab grows an updater there on first run, without
    /// any remote operation. Doing it from the agent is the point, since until it
    /// reports the version it carries the cloud rejects the operation as
    /// <c>expected_version_mismatch</c>.
    /// </para>
    /// <para>
    /// Declines anything it cannot do, and keeps trying at most every
    /// <see cref="UpdaterSelfUpdateOptions.RetryAfterError"/> after an error and every
    /// <see cref="UpdaterSelfUpdateOptions.PollInterval"/> otherwise.
    /// </para>
    /// </remarks>
    public async Task TryInstallAsync(CancellationToken cancellationToken)
    {
        // The retry window and all plan checks run before commands are held, so the common no-op
        // path never blocks the relay.
        if (time.GetUtcNow() < _retryAfter || ReadyToInstall() is not { } plan)
        {
            return;
        }

        relay.CommandsHeld = true;

        try
        {
            // The command that last touched the updater returns after the updater has made
            // its status request, and a self-update restart the updater has reported.
            await Task.Delay(options.HoldSettleTime, time, cancellationToken);

            if (InstalledUpdaterState.BusyReason(layout, time.GetUtcNow()) is { } holdBusyReason)
            {
                Skip("the updater is busy: " + holdBusyReason);
                return;
            }

            // Staging can throw UpdaterInstallRefusedException, which is recorded as a permanent
            // failure for this agent version, or an I/O error, which only delays the next attempt.
            InstalledUpdater target = Stage(plan);

            // It can have become busy while the payload was being staged and checked.
            if (InstalledUpdaterState.BusyReason(layout, time.GetUtcNow()) is { } busyReason)
            {
                Skip("the updater is busy: " + busyReason);
                return;
            }

            // The running executable is hashed now, so a later rollback can tell whether it was
            // changed after it was replaced.
            var current = new InstalledUpdater(
                plan.RunningVersion,
                plan.RunningImagePath,
                binaries.Sha256(plan.RunningExecutable));

            logger.Information(
                "Replacing updater {From} with {To}, which this agent version carries",
                current.Version,
                target.Version);

            await SwapAsync(new UpdaterSwapOperation(
                UpdaterSwapKind.Install,
                CommandId: null,
                Lab: false,
                current,
                target,
                UpdaterSwapStep.Switching,
                time.GetUtcNow()), cancellationToken);
        }
        catch (UpdaterInstallRefusedException refused)
        {
            // Its copy or its trust settings refused it, every time, so it is not tried
            // again until this agent version carries another.
            logger.Error(
                "Not installing updater {Version}: {Reason}. This agent version will not "
                + "try it again",
                plan.Version,
                refused.Message);

            // Keyed on both the offered version and this agent's version: a newer agent, or a
            // different bundled updater, clears the block by no longer matching.
            Save(record => record with
            {
                LastFailedInstall = new FailedUpdaterInstall(plan.Version, agentVersion)
            });
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or InsecureFolderException
                or Service.ServiceControlException
                or InvalidDataException
                or FormatException)
        {
            // Only errors in this list set the back-off; any other exception reaches the caller,
            // with commands released by the finally block.
            _retryAfter = time.GetUtcNow() + options.RetryAfterError;

            logger.Warning(
                exception,
                "Could not install updater {Version}; trying again after {RetryAfter}",
                plan.Version,
                options.RetryAfterError);
        }
        finally
        {
            relay.CommandsHeld = false;
        }
    }

    /// <summary>
    /// Runs a <c>rollback_updater</c> command, or a request read at this agent's start.
    /// </summary>
    /// <param name="commandId">Identifies the command.</param>
    /// <param name="lab">
    /// Whether the request is the lab one. A lab's cloud attributes remote actions to a
    /// site and an inventory record, which a lab does not have.
    /// </param>
    /// <param name="cancellationToken">Stops waiting for the updater.</param>
    /// <param name="targetVersion">
    /// The version the command asks to roll back to, or <c>null</c> when it does not name
    /// one. Undoing the update that was last requested can no longer be asked for once it
    /// has committed, which is when most are undone.
    /// </param>
    public async Task RollbackAsync(string commandId, bool lab, CancellationToken cancellationToken, string? targetVersion = null)
    {
        UpdaterSwapRecord? swap = store.Read();

        // A null record means the store would not read a record written by a newer agent. Nothing
        // can be saved back, so the refusal is reported directly to the relay, not through the
        // record.
        if (swap is null)
        {
            logger.Error("Refusing updater rollback {CommandId}: a newer agent wrote the updater record", commandId);

            if (lab)
            {
                LogLab(commandId, "failed", null, "no_previous_version");
            }
            else
            {
                relay.ReportStatus(NewReport(commandId, "failed", null, "no_previous_version", null));
            }

            return;
        }

        // A request the previous agent handled before it stopped must not run again. Within
        // one run the relay's deduplication does that, but it does not persist: a rollback
        // that each run repeats puts the updater back where the bad update left it.
        if (swap.Handled.Contains(commandId))
        {
            return;
        }

        logger.Information("Rolling the updater back for command {CommandId}", commandId);

        // A refusal is also marked handled, so the same command id is refused only once and is not
        // reported again on later starts.
        if (RollbackRefusal(commandId, swap, targetVersion) is { } refusal)
        {
            Report(commandId, lab, "failed", refusal.Version, refusal.Reason, handled: true);
            return;
        }

        var operation = new UpdaterSwapOperation(
            UpdaterSwapKind.Rollback,
            commandId,
            lab,
            swap.Current!,
            swap.RollbackTarget!,
            UpdaterSwapStep.Switching,
            time.GetUtcNow());

        relay.CommandsHeld = true;

        try
        {
            // Handled first, so the command is not run again whatever happens below. The
            // report is put where the cloud can collect it as soon as it reaches the
            // updater, so a rollback that cuts the channel to this agent is still
            // reported.
            Save(saved =>
            {
                saved = saved with
                {
                    HandledCommands = [ .. saved.Handled, commandId ],
                    Operation = operation
                };

                return lab
                    ? saved
                    : WithReport(saved, commandId, "installing", operation.To.Version, null);
            });

            LogLab(operation, "installing", operation.To.Version, null);

            // Delivered before the swap starts, so the installing report reaches the updater while
            // the channel to this agent still exists.
            DeliverReports();

            await SwapAsync(operation, cancellationToken);
        }
        finally
        {
            relay.CommandsHeld = false;
        }
    }

    /// <summary>
    /// The reason <c>rollback_updater</c> refuses to run, or <c>null</c> when it may.
    /// </summary>
    /// <param name="commandId">Identifies the command.</param>
    /// <param name="record">The updater record.</param>
    /// <param name="targetVersion">
    /// The version the command asks to roll back to, or <c>null</c> when it does not name
    /// one.
    /// </param>
    /// <returns>
    /// The reason the cloud records and the version the updater ends up on when the
    /// command is refused, or <c>null</c>.
    /// </returns>
    private (string Reason, string? Version)? RollbackRefusal(string commandId, UpdaterSwapRecord? record, string? targetVersion)
    {
        if (record is not { Current: { } current, RollbackTarget: { } target } || !RunsCurrent(current))
        {
            logger.Warning("Refusing updater rollback {CommandId}: there is no updater to roll back to", commandId);

            return ("no_previous_version", targetVersion);
        }

        // The cloud records the version the updater ends up on, against the inventory
        // record it attributed the action to. One that no longer describes it must not be
        // undone, and nor must a different one.
        if (targetVersion is { } requested && requested != target.Version)
        {
            logger.Warning(
                "Refusing updater rollback {CommandId}: it names updater {Requested}, but the "
                + "updater to roll back to is now {Version}",
                commandId, requested, target.Version);

            return ("rollback_target_not_allowed", requested);
        }

        string executable = Service.ServiceImagePath.Parse(target.ImagePath).Executable;

        bool usable;

        try
        {
            usable = File.Exists(executable) && binaries.Sha256(executable) == target.ExecutableSha256;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning(exception, "Could not read updater {Version} to roll back to", target.Version);
            usable = false;
        }

        if (!usable)
        {
            logger.Error(
                "Refusing updater rollback {CommandId}: updater {Version} is missing, unreadable "
                + "or changed since it was replaced",
                commandId,
                target.Version);

            return ("no_previous_version", target.Version);
        }

        // A version that would refuse this agent's signature is not run: the service would
        // not recover it at the next start, and this command is how one that does not see
        // its own settings update is put right, so it must still be able to run.
        if (!AcceptsThisAgent(target, executable))
        {
            logger.Error(
                "Refusing updater rollback {CommandId}: updater {Version} would refuse this "
                + "agent's signature",
                commandId,
                target.Version);

            return ("no_previous_version", target.Version);
        }

        if (File.Exists(layout.UpdaterJournalFile))
        {
            logger.Warning("Refusing updater rollback {CommandId}: the updater is swapping the agent", commandId);

            return ("updater_busy", target.Version);
        }

        return null;
    }

    /// <summary>
    /// The lab rollback request an administrator placed, if there is one.
    /// </summary>
    /// <returns>The command's id, minted here when the request had none.</returns>
    /// <remarks>
    /// Consuming a request whose parent folder a person cannot write is what makes the
    /// trigger available to one who cannot write the other trigger's folder either.
    /// </remarks>
    public string? TakeLabRequest()
    {
        if (!File.Exists(layout.LabRequestFile))
        {
            return null;
        }

        UpdaterLabRollbackRequest? request = DurableFile.ReadJson<UpdaterLabRollbackRequest>(layout.LabRequestFile);

        // The request is deleted after reading even if it was empty or had no id, so a broken
        // request is used once, not retried each start.
        File.Delete(layout.LabRequestFile);

        // A minted id starts with "lab-" and is new on every call, so two requests without ids
        // never count as the same handled command.
        return string.IsNullOrEmpty(request?.CommandId)
            ? $"lab-{Guid.NewGuid():N}"
            : request.CommandId;
    }

    /// <summary>
    /// Puts a swap's updater report where the cloud and a lab can see it as soon as the
    /// updater is reachable.
    /// </summary>
    public void DeliverReports()
    {
        UpdaterSwapRecord? swap = store.Read();

        if (swap is not { PendingReports: { Count: > 0 } pending })
        {
            return;
        }

        IReadOnlyList<UpgradeStatusReport> queued = relay.StatusesAwaitingCloud();
        var delivered = new List<UpgradeStatusReport>();

        foreach (UpgradeStatusReport report in pending)
        {
            // Still queued here, so there is nothing to add; it is handed to the updater
            // when that can be done, which puts it ahead of any cloud report already being
            // kept for the next site connection.
            if (queued.Contains(report))
            {
                continue;
            }

            // A repeat of one already delivered, kept because it is what is reported when it
            // is the operation's most recent report. The updater has moved past it; putting
            // it back would make the cloud report the event twice.
            if (_delivered.Contains((report.CommandId, report.Stage, report.At)))
            {
                delivered.Add(report);
                continue;
            }

            // An outcome other than Accepted or Invalid leaves the report in the record, so the
            // next call offers it again.
            switch (relay.ReportStatus(report))
            {
                case StatusReportOutcome.Accepted:
                    _delivered.Add((report.CommandId, report.Stage, report.At));
                    break;

                case StatusReportOutcome.Invalid:
                    logger.Error(
                        "Dropping updater rollback report {Stage} for command {CommandId}: the relay "
                        + "refused it",
                        report.Stage,
                        report.CommandId);

                    delivered.Add(report);
                    break;
            }
        }

        if (delivered.Count > 0)
        {
            // This writes back only when something left the list, and it writes over the record
            // read at the start of this method. Nothing else may change the record between that
            // read and this write.
            store.Write(swap with { Reports = [ .. pending.Except(delivered) ] });
        }
    }

    /// <summary>
    /// Decides which updater is bundled with this agent, does not install it.
    /// </summary>
    /// <returns>
    /// On success, the version to install, the bundled updater, and the running updater's
    /// version, executable and launch command; otherwise <see langword="null"/>.
    /// </returns>
    /// <remarks>
    /// Each reason to skip is logged once, until it changes.
    /// </remarks>
    private InstallPlan? ReadyToInstall()
    {
        UpdaterSwapRecord? swap = store.Read();

        if (swap is null)
        {
            // A newer agent wrote the record; what it runs is for it to do about it.
            Skip("a newer agent wrote the updater record");
            return null;
        }

        // A swap is already in progress.
        if (swap.Operation is not null)
        {
            return null;
        }

        string? bundled = layout.BundledExecutable;

        if (bundled is null || !File.Exists(bundled))
        {
            // Every worker until the version that has it is installed would say so on
            // every start.
            Skip("this agent version carries no updater", quiet: true);
            return null;
        }

        string? offering = binaries.ProductVersion(bundled);

        if (offering is null)
        {
            Skip("the updater this agent version carries reports no version");
            return null;
        }

        if (swap.Blocked.Contains(offering))
        {
            Skip("updater " + offering + " was rolled back on request");
            return null;
        }

        // Record equality: both the offered version and this agent's version must match the stored
        // failure for the install to be skipped.
        if (swap.LastFailedInstall == new FailedUpdaterInstall(offering, agentVersion))
        {
            Skip("installing updater " + offering + " failed before");
            return null;
        }

        // The cloud rejects the operation until the updater reports the version it carries,
        // which is only once it runs one that does.
        if (relay.LastUpdaterContact is not { Version: { } running })
        {
            Skip("the updater has not reported its version");
            return null;
        }

        // The running executable is read, not the bundled one, because the service may
        // point at something else this agent did not put there.
        string runningImagePath = services.GetConfiguration(UpdaterService).ImagePath;
        string runningExecutable = Service.ServiceImagePath.Parse(runningImagePath).Executable;

        // A different version here means the updater's last report does not describe what the
        // service now launches, so any comparison below would be meaningless.
        if (binaries.ProductVersion(runningExecutable) != running)
        {
            Skip("the running updater is not the one the service names");
            return null;
        }

        // The bundled version must be strictly newer; an equal version is skipped quietly, since
        // this is the normal steady state.
        if (UpdaterVersions.Parse(offering) <= UpdaterVersions.Parse(running))
        {
            Skip(
                "the running updater " + running + " is not older than " + offering,
                quiet: true);

            return null;
        }

        if (InstalledUpdaterState.CommittedAgentVersion(layout) != agentVersion)
        {
            Skip("the updater has not committed this agent version");
            return null;
        }

        // Last, so it is asked only when there is something to install: a self-update
        // restart holds its own lock while the updater status requests say it is ready.
        if (InstalledUpdaterState.BusyReason(layout, time.GetUtcNow()) is { } busyReason)
        {
            Skip("the updater is busy: " + busyReason);
            return null;
        }

        // Cleared so that the same skip reason, if it comes back after a successful plan, is
        // logged again.
        _lastSkip = null;

        return new InstallPlan(offering, bundled, running, runningExecutable, runningImagePath);
    }

    /// <summary>
    /// Copies the updater bundled with the agent into its own folder, and checks the
    /// copy.
    /// </summary>
    /// <param name="plan">The decision to install.</param>
    /// <returns>The updater to install.</returns>
    /// <exception cref="UpdaterInstallRefusedException">Its copy or its trust settings refused it.</exception>
    private InstalledUpdater Stage(InstallPlan plan)
    {
        string folder = layout.InstalledFolder(plan.Version);

        // Installing into the folder the service already runs from would delete the running
        // updater's files below, so this is refused as permanent.
        if (Service.WindowsPaths.Same(
            Service.WindowsPaths.FolderOf(plan.RunningExecutable), folder))
        {
            throw new UpdaterInstallRefusedException(
                "the running updater already runs from " + folder);
        }

        folders.EnsureRestricted(layout.InstalledUpdatersRoot);
        // Any leftover staging from an earlier attempt is removed first; CopyToDisk uses CreateNew
        // and would fail on a leftover file.
        DeleteQuietly(layout.StagingRoot);

        string staging = Path.Combine(layout.StagingRoot, Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(staging);

        try
        {
            string folderOfBundled = Path.GetDirectoryName(plan.Bundled)!;

            foreach (string name in BundledUpdater.Files)
            {
                CopyToDisk(
                    Path.Combine(folderOfBundled, name),
                    Path.Combine(staging, name));
            }

            var settings = Path.Combine(staging, "appsettings.json");

            // What the running updater already trusts and what it is given are different
            // things: carrying them over instead of the agent's own would change who the
            // updater is prepared to accept, and for no reason.
            IReadOnlyList<string> carried = UpdaterSettingsCarryOver.Apply(
                Path.Combine(Path.GetDirectoryName(plan.RunningExecutable)!, "appsettings.json"),
                settings);

            if (carried.Count > 0)
            {
                logger.Information(
                    "Carrying the site's updater settings {Settings} into updater {Version}",
                    carried,
                    plan.Version);
            }

            // Before it runs: a bundle that does not run or is not trusted here must not
            // be installed, and installing it anyway is what would otherwise be happening.
            Check(
                Path.Combine(staging, "GWAgentUpdater.exe"),
                plan);

            if (Directory.Exists(folder))
            {
                // An existing folder for this version is not in use, because the check above ruled
                // that out, so it is replaced whole instead of merged.
                Directory.Delete(folder, recursive: true);
            }

            Directory.Move(staging, folder);

            // The folder could have been replaced underneath this agent, so the copy is
            // checked where it now lives and before anything starts from it.
            string executable = Path.Combine(folder, "GWAgentUpdater.exe");

            Check(executable, plan);

            return new InstalledUpdater(
                plan.Version,
                Service.ServiceImagePath.Parse(plan.RunningImagePath).WithExecutable(executable),
                binaries.Sha256(executable));
        }
        finally
        {
            DeleteQuietly(layout.StagingRoot);
        }
    }

    /// <summary>
    /// Checks a staged or staged-to-be updater.
    /// </summary>
    /// <param name="executable">The updater's executable.</param>
    /// <param name="plan">The install this is for.</param>
    /// <exception cref="UpdaterInstallRefusedException">
    /// The updater is not what it claims, is not one the running updater trusts, or would
    /// not accept the running agent: the service would leave it there and every update,
    /// every response and every rollback would end the same way.
    /// </exception>
    private void Check(string executable, InstallPlan plan)
    {
        if (binaries.ProductVersion(executable) != plan.Version)
        {
            throw new UpdaterInstallRefusedException("its copy reports a different version");
        }

        // Two checks are made: the running updater must trust the new one, and the new one's own
        // settings must trust this agent. Passing only the first would install an updater that
        // then refuses every payload.
        TrustedPublisherResolution runningTrust = binaries.TrustedPublishersOf(plan.RunningExecutable);

        AuthenticodeResult trusted = binaries.Verify(executable, runningTrust.Publishers);

        if (!trusted.IsValid)
        {
            throw new UpdaterInstallRefusedException(
                "it is not signed by a publisher the running updater trusts ("
                + trusted.Failure + Detail(runningTrust) + ")");
        }

        TrustedPublisherResolution trust = binaries.TrustedPublishersOf(executable);

        AuthenticodeResult accepted = binaries.Verify(layout.AgentEntryAssembly, trust.Publishers);

        if (!accepted.IsValid)
        {
            throw new UpdaterInstallRefusedException(
                "its trust settings refuse this agent's own signature ("
                + accepted.Failure + Detail(trust) + "), so it would refuse every later payload");
        }
    }

    private static string Detail(TrustedPublisherResolution resolution)
        => resolution.Problem is null ? string.Empty : ": " + resolution.Problem;

    /// <summary>
    /// Records that the service now points at the operation's updater, and the updater
    /// takes over from there.
    /// </summary>
    private async Task SwapAsync(UpdaterSwapOperation operation, CancellationToken cancellationToken)
    {
        // Recorded first, so the updater's own recovery is never ambiguous about what was
        // being done.
        Save(record => record with { Operation = operation });

        try
        {
            Service.ServiceManagerExtensions.SetImagePathVerified(services, UpdaterService, operation.To.ImagePath);
        }
        catch (Service.ServiceControlException exception)
        {
            logger.Error(
                exception,
                "Could not point the updater service at updater {Version}",
                operation.To.Version);

            // A failed repoint still goes through RevertAsync, which sets the old path again and
            // restarts, because the set may have partly applied.
            await RevertAsync(operation with { FailureReason = "switch_failed" }, cancellationToken);
            return;
        }

        await CheckAndFinishAsync(operation, cancellationToken);
    }

    /// <summary>
    /// Waits for the updater to start cleanly on the new updater, and finishes the swap
    /// either way.
    /// </summary>
    private async Task CheckAndFinishAsync(UpdaterSwapOperation operation, CancellationToken cancellationToken)
    {
        operation = operation with { Step = UpdaterSwapStep.Checking };
        // Checking is saved before the restart, so a recovery after a crash in the wait goes to
        // CheckAndFinishAsync or to a revert, not to a no-op.
        Save(record => record with { Operation = operation });

        DateTimeOffset since = time.GetUtcNow();

        await RestartAsync(cancellationToken);

        if (await CheckStartAsync(
            operation.To.Version,
            requireReady: operation.Kind == UpdaterSwapKind.Install,
            since,
            cancellationToken) is not { } failure)
        {
            Commit(operation);
            return;
        }

        logger.Error(
            "Updater {Version} failed its start check ({Reason}); going back to updater {Previous}",
            operation.To.Version,
            failure,
            operation.From.Version);

        await RevertAsync(operation with { FailureReason = failure }, cancellationToken);
    }

    /// <summary>
    /// Points the service back at the operation's previous updater and waits for that one
    /// to start.
    /// </summary>
    private async Task RevertAsync(UpdaterSwapOperation operation, CancellationToken cancellationToken)
    {
        operation = operation with { Step = UpdaterSwapStep.Reverting };
        Save(record => record with { Operation = operation });

        try
        {
            Service.ServiceManagerExtensions.SetImagePathVerified(services, UpdaterService, operation.From.ImagePath);
        }
        catch (Service.ServiceControlException exception)
        {
            // Retried at the next start of this agent.
            logger.Error(
                exception,
                "Could not point the updater service back at updater {Version}; retrying later",
                operation.From.Version);

            // The operation stays in the record at Reverting, so the next RecoverAsync takes the
            // revert branch again.
            return;
        }

        DateTimeOffset since = time.GetUtcNow();

        await RestartAsync(cancellationToken);

        // Commands are released before the old updater's start is judged, since that updater is
        // the one known to work.
        relay.CommandsHeld = false;

        // Being back on the updater this agent used to run is success: it only has to
        // start, not report that it is ready.
        string? failure = await CheckStartAsync(
            operation.From.Version,
            requireReady: false,
            since,
            cancellationToken);

        if (failure is not null)
        {
            logger.Error(
                "Updater {Version} did not come back after the swap was undone ({Reason}); the "
                + "service is left on it",
                operation.From.Version,
                failure);
        }

        Finish(operation, failure);
    }

    private void Commit(UpdaterSwapOperation operation)
    {
        UpdaterSwapRecord? saved = Save(record =>
        {
            if (operation.Kind == UpdaterSwapKind.Install)
            {
                // The updater it replaced is the one to roll back to.
                record = record with
                {
                    Current = operation.To,
                    RollbackTarget = operation.From,
                    Operation = null,
                    LastFailedInstall = null
                };
            }
            else
            {
                record = record with
                {
                    Current = operation.To,
                    RollbackTarget = null,
                    Operation = null,

                    // The version rolled back from is not installed again by this agent.
                    BlockedVersions = [ .. record.Blocked.Where(version => version != operation.From.Version), operation.From.Version ]
                };
            }

            // A lab rollback keeps no pending report; its status is only logged, since a lab has
            // no inventory record to report against.
            return operation is { Kind: UpdaterSwapKind.Rollback, Lab: false }
                ? WithReport(record, operation.CommandId!, "healthy", operation.To.Version, null)
                : record;
        });

        if (operation.Kind == UpdaterSwapKind.Rollback)
        {
            LogLab(operation, "healthy", operation.To.Version, null);
        }

        logger.Information(
            "Updater {Version} passed its start check and replaced updater {Previous}",
            operation.To.Version,
            operation.From.Version);

        if (saved is not null)
        {
            // Runs only when the record was saved; with a newer agent's record, what the folders
            // hold is not known here, so nothing is deleted.
            RemoveUnusedUpdaters(saved);
        }

        DeliverReports();
    }

    private void Finish(UpdaterSwapOperation operation, string? revertFailure)
    {
        (string? stage, string? version, string? reason) =
            revertFailure is null
                ? ("rolled_back", operation.From.Version, operation.FailureReason)
                : ("failed", operation.From.Version, "rollback_failed");

        // A swap a previous agent only started cannot be told from one nobody was asked to
        // undo, so an administrator's rollback it interrupted is reported as failed. The
        // update is undone either way, by the agent's next start.
        if (operation is
            {
                Kind: UpdaterSwapKind.Rollback,
                FailureReason: "interrupted",
                Step: UpdaterSwapStep.Switching
            })
        {
            stage = "failed";
            reason = "interrupted";
        }

        Save(record =>
        {
            record = record with { Operation = null };

            // An installation that failed is not retried by this agent version: once it
            // announces itself to the cloud, the same scheduled check would queue it again.
            // The record names the version this agent carries and the version this agent
            // started as, so an agent update or a new version bundled with it is enough to
            // try again.
            if (operation is { Kind: UpdaterSwapKind.Install, FailureReason: not "interrupted" })
            {
                record = record with
                {
                    LastFailedInstall = new FailedUpdaterInstall(operation.To.Version, agentVersion)
                };
            }

            return operation is { Kind: UpdaterSwapKind.Rollback, Lab: false }
                ? WithReport(record, operation.CommandId!, stage!, version, reason)
                : record;
        });

        if (operation is { Kind: UpdaterSwapKind.Rollback, Lab: true })
        {
            LogLab(operation, stage!, version, reason);
        }

        DeliverReports();
    }

    /// <summary>
    /// Whether the service points at neither updater this swap knows about.
    /// </summary>
    /// <param name="operation">The swap in progress.</param>
    /// <param name="imagePath">The image path the service runs.</param>
    /// <returns>
    /// <see langword="true"/> when the service points at neither updater, or at one whose
    /// executable is missing or has changed.
    /// </returns>
    private bool ChosenElsewhere(UpdaterSwapOperation operation, string imagePath)
    {
        InstalledUpdater? foundAt = imagePath == operation.To.ImagePath
            ? operation.To
            : imagePath == operation.From.ImagePath
                ? operation.From
                : null;

        if (foundAt is null)
        {
            return true;
        }

        string executable = Service.ServiceImagePath.Parse(foundAt.ImagePath).Executable;

        try
        {
            return !File.Exists(executable) || binaries.Sha256(executable) != foundAt.ExecutableSha256;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning(exception, "Could not read updater {Version} to check that it is unchanged", foundAt.Version);
            // An unreadable executable is treated as unchanged, so a read error does not drop the
            // operation and lose the report of its outcome.
            return false;
        }
    }

    /// <summary>
    /// Takes what the service now runs as current, for when the swap ended by it rather
    /// than by this agent.
    /// </summary>
    /// <param name="operation">The swap that ended that way.</param>
    private void Intervened(UpdaterSwapOperation operation)
    {
        logger.Warning(
            "The updater service was repointed, or its updater replaced, during the swap to "
            + "updater {Version}; taking the updater it runs as current",
            operation.To.Version);

        // Not blocked: something outside the agent chose it, and choosing from here what
        // they chose again would put it back.
        Save(record =>
        {
            // Forgetting Current and RollbackTarget means RollbackVersion offers nothing until a
            // later install by this agent sets them again.
            record = record with { Operation = null, Current = null, RollbackTarget = null };

            return operation is { Kind: UpdaterSwapKind.Rollback, Lab: false }
                ? WithReport(record, operation.CommandId!, "failed", operation.To.Version, "installer_intervened")
                : record;
        });

        if (operation is { Kind: UpdaterSwapKind.Rollback, Lab: true })
        {
            LogLab(operation, "failed", operation.To.Version, "installer_intervened");
        }

        DeliverReports();
    }

    /// <summary>
    /// Stops the updater service and starts it again, killing a process that will not
    /// stop.
    /// </summary>
    /// <param name="cancellationToken">Stops waiting.</param>
    /// <remarks>
    /// A service control error is logged and left for the start check to judge.
    /// </remarks>
    private async Task RestartAsync(CancellationToken cancellationToken)
    {
        try
        {
            Service.ServiceStatus status = services.GetStatus(UpdaterService);

            using Service.IProcessHandle? process = status.ProcessId > 0
                ? services.OpenProcess(status.ProcessId)
                : null;

            services.RequestStop(UpdaterService);

            DateTimeOffset deadline = time.GetUtcNow() + options.StopTimeout;
            bool killed = false;

            // The process is watched rather than only the service state, which the manager
            // can report as stopped while the process is still winding down.
            while (
                services.GetStatus(UpdaterService).State != Service.ServiceState.Stopped
                || process is not null && !process.HasExited)
            {
                if (time.GetUtcNow() >= deadline)
                {
                    // After one kill and a second full StopTimeout, or when no process was ever
                    // opened, it gives up waiting and starts the service anyway; the start check
                    // then decides the outcome.
                    if (killed || process is null)
                    {
                        break;
                    }

                    logger.Warning(
                        "The updater did not stop within {Timeout}; killing it",
                        options.StopTimeout);

                    process.Kill();
                    killed = true;
                    // The deadline is reset after the kill, so the worst case is about twice
                    // StopTimeout before the start is attempted.
                    deadline = time.GetUtcNow() + options.StopTimeout;
                }

                await Task.Delay(options.PollInterval, time, cancellationToken);
            }

            services.Start(UpdaterService);
        }
        catch (Service.ServiceControlException exception)
        {
            logger.Error(exception, "Could not restart the updater service");
        }
    }

    /// <summary>
    /// Waits for the updater to start cleanly and stay up, or concludes that it did not.
    /// </summary>
    /// <param name="version">The version to expect.</param>
    /// <param name="requireReady">
    /// Whether the updater must say it is ready rather than merely start.
    /// </param>
    /// <param name="since">When the service was restarted for this check.</param>
    /// <param name="cancellationToken">Stops the wait.</param>
    /// <returns>Why the start did not count, or <see langword="null"/> when it did.</returns>
    /// <remarks>
    /// <para>
    /// The gate is the updater's own report that it is running the version this swap
    /// expects, within the health-gate window, while the service stays running. A service
    /// that crashed and was restarted cannot pass it: its process id changes.
    /// </para>
    /// </remarks>
    private async Task<string?> CheckStartAsync(
        string version,
        bool requireReady,
        DateTimeOffset since,
        CancellationToken cancellationToken)
    {
        // The window is counted from the restart, not from the first poll, so time spent stopping
        // the old process uses up part of StartTimeout.
        DateTimeOffset deadline = since + options.StartTimeout;
        int? processId = null;
        DateTimeOffset firstSeen = DateTimeOffset.MinValue;

        while (true)
        {
            DateTimeOffset now = time.GetUtcNow();

            Service.ServiceStatus? status = null;

            try
            {
                status = services.GetStatus(UpdaterService);
            }
            catch (Service.ServiceControlException)
            {
                // Judged by what the updater has reported, below.
            }

            UpdaterContact? contact = relay.LastUpdaterContact;

            // Only a report made after the restart counts, so a report from the old process cannot
            // pass the new one. An install requires Ready to be true, while a rollback only
            // rejects an explicit false, so a missing Ready still passes.
            bool healthy =
                contact is { LastRequestAt: var seenAt, Version: var reportedVersion }
                && seenAt > since
                && reportedVersion == version
                && (requireReady ? contact.Ready == true : contact.Ready is not false);

            // Once a running process id has been taken, any later poll showing the service not
            // running or under another id ends the check as a crash loop; until then a status read
            // that failed is simply skipped.
            if (status is not null && processId is int pid)
            {
                if (status.State != Service.ServiceState.Running || status.ProcessId != pid)
                {
                    return "crash_loop";
                }

                // Stable means the updater kept reporting for at least StablePeriod after the
                // first healthy report seen on this process id, measured by its own request times
                // rather than by this agent's clock.
                if (healthy && contact!.LastRequestAt - firstSeen >= options.StablePeriod)
                {
                    return null;
                }

                // A journal the updater has started is taken as proof enough of a healthy start,
                // since it is already acting on the swap; waiting out the stable period would race
                // its own work.
                if (healthy && File.Exists(layout.UpdaterJournalFile))
                {
                    return null;
                }
            }
            else if (healthy && status is { State: Service.ServiceState.Running, ProcessId: > 0 } current)
            {
                processId = current.ProcessId;
                firstSeen = contact!.LastRequestAt;
            }

            // The deadline is checked after the status and report are judged, so a start that
            // becomes healthy on the last poll still counts.
            if (now >= deadline)
            {
                return "health_gate_timeout";
            }

            await Task.Delay(options.PollInterval, time, cancellationToken);
        }
    }

    /// <summary>
    /// Whether the service still points at <paramref name="current"/>, and so whether
    /// anything this swap undoes was ever in effect.
    /// </summary>
    private bool RunsCurrent(InstalledUpdater current)
    {
        try
        {
            return services.GetConfiguration(UpdaterService).ImagePath == current.ImagePath;
        }
        catch (Service.ServiceControlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the folders under <see cref="UpdaterSwapLayout.InstalledUpdatersRoot"/> the
    /// record does not need any more.
    /// </summary>
    private void RemoveUnusedUpdaters(UpdaterSwapRecord record)
    {
        string[] keep =
        [
            .. new[] { record.Current, record.RollbackTarget }.OfType<InstalledUpdater>()
                .Select(updater => Service.WindowsPaths.FolderOf(
                    Service.ServiceImagePath.Parse(updater.ImagePath).Executable)),
        ];

        foreach (var folder in Directory.EnumerateDirectories(layout.InstalledUpdatersRoot))
        {
            // Only folders this class named: an administrator's note left among them is
            // not ours to delete.
            if (UpdaterVersions.Parse(Path.GetFileName(folder)) is not null
                && !keep.Any(storedKeep => Service.WindowsPaths.Same(storedKeep, folder)))
            {
                DeleteQuietly(folder);
            }
        }
    }

    private void Report(string commandId, bool lab, string stage, string? version, string? reason, bool handled = false)
    {
        if (lab)
        {
            LogLab(commandId, stage, version, reason);
            return;
        }

        Save(saved =>
        {
            if (handled)
            {
                saved = saved with { HandledCommands = [ .. saved.Handled, commandId ] };
            }

            return WithReport(saved, commandId, stage, version, reason);
        });

        DeliverReports();
    }

    /// <summary>
    /// Logs a lab rollback's status, where it is the record the runbook is followed from.
    /// </summary>
    /// <param name="operation">The swap.</param>
    /// <param name="stage">The updater's stage.</param>
    /// <param name="version">The updater's version.</param>
    /// <param name="reason">The reason, when the stage carries one.</param>
    private void LogLab(UpdaterSwapOperation operation, string stage, string? version, string? reason)
    {
        if (operation.Lab)
        {
            LogLab(operation.CommandId!, stage, version, reason);
        }
    }

    private void LogLab(string commandId, string stage, string? version, string? reason)
        => logger.Information(
            "Lab updater rollback {CommandId}: {Stage} {Version} {Reason}",
            commandId,
            stage,
            version,
            reason);

    /// <summary>
    /// The record with <paramref name="commandId"/>'s pending report replaced, or added
    /// when there is none.
    /// </summary>
    private UpdaterSwapRecord WithReport(
        UpdaterSwapRecord record,
        string commandId,
        string stage,
        string? version,
        string? reason)
    {
        UpgradeStatusReport report = NewReport(
            commandId,
            stage,
            version,
            reason,
            record.PendingReports.LastOrDefault(stored => stored.CommandId == commandId));

        // This keeps at most one pending report per command: the old one is dropped and the new
        // one appended, so the list order follows the time of the last change.
        return record with
        {
            Reports =
            [
                ..record.PendingReports.Where(stored => stored.CommandId != commandId),
                report
            ]
        };
    }

    /// <summary>
    /// A status report built the way the worker's own are, timestamped in the relay's
    /// own whole milliseconds so the equality its deduplication relies on does not depend
    /// either side rounding its own way.
    /// </summary>
    /// <param name="commandId">Identifies the command.</param>
    /// <param name="stage">The stage reached.</param>
    /// <param name="version">The version the updater runs now, when that is known.</param>
    /// <param name="reason">The reason, when the stage carries one.</param>
    /// <param name="previous">
    /// The command's previous report, or <see langword="null"/>. Its timestamp is kept as
    /// the baseline, because the runtime's clock does not guarantee that successive reads
    /// return increasing values; one that did not would produce a report the cloud could
    /// not order.
    /// </param>
    private UpgradeStatusReport NewReport(
        string commandId,
        string stage,
        string? version,
        string? reason,
        UpgradeStatusReport? previous)
    {
        DateTimeOffset now = time.GetUtcNow();

        // This truncates to whole milliseconds: a time of 12:00:00.1239 becomes 12:00:00.123.
        var at = new DateTimeOffset(
            now.UtcTicks - (now.UtcTicks % TimeSpan.TicksPerMillisecond),
            TimeSpan.Zero);

        // If truncation or a clock that stepped back gives a time not after the previous report,
        // the new one is placed exactly 1 ms later. For example, previous 12:00:00.123 and now
        // 12:00:00.123 gives 12:00:00.124, so the reports stay in strict order.
        if (previous is not null && at <= previous.At)
        {
            at = previous.At.AddMilliseconds(1);
        }

        logger.Information(
            "Updater rollback {CommandId}: {Stage} {Version} {Reason}",
            commandId,
            stage,
            version,
            reason);

        return new UpgradeStatusReport(
            commandId,
            stage,
            at,
            version,
            reason,
            Forced: null,
            LiveMedia: null);
    }

    /// <summary>Reads, changes and writes the record, refusing to touch one a newer agent wrote.</summary>
    private UpdaterSwapRecord? Save(Func<UpdaterSwapRecord, UpdaterSwapRecord> change)
    {
        // Every change reads the record again, so edits made earlier in the same flow are kept; a
        // record a newer agent wrote is left unchanged, and null is returned.
        UpdaterSwapRecord? saved = store.Read();

        if (saved is null)
        {
            logger.Warning("Not changing the updater record: a newer agent wrote it");
            return null;
        }

        var next = change(saved);

        store.Write(next);
        return next;
    }

    /// <summary>Logs a skip only when it differs from the last one, at the given level.</summary>
    private void Skip(string reason, bool quiet = false)
    {
        // Only repeats of the immediately preceding reason are suppressed; alternating between two
        // reasons logs both every time.
        if (reason == _lastSkip)
        {
            return;
        }

        _lastSkip = reason;

        // Every worker until the version that has it is installed would say this on every
        // start, at an importance the supervisor mines, which displaces the record writer's
        // lines; only whether the answer differed matters.
        if (quiet)
        {
            logger.Debug("Not replacing the updater: {Reason}", reason);
            return;
        }

        logger.Information("Not replacing the updater: {Reason}", reason);
    }

    private static void CopyToDisk(string source, string destination)
    {
        using var input = File.OpenRead(source);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);

        input.CopyTo(output);
        // Flushed to disk before the staging folder is moved and checked, so the files that are
        // hashed and run are the ones that will be there after a power loss.
        output.Flush(flushToDisk: true);
    }

    private void DeleteQuietly(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Not an error of the swap: doing it again would report one that did not happen.
            logger.Warning(exception, "Could not remove {Folder}", folder);
        }
    }

    /// <summary>What installing a particular version will do, decided once.</summary>
    /// <param name="Version">The version to install.</param>
    /// <param name="Bundled">The updater executable this agent carries.</param>
    /// <param name="RunningVersion">The version the updater service runs now.</param>
    /// <param name="RunningExecutable">The executable the updater service runs now.</param>
    /// <param name="RunningImagePath">The launch command the updater service runs now.</param>
    private sealed record InstallPlan(
        string Version,
        string Bundled,
        string RunningVersion,
        string RunningExecutable,
        string RunningImagePath);
}
