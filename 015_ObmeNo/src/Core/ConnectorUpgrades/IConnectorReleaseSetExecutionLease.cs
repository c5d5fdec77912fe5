using System;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Retains the configuration execution and stream guard until their durable global boundary exits.
/// </summary>
internal interface IConnectorReleaseSetExecutionLease : IDisposable
{
    /// <summary>
    /// Atomically releases the configuration execution lock while retaining the guard.
    /// </summary>
    void ReleaseConfiguration();

    /// <summary>
    /// Commits new-control admission against the identical guard generation.
    /// </summary>
    void Commit();
}
