using System.Collections.Generic;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Describes an exclusive caller-owned claim whose snapshot cannot change.
/// </summary>
internal interface ILocationSipyRebindLease : System.IDisposable
{
    /// <summary>
    /// Replaces this lease's entire immutable provider-generation snapshot.
    /// The caller must own the caller-wide lifecycle exclusivity guard
    /// throughout this complete call.
    /// </summary>
    void Rebind(IReadOnlyList<LocationSipyProviderGeneration> providers);
}
