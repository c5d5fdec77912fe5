/*
 * Immutable record pairing a request ID and outcome with optional version, revision, diagnostics
 * and paging cursor.
 */
using System.Collections.Generic;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Every parameter after Outcome defaults to null when omitted.
/// </summary>
internal sealed record ConnectorLabStatus(string RequestId, string Outcome, string Version = null, string InventoryRevision = null, IReadOnlyList<string> Versions = null, IReadOnlyList<string> Diagnostics = null, string NextCursor = null);
