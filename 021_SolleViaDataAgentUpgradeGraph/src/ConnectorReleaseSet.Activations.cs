using System;
using System.Collections.Generic;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;

namespace SolleVia.DataAgent.UpgradeGraph;

/// <summary>Typed activation edge for one exact same-line replacement inside a release set.</summary>
public sealed record ConnectorReleaseSetActivation
{
    /// <summary>Gets the connector instance identity.</summary>
    public required string ConnectorInstanceId { get; init; }

    /// <summary>Gets the connector package identity.</summary>
    public required string PackageId { get; init; }

    /// <summary>Gets the activated package version.</summary>
    public required string Version { get; init; }

    /// <summary>Gets the activated package SHA-256.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Gets the package version being replaced.</summary>
    public required string PreviousVersion { get; init; }

    /// <summary>Gets the package SHA-256 being replaced.</summary>
    public required string PreviousSha256 { get; init; }

    /// <summary>Gets the currently active generation being drained after cutover.</summary>
    public required string PreviousGenerationId { get; init; }

    /// <summary>Gets typed reasons for this edge.</summary>
    public required IReadOnlyList<string> Reasons { get; init; }

    /// <summary>Gets the activation strategy for this edge.</summary>
    public required ConnectorUpgradeStrategy UpgradeStrategy { get; init; }

    /// <summary>Gets this edge's drain policy; compatible edges may leave it <see langword="null"/>.</summary>
    public ConnectorReleaseSetDrainPolicy? DrainPolicy { get; init; }

    /// <summary>Gets the zero-based deterministic activation order.</summary>
    public required int ActivationOrder { get; init; }

    /// <summary>Gets the zero-based deterministic rollback order.</summary>
    public required int RollbackOrder { get; init; }
}

/// <summary>Typed dependency resolution for versions in one atomic release set.</summary>
public sealed record ConnectorReleaseSetVersionBinding
{
    /// <summary>Gets the provider package whose selected version changed.</summary>
    public required string ProviderPackageId { get; init; }

    /// <summary>Gets the provider version being selected.</summary>
    public required string ProviderVersion { get; init; }

    /// <summary>Gets the consumer package that may remain unchanged.</summary>
    public required string ConsumerPackageId { get; init; }

    /// <summary>Gets the exact consumer package version remaining active.</summary>
    public required string ConsumerVersion { get; init; }

    /// <summary>Gets the dependent action rejected for an unchanged consumer version.</summary>
    public required ConnectorDependentActionKind UnchangedConsumerAction { get; init; }

    /// <summary>Gets the typed reason for changing or preserving the consumer version.</summary>
    public required string Reason { get; init; }
}

/// <summary>Typed runtime binding action inside an atomic release-set activation or rollback.</summary>
public sealed record ConnectorReleaseSetRuntimeAction
{
    /// <summary>Gets the consumer connector instance identity.</summary>
    public required string ConsumerInstanceId { get; init; }

    /// <summary>Gets the consumer package identity.</summary>
    public required string ConsumerPackageId { get; init; }

    /// <summary>Gets provider package identities in the activation/rollback set.</summary>
    public required IReadOnlyList<string> ProviderPackageIds { get; init; }

    /// <summary>Gets the typed runtime action.</summary>
    public required ConnectorDependentActionKind Action { get; init; }

    /// <summary>Gets the condition permitting retired lease release.</summary>
    public required ConnectorGenerationLeaseReleaseCondition OldGenerationReleaseCondition { get; init; }

    /// <summary>Gets the exact rollback action for this runtime binding step.</summary>
    public required ConnectorRuntimeRollbackAction RollbackAction { get; init; }

    /// <summary>Gets the typed runtime action reason.</summary>
    public required string Reason { get; init; }

    /// <summary>Gets the zero-based deterministic activation order.</summary>
    public required int ActivationOrder { get; init; }

    /// <summary>Gets the zero-based deterministic rollback order.</summary>
    public required int RollbackOrder { get; init; }
}

/// <summary>Explicit per-action drain policy preserved in release-set identity.</summary>
public sealed record ConnectorReleaseSetDrainPolicy
{
    /// <summary>Gets the finite drain timeout in seconds.</summary>
    public required int TimeoutSeconds { get; init; }

    /// <summary>Gets the condition after which new work is bound only to the new generation.</summary>
    public required ConnectorNewWorkCutoverCondition NewWorkCutoverCondition { get; init; }

    /// <summary>Gets the condition required before retired runtime resources are released.</summary>
    public required ConnectorDrainCompletionCondition CompletionCondition { get; init; }

    /// <summary>Gets the explicit action when bounded drain completion is not observed.</summary>
    public required ConnectorDrainTimeoutAction TimeoutAction { get; init; }
}
