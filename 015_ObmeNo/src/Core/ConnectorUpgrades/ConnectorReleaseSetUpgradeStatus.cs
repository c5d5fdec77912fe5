namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Reports the terminal lifecycle outcome of one release-set package replacement.
/// </summary>
internal enum ConnectorReleaseSetUpgradeStatus
{
    /// <summary>
    /// The request was rejected without attempting a family transaction.
    /// </summary>
    Rejected,

    /// <summary>
    /// Every affected connector generation was activated and every previous generation stopped.
    /// </summary>
    Committed,

    /// <summary>
    /// Every connector was activated, but at least one bounded previous-generation retirement deadline expired.
    /// </summary>
    CommittedWithDeferredRetirement,

    /// <summary>
    /// Every candidate was stopped and every previous generation was restored.
    /// </summary>
    RolledBack,

    /// <summary>
    /// Rollback was refused until new-input quiescence and durable admission release were confirmed.
    /// </summary>
    RollbackBlocked,
}
