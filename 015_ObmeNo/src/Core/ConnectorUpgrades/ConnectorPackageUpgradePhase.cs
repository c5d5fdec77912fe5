namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Names the three states the durable candidate checkpoint can hold.
/// </summary>
internal enum ConnectorPackageUpgradePhase
{
    /// <summary>
    /// The candidate was verified from its process-private handoff.
    /// This state means the candidate has not yet been atomically published.
    /// </summary>
    Requested,

    /// <summary>The exact candidate bytes were atomically published immutably.</summary>
    Staged,

    /// <summary>
    /// The preserved candidate is safe to retry after new-input quiescence
    /// and durable rollback-admission release were confirmed.
    /// </summary>
    RollbackBlocked,
}
