namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Describes the bounded outcome of stopping one previous connector generation.
/// </summary>
internal enum ConnectorGenerationRetirementStatus
{
    /// <summary>The generation stopped before its bounded retirement deadline.</summary>
    Completed,

    /// <summary>Its work did not drain, but only its drained capabilities were released.</summary>
    Deferred,

    /// <summary>Retirement failed before the deferred deadline.</summary>
    Failed,
}
