using System.Collections.Frozen;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

/// <summary>
/// Represents the outcome of connector manifest validation.
/// </summary>
public sealed record ConnectorManifestValidationResult(
    IReadOnlyList<ConnectorManifestValidationError> Errors,
    FrozenDictionary<string, string> EffectiveConfiguration)
{
    /// <summary>
    /// Gets a value indicating whether the manifest is valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// Gets the capability requirements that apply to the current execution context.
    /// </summary>
    public IReadOnlyList<CapabilityRequirementManifest> ApplicableCapabilityRequirements { get; init; } =
        [];
}
