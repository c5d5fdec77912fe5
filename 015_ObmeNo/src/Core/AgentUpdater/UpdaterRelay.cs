using System.Text.RegularExpressions;
using SolleVia.DataAgent.UpdaterPipe;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Carries the agent's update commands to its updater and the updater's acknowledgements
/// back to the agent's cloud report.
///
/// The relay is the whole rendezvous point between the two processes. The cloud command
/// directive hands it one command at a time; the updater polls for it; each lifecycle stage
/// the updater reports becomes the stage the next cloud status report carries. It keeps
/// exactly one command at a time, because the updater itself runs exactly one.
///
/// Everything the updater sends is untrusted: a command or stage that does not parse is refused,
/// and so is a command the relay already handed over, so the updater is never shown replayed work.
/// </summary>
public sealed partial class UpdaterRelay
{
    /// <summary>
    /// Limits on what the updater or cloud may send; a value past them is refused outright, never
    /// truncated.
    /// </summary>
    private const int MaximumIdLength = 128;
    private const int MaximumVersionLength = 64;
    private const int MaximumReasonLength = 256;
    private const int MaximumDownloadUrlLength = 8192;

    /// <summary>How many handed-over command ids are remembered to refuse replay.</summary>
    private const int MaximumTrackedCommands = 16;

    /// <summary>
    /// How many updater reports may wait for a cloud report to carry them. A report the cloud
    /// has acknowledged is forgotten.
    /// </summary>
    private const int MaximumAwaitingStatuses = 64;

    /// <summary>How many media families the updater may list in one report.</summary>
    private const int MaximumLiveMediaFamilies = 8;

    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    /// <summary>
    /// Keeps insertion order so the oldest remembered id is the one dropped once more than
    /// MaximumTrackedCommands are held; the set alone has no order.
    /// </summary>
    private readonly Queue<string> _handedOverOrder = new();
    private readonly HashSet<string> _handedOver = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UpgradeStatusReport> _awaitingCloud = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds at most one command for the updater; a newer offer replaces it, and a report with its
    /// id clears it.
    /// </summary>
    private UpgradeCommand? _pending;

    /// <summary>The last command the cloud sent, kept until the updater reports on it.</summary>
    public UpgradeCommand? PendingCommand
    {
        // A held command stays in _pending so that clearing CommandsHeld shows it again without
        // the cloud resending it.
        get { lock (_gate) { return CommandsHeld ? null : _pending; } }
    }

    /// <summary>
    /// Whether the relay is holding commands because updating is switched off. While held,
    /// <see cref="PendingCommand"/> shows nothing; the command itself is kept.
    /// </summary>
    public bool CommandsHeld
    {
        get { lock (_gate) { return _commandsHeld; } }
        set { lock (_gate) { _commandsHeld = value; } }
    }

    private bool _commandsHeld;

    /// <summary>
    /// The version the updater can be rolled back to — the updater's, not the agent's. Set by
    /// the agent's self-update service after each pass.
    /// </summary>
    public string? UpdaterRollbackVersion
    {
        get { lock (_gate) { return _updaterRollbackVersion; } }
        set { lock (_gate) { _updaterRollbackVersion = value; } }
    }

    private string? _updaterRollbackVersion;

    /// <summary>
    /// Takes the updater rollback command meant for the agent itself, if one is waiting. Each
    /// command is given out once.
    /// </summary>
    public UpgradeCommand? TakeCommandForAgent()
    {
        lock (_gate)
        {
            // Taking clears the slot under the lock, so two callers never both get the same
            // rollback.
            UpgradeCommand? command = _pendingForAgent;
            _pendingForAgent = null;
            return command;
        }
    }

    /// <summary>The status the cloud last acknowledged.</summary>
    public UpgradeStatusAcknowledgement? CloudAcknowledgedStatus
    {
        get { lock (_gate) { return _cloudAcknowledged; } }
    }

    private UpgradeStatusAcknowledgement? _cloudAcknowledged;
    private UpdaterContact? _updaterContact;

    /// <summary>A rollback request: tells the agent to roll its own updater back.</summary>
    public const string RollbackUpdaterAction = "rollback_updater";
    private UpgradeCommand? _pendingForAgent;

    public UpdaterRelay(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Records that the updater was just heard from. A version that is empty, too long or holds
    /// control characters is kept as absent.
    /// </summary>
    public void RecordUpdaterContact(string? updaterVersion, int protocolVersion, bool? ready = null)
    {
        // The version is checked before the lock is taken; a rejected version still records the
        // contact time, with Version left null.
        var contact = new UpdaterContact(
            _timeProvider.GetUtcNow(),
            updaterVersion is { Length: > 0 and <= MaximumVersionLength } version
                && !string.IsNullOrWhiteSpace(version)
                && !version.Any(char.IsControl)
                    ? version
                    : null,
            protocolVersion,
            ready);
        lock (_gate)
        {
            _updaterContact = contact;
        }
    }

    /// <summary>
    /// The most recent updater contact, or <c>null</c> if the updater has not been heard from.
    /// </summary>
    public UpdaterContact? LastUpdaterContact
    {
        get { lock (_gate) { return _updaterContact; } }
    }

    /// <summary>
    /// Offers the next command to the updater. Malformed commands and redeliveries are refused.
    /// </summary>
    public bool OfferCommand(UpgradeCommand command)
    {
        // Validation runs outside the lock because it reads only the command and static patterns.
        if (MalformedField(command) is not null)
        {
            return false;
        }

        lock (_gate)
        {
            // Refuse an id the updater has already been given, or whose report is still waiting
            // for the cloud.
            if (_handedOver.Contains(command.CommandId) || _awaitingCloud.ContainsKey(command.CommandId))
            {
                return false;
            }

            // The two slots are exclusive: a new command of either kind drops whatever waited in
            // the other slot, so the updater and the agent never both act.
            if (command.Action == RollbackUpdaterAction)
            {
                _pendingForAgent = command;
                _pending = null;
            }
            else
            {
                _pending = command;
                _pendingForAgent = null;
            }

            return true;
        }
    }

    /// <summary>
    /// Withdraws any command not yet taken by the updater or the agent.
    /// </summary>
    public void WithdrawPendingCommand()
    {
        lock (_gate)
        {
            _pending = null;
            _pendingForAgent = null;
        }
    }

    /// <summary>
    /// Records a lifecycle status the updater reported, for the agent's next cloud status report to
    /// carry. A malformed report, or one arriving while too many older ones still wait on the cloud
    /// path, is refused and the caller sees why.
    /// </summary>
    public StatusReportOutcome ReportStatus(UpgradeStatusReport report)
    {
        // Version length is checked but not its characters, unlike the contact version; an empty
        // Reason passes.
        if (!IsValidId(report.CommandId) || !IsValidStage(report.Stage)
            || report.Version is { Length: > MaximumVersionLength } || report.Reason is { Length: > MaximumReasonLength }
            || (report.Reason?.Any(char.IsControl) ?? false) || !IsValidLiveMedia(report.LiveMedia))
        {
            return StatusReportOutcome.Invalid;
        }

        lock (_gate)
        {
            // An id already waiting to be carried only overwrites itself.
            bool replacesWaitingReport = _awaitingCloud.ContainsKey(report.CommandId);
            // A report for an id already waiting is still accepted when the backlog is full,
            // because it replaces an entry and does not grow the count.
            if (!replacesWaitingReport && _awaitingCloud.Count >= MaximumAwaitingStatuses)
            {
                return StatusReportOutcome.BacklogFull;
            }

            // Clears a waiting command only when the report is about it, so a stale report never
            // removes a newer command.
            if (_pending?.CommandId == report.CommandId)
            {
                _pending = null;
            }

            if (_pendingForAgent?.CommandId == report.CommandId)
            {
                _pendingForAgent = null;
            }

            // Recording the id here is what blocks a later replay of the same command through
            // OfferCommand.
            RememberHandedOver(report.CommandId);
            // A newer report for the same id overwrites the older one, so only the latest stage
            // per command reaches the cloud.
            _awaitingCloud[report.CommandId] = report;
            return StatusReportOutcome.Accepted;
        }
    }

    /// <summary>The updater's reports the cloud has not yet been told, latest first.</summary>
    public IReadOnlyList<UpgradeStatusReport> StatusesAwaitingCloud()
    {
        lock (_gate)
        {
            // Ties on At come out in no set order.
            return _awaitingCloud.Values.OrderByDescending(report => report.At).ToArray();
        }
    }

    /// <summary>
    /// Records that the cloud acknowledged a report the agent carried, and forgets that
    /// report — but only the report it carried. The updater may have reported a newer
    /// stage while that report was in flight, and that newer report must be carried next.
    /// </summary>
    public void RecordCloudAcknowledgement(string commandId, string? stage, DateTimeOffset at)
    {
        lock (_gate)
        {
            // The acknowledgement is recorded even when it matches no waiting report, so
            // CloudAcknowledgedStatus always shows the last acknowledgement the cloud sent.
            _cloudAcknowledged = new UpgradeStatusAcknowledgement(commandId, stage, at);
            // Stage and At must both match the carried report; if a newer report overwrote it
            // while the cloud call was in flight, it stays queued.
            if (_awaitingCloud.TryGetValue(commandId, out UpgradeStatusReport? carried)
                && carried.Stage == stage && carried.At == at)
            {
                _awaitingCloud.Remove(commandId);
            }
        }
    }

    private void RememberHandedOver(string commandId)
    {
        // An id already present keeps its original place in the queue; it is not moved to the
        // back.
        if (!_handedOver.Add(commandId))
        {
            return;
        }

        _handedOverOrder.Enqueue(commandId);
        // Eviction removes ids from the front of the queue, so the oldest recorded ids are
        // forgotten first.
        while (_handedOverOrder.Count > MaximumTrackedCommands)
        {
            _handedOver.Remove(_handedOverOrder.Dequeue());
        }
    }

    /// <summary>
    /// Names the command field that does not parse, or <c>null</c> when the command is well
    /// formed: an invalid id, an unknown action, an overlong version or download URL, a
    /// non-hexadecimal fingerprint, or a negative size is refused.
    /// </summary>
    public static string? MalformedField(UpgradeCommand command)
    {
        if (!IsValidId(command.CommandId))
        {
            return "commandId";
        }

        // The three actions are matched ordinal and case-sensitive; "Upgrade" is refused.
        if (command.Action is not ("upgrade" or "rollback" or RollbackUpdaterAction))
        {
            return "action";
        }

        if (command.TargetVersion is { Length: > MaximumVersionLength })
        {
            return "targetVersion";
        }

        // Only the length is checked here; the URL's shape is for the updater to judge.
        if (command.DownloadUrl is { Length: > MaximumDownloadUrlLength })
        {
            return "downloadUrl";
        }

        // A null Sha256 or Size is allowed; only a supplied value is checked.
        if (command.Sha256 is { } sha256 && !Sha256Pattern().IsMatch(sha256))
        {
            return "sha256";
        }

        // Zero passes; only negative sizes are refused.
        if (command.Size is { } size && size < 0)
        {
            return "size";
        }

        return null;
    }

    internal static bool IsValidId(string? value)
        => !string.IsNullOrEmpty(value)
           && value.Length <= MaximumIdLength
           && IdPattern().IsMatch(value);

    /// <summary>
    /// Stage names and media family names share this rule: 1 to 32 characters of lowercase letters
    /// and underscores.
    /// </summary>
    private static bool IsValidStage(string? value)
        => value is { Length: > 0 and <= 32 } && StagePattern().IsMatch(value);

    private static bool IsValidLiveMedia(IReadOnlyList<MediaFamilyActivity>? families)
        => families is null
           || (families.Count <= MaximumLiveMediaFamilies
               && families.All(family => IsValidStage(family?.Family)
                                         && family!.ActiveConnectors >= 0
                                         && family.ActiveSessions is not < 0));

    [GeneratedRegex("^[A-Za-z0-9._:-]+$")]
    private static partial Regex IdPattern();

    [GeneratedRegex("^[a-z_]+$")]
    private static partial Regex StagePattern();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$")]
    private static partial Regex Sha256Pattern();
}
