namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Reports the terminal outcome of one family upgrade transaction.
/// </summary>
internal enum ConnectorFamilyUpgradeStatus
{
    /// <summary>Every candidate was activated and every prior generation stopped.</summary>
    Committed,

    /// <summary>
    /// The family was committed, but one bounded prior-generation retirement deadline expired.
    /// </summary>
    CommittedWithDeferredRetirement,

    /// <summary>Every prior generation was restored and every candidate stopped.</summary>
    RolledBack,

    /// <summary>At least one generation could not be returned to a known safe state.</summary>
    RollbackIncomplete,
}
