namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Describes the non-fatal successful-startup outcome needing a bounded rerun.
/// </summary>
internal enum ConnectorStartupRecoveryCondition
{
    /// <summary>
    /// A first install intentionally has no current pointer or rollback admission.
    /// </summary>
    PendingCandidateIgnored,

    /// <summary>A staged candidate was not selected; startup retained CurrentKnownGood.</summary>
    PendingCandidateRolledBack,

    /// <summary>Preserved evidence still requires bounded guard release.</summary>
    RollbackBlocked,

    /// <summary>A contained retirement worker may have been interrupted.</summary>
    PreviousGenerationRetirementPending,

    /// <summary>Durable current state exists, but its load failed.</summary>
    CurrentKnownGoodLoadFailed,

    /// <summary>The startup work itself failed and no condition-specific marker exists.</summary>
    StartupRecoveryFailed,
}
