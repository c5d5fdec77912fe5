using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Service;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>The durable record of an in-flight swap. Rewritten atomically after each
/// successful step so a half-done swap has a deterministic undo (the undo steps in <see cref="SwapExecutor"/>).
/// Every property is <c>init</c>-only.</summary>
internal sealed record SwapJournal
{
    /// <summary>
    /// Defaults let a first write carry only the swap facts: Step is required, while failure,
    /// recovery and last-resort fields start cleared, Kind starts as Upgrade and SchemaVersion as
    /// 1.
    /// </summary>
    public SwapJournal(string OperationId, string CommandId, bool Lab, string FromVersion, string ToVersion,
        string FromImagePath, string ToImagePath, string StateFolder,
        ServiceStartType OriginalStartType, ServiceFailureActions OriginalFailureActions, string SnapshotFolder,
        GateBaseline Baseline, bool Forced, IReadOnlyList<MediaFamilyActivity> LiveMedia,
        SwapStep Step, string? FailureReason = null, bool RestoreFailed = false, int Recoveries = 0, bool LastResort = false,
        SwapKind Kind = SwapKind.Upgrade, int SchemaVersion = 1)
    {
        this.OperationId = OperationId;
        this.CommandId = CommandId;
        this.Lab = Lab;
        this.FromVersion = FromVersion;
        this.ToVersion = ToVersion;
        this.FromImagePath = FromImagePath;
        this.ToImagePath = ToImagePath;
        this.StateFolder = StateFolder;
        this.OriginalStartType = OriginalStartType;
        this.OriginalFailureActions = OriginalFailureActions;
        this.SnapshotFolder = SnapshotFolder;
        this.Baseline = Baseline;
        this.Forced = Forced;
        this.LiveMedia = LiveMedia;
        this.Step = Step;
        this.FailureReason = FailureReason;
        this.RestoreFailed = RestoreFailed;
        // Recoveries counts resumes spent against the recovery budget; it starts at zero for a
        // fresh swap.
        this.Recoveries = Recoveries;
        this.LastResort = LastResort;
        this.Kind = Kind;
        this.SchemaVersion = SchemaVersion;
    }

    /// <summary>Swap identifier. Monitoring lines attribute to it from STARTING until ACTIVE.</summary>
    public string OperationId { get; init; }

    /// <summary>The pipe command that started the execution, for the single terminal reply.</summary>
    public string CommandId { get; init; }

    /// <summary>Whether the Lab early phase (removing Razor) ran, so undo can restore it.</summary>
    public bool Lab { get; init; }

    /// <summary>
    /// FromVersion and ToVersion name the versions the swap moves between, and FromImagePath and
    /// ToImagePath the matching binary paths that undo and completion switch between.
    /// </summary>
    public string FromVersion { get; init; }
    public string ToVersion { get; init; }
    public string FromImagePath { get; init; }
    public string ToImagePath { get; init; }

    /// <summary>The absolute ProgramData state folder of the service being updated (both Lab and Production),
    /// so a resumed swap restarts the service whose <c>version.json</c> the old binary wrote.</summary>
    public string StateFolder { get; init; }

    /// <summary>Captured before the Lab early phase disables the service, so the final restore can
    /// reinstate the operator's Automatic / Manual / Disabled start type after disable/enable cycling.</summary>
    public ServiceStartType OriginalStartType { get; init; }

    /// <summary>Captured with the start type before recovery policy is first hardened. The updater service
    /// install writes an intentionally empty policy of its own while the DataAgent remains stopped, so
    /// Abort/Completion must restore this original crash-restart policy over that temporary policy.</summary>
    public ServiceFailureActions OriginalFailureActions { get; init; }

    /// <summary>Payload-only rollback for this start. It intentionally excludes SQLDATA.</summary>
    public string SnapshotFolder { get; init; }

    /// <summary>Readiness judged from the pre-start baseline HELLO (connector list, attach-blocker), applied to
    /// an <i>early</i>-loaded new binary so this updater applies the same rule the new binary applies
    /// once it owns the gate. Note the new binary's own gate still sees the updater's historical row until it
    /// restarts the whole chain — a known conversion limit.</summary>
    public GateBaseline Baseline { get; init; }

    /// <summary>
    /// Forced, LiveMedia and Step are carried through every rewrite of the journal; Step records
    /// the last step that completed, and undo decides from it where to pick up.
    /// </summary>
    public bool Forced { get; init; }
    public IReadOnlyList<MediaFamilyActivity> LiveMedia { get; init; }
    public SwapStep Step { get; init; }

    /// <summary>The ordered, sanitized chain of undo-step failures while finishing a rollback.
    /// Newline-joined, each entry a sanitized <c>ExecutableName: message</c>; null when undo has made no
    /// progress. Accumulated across the automatic first pass and every later resume, so a later pass appends
    /// its own failures to the record already established instead of resetting it.</summary>
    public string? FailureReason { get; init; }

    /// <summary>True while <see cref="Step"/> <c>Failed</c> / <c>Quarantined</c> because the previous version
    /// could not be restored — the Rollback pipe state's distinguishing flag.</summary>
    public bool RestoreFailed { get; init; }

    /// <summary>Automatic pass followed by automatic resume — the at-most-one recovery budget.</summary>
    public int Recoveries { get; init; }

    /// <summary>A budget-granted resume found the original install already consumed, so it ran the one
    /// approved install-consuming undo. Only the not-also-payload-intact path arms this;
    /// the budget-exhausting resume stays restore-only and goes straight to the terminal hold.</summary>
    public bool LastResort { get; init; }

    /// <summary>Swap execution, <c>Install</c> deployment, or <c>Rollback</c>.
    /// Deliberately unrelated to <see cref="LastResort"/>: the terminal can be either kind.</summary>
    public SwapKind Kind { get; init; }

    /// <summary>The version of the journal's own wire format.</summary>
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Deconstruction order mirrors the constructor exactly, so adding a property means updating
    /// both lists in the same position or positional patterns silently shift.
    /// </summary>
    public void Deconstruct(out string OperationId, out string CommandId, out bool Lab, out string FromVersion,
        out string ToVersion, out string FromImagePath, out string ToImagePath, out string StateFolder,
        out ServiceStartType OriginalStartType, out ServiceFailureActions OriginalFailureActions, out string SnapshotFolder,
        out GateBaseline Baseline, out bool Forced, out IReadOnlyList<MediaFamilyActivity> LiveMedia,
        out SwapStep Step, out string? FailureReason, out bool RestoreFailed, out int Recoveries, out bool LastResort,
        out SwapKind Kind, out int SchemaVersion)
    {
        OperationId = this.OperationId;
        CommandId = this.CommandId;
        Lab = this.Lab;
        FromVersion = this.FromVersion;
        ToVersion = this.ToVersion;
        FromImagePath = this.FromImagePath;
        ToImagePath = this.ToImagePath;
        StateFolder = this.StateFolder;
        OriginalStartType = this.OriginalStartType;
        OriginalFailureActions = this.OriginalFailureActions;
        SnapshotFolder = this.SnapshotFolder;
        Baseline = this.Baseline;
        Forced = this.Forced;
        LiveMedia = this.LiveMedia;
        Step = this.Step;
        FailureReason = this.FailureReason;
        RestoreFailed = this.RestoreFailed;
        Recoveries = this.Recoveries;
        LastResort = this.LastResort;
        Kind = this.Kind;
        SchemaVersion = this.SchemaVersion;
    }
}

/// <summary>The decision-bearing header of a journal written under an unrecognized schema version, retained so a
/// duplicate can still be recognized by command identifier even though none of its steps can be run.</summary>
internal sealed record NewerJournal
{
    /// <summary>
    /// Holds only the schema version and the command identifier, because these are the only fields
    /// that can be relied on across schema versions.
    /// </summary>
    public NewerJournal(int SchemaVersion, string CommandId)
    {
        this.SchemaVersion = SchemaVersion;
        this.CommandId = CommandId;
    }

    public int SchemaVersion { get; init; }
    public string CommandId { get; init; }

    public void Deconstruct(out int SchemaVersion, out string CommandId)
    {
        SchemaVersion = this.SchemaVersion;
        CommandId = this.CommandId;
    }
}
