/*
 * Checks a host consumer inventory and appends findings to the caller's error collection rather
 * than stopping at the first problem. It adds a single error when the inventory itself is null;
 * otherwise it adds one error for each consumer that breaks any rule.
 */
namespace SolleVia.DataAgent.UpgradeGraph;

/// <summary>
/// Validates frozen host consumer provenance.
/// </summary>
internal static class ConnectorHostConsumerValidation
{
  /// <summary>Appends deterministic host inventory findings.</summary>
  public static void Validate(
    IReadOnlyList<ConnectorHostConsumerBinding> consumers,
    ICollection<ConnectorReleaseSetResolutionError> errors)
  {
    // Identities are compared case-insensitively, so "A1" and "a1" collide, and the later one is
    // reported.
    var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if (consumers is null)
    {
      errors.Add(new ConnectorReleaseSetResolutionError(
        "invalid_host_consumers",
        "hostConsumers",
        "Host consumer inventory is missing."));
      return;
    }
    // The checks short-circuit in order, so an identity is registered before kind, contract,
    // provider and version are tested. A consumer that fails those later checks still makes a
    // later duplicate of its id fail. Kind, contract and provider comparisons are ordinal and
    // case-sensitive.
    foreach (var consumer in consumers)
      if (consumer is null
        || !ConnectorReleaseSetSyntax.IsStableIdentifier(consumer.InstanceId)
        || !identities.Add(consumer.InstanceId)
        || consumer.ConsumerKind != "location"
        || consumer.ConsumerContractVersion != "1.0.0"
        || consumer.ProviderPackageId != "sollevia.connector.sipy"
        || !ConnectorSemanticVersion.TryParse(consumer.ProviderVersion, out _))
        errors.Add(new ConnectorReleaseSetResolutionError(
          "invalid_host_consumer",
          "hostConsumers",
          "Host consumers need unique stable identities, a supported adapter contract and an exact provider version."));
  }
}
