/*
 * Immutable record tying one consumer instance and its contract version to a provider package
 * version, plus an enabled flag.
 */
namespace SolleVia.DataAgent.UpgradeGraph;

public sealed record ConnectorHostConsumerBinding(
    string InstanceId,
    string ConsumerKind,
    string ConsumerContractVersion,
    string ProviderPackageId,
    string ProviderVersion,
    bool IsEnabled);
