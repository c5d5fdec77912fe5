namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>Describes one installed connector instance selected for a family upgrade.</summary>
internal sealed record ConnectorFamilyUpgradeInstance(
    string InstanceId,
    string ConfigurationRevision,
    bool IsEnabled,
    IConnectorRuntimeGeneration? CurrentGeneration = null);

/// <summary>A family upgrade request for a package release set.</summary>
internal sealed record ConnectorFamilyUpgradeRequest(
    string PackageId,
    string ReleaseSetId,
    IReadOnlyList<ConnectorFamilyUpgradeInstance> Instances,
    TimeSpan OldGenerationDrainTimeout);

/// <summary>The generation sets involved in a single family cutover.</summary>
internal sealed record ConnectorFamilyCutoverContext(
    string PackageId,
    string ReleaseSetId,
    IReadOnlyList<IConnectorRuntimeGeneration> PreviousGenerations,
    IReadOnlyList<IConnectorRuntimeGeneration> CandidateGenerations);

/// <summary>Result of retiring a provider generation.</summary>
internal sealed record ConnectorGenerationRetirementResult(
    string InstanceId,
    string ProviderGenerationId,
    ConnectorGenerationRetirementStatus Status,
    IReadOnlyList<string> Blockers,
    string? FailureType = null,
    Task<ConnectorGenerationRetirementResult>? DeferredCompletion = null)
{
    /// <summary>
    /// Only the Completed status counts as done; any other status, even one with an empty Blockers
    /// list or no FailureType, reads as not completed, so callers must check this rather than
    /// Blockers.
    /// </summary>
    public bool Completed => Status is ConnectorGenerationRetirementStatus.Completed;

    /// <summary>
    /// Builds a completed result straight from the generation's own identifiers, with an empty
    /// Blockers list and no FailureType or DeferredCompletion, so callers never have to handle a
    /// null blocker list on success.
    /// </summary>
    public static ConnectorGenerationRetirementResult Retired(IConnectorRuntimeGeneration generation) =>
        new(
            generation.InstanceId,
            generation.ProviderGenerationId,
            ConnectorGenerationRetirementStatus.Completed,
            Array.Empty<string>());
}

/// <summary>Diagnostic emitted by the family upgrade workflow.</summary>
internal sealed record ConnectorFamilyUpgradeDiagnostic(
    string Code,
    string InstanceId,
    string Message,
    string? FailureType = null);
