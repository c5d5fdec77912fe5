/*
 * Immutable record linking a provider package version to a consumer package version, with a
 * required reason.
 */
namespace SolleVia.DataAgent.UpgradeGraph;

public sealed record ConnectorPackageVersionBinding
{
    public required string ProviderPackageId { get; init; }

    public required string ProviderVersion { get; init; }

    public required string ConsumerPackageId { get; init; }

    public required string ConsumerVersion { get; init; }

    /// <summary>
    /// Not required, so it takes the enum's default value when omitted.
    /// </summary>
    public ConnectorDependentActionKind UnchangedConsumerAction { get; init; }

    public required string Reason { get; init; }
}
