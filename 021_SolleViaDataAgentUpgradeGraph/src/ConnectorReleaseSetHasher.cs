/*
 * Produces a release-set fingerprint as 64 lowercase hex characters of SHA-256 over a fixed
 * sequence of length-framed name/value records. Every collection is sorted before hashing, so
 * input order does not change the result. Package and instance ids are upper-cased and digests are
 * lower-cased, so differences in their case do not change it either. Header fields, versions, URIs
 * and reasons are hashed exactly as given, so any change to them changes the fingerprint.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SolleVia.DataAgent.UpgradeGraph;

/// <summary>Computes deterministic SHA-256 canonicalization over release-set control data.</summary>
public static class ConnectorReleaseSetHasher
{
  /// <summary>
  /// Hashes the canonical release-set field order and value encoding.
  /// </summary>
  public static string Compute(ConnectorReleaseSet releaseSet)
  {
    // Only the release set itself is null-checked here. Null header strings and null ids or
    // digests inside collections throw in Append or in case conversion.
    ArgumentNullException.ThrowIfNull(releaseSet);

    // The hash state accumulates every record in call order, so the order of these Append calls is
    // part of the format.
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    Append(hash, "schemaVersion", releaseSet.SchemaVersion);
    Append(hash, "agentId", releaseSet.AgentId);
    Append(hash, "configurationRevision", releaseSet.ConfigurationRevision);
    Append(hash, "hostApiVersion", releaseSet.HostApiVersion);
    Append(hash, "contractsVersion", releaseSet.ContractsVersion);
    Append(hash, "root.package", releaseSet.Root.PackageId);
    Append(hash, "root.from", releaseSet.Root.FromVersion);
    Append(hash, "root.to", releaseSet.Root.ToVersion);

    // Artifacts are sorted by package ignoring case, then by ordinal version. OrderBy is stable,
    // so two artifacts with the same package and version are hashed in input order.
    foreach (var artifact in releaseSet.Artifacts.OrderBy(
        item => item.PackageId,
        StringComparer.OrdinalIgnoreCase).ThenBy(
        item => item.Version,
        StringComparer.Ordinal))
    {
      // Upper-casing matches the case-insensitive sort, so "Pkg" and "pkg" hash identically.
      Append(hash, "artifact.package", artifact.PackageId.ToUpperInvariant());
      Append(hash, "artifact.version", artifact.Version);
      Append(hash, "artifact.sha256", artifact.Sha256.ToLowerInvariant());
      // Invariant culture keeps the digits independent of the machine's locale.
      Append(hash, "artifact.size", artifact.SizeBytes.ToString(CultureInfo.InvariantCulture));
      Append(hash, "artifact.uri", artifact.ArtifactUri);
      // Dependencies are hashed right after their owning artifact, so moving one to another
      // artifact changes the hash.
      foreach (var dependency in artifact.BundledDependencies.OrderBy(
        item => item.PackageId,
        StringComparer.OrdinalIgnoreCase).ThenBy(
        item => item.Version,
        StringComparer.Ordinal))
      {
        Append(hash, "artifact.private.package", dependency.PackageId.ToUpperInvariant());
        Append(hash, "artifact.private.version", dependency.Version);
      }
    }

    foreach (var activation in releaseSet.Activations.OrderBy(
        item => item.ConnectorInstanceId,
        StringComparer.OrdinalIgnoreCase))
    {
      Append(hash, "activation.instance", activation.ConnectorInstanceId.ToUpperInvariant());
      Append(hash, "activation.package", activation.PackageId.ToUpperInvariant());
      Append(hash, "activation.version", activation.Version);
      Append(hash, "activation.sha256", activation.Sha256.ToLowerInvariant());
      // A null previous version or digest is written as an empty string, so null and "" give the
      // same hash.
      Append(hash, "activation.previousVersion", activation.PreviousVersion ?? string.Empty);
      Append(hash, "activation.previousSha256", activation.PreviousSha256?.ToLowerInvariant() ?? string.Empty);
      Append(hash, "activation.previousGeneration", activation.PreviousGenerationId);
      // Reasons are hashed in ordinal order, and duplicates each add their own record.
      foreach (var reason in activation.Reasons.Order(StringComparer.Ordinal))
        Append(hash, "activation.reason", reason);
      // Enum ToString yields the member name, so renaming an enum member changes every affected
      // hash.
      Append(hash, "activation.strategy", activation.UpgradeStrategy.ToString());
      // When DrainPolicy is null, all four drain records are empty. A present policy always yields
      // non-empty digits and enum names, so the two cases stay distinct.
      Append(hash, "activation.drain.timeout", activation.DrainPolicy?.TimeoutSeconds.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
      Append(hash, "activation.drain.cutover", activation.DrainPolicy?.NewWorkCutoverCondition.ToString() ?? string.Empty);
      Append(hash, "activation.drain.completion", activation.DrainPolicy?.CompletionCondition.ToString() ?? string.Empty);
      Append(hash, "activation.drain.timeoutAction", activation.DrainPolicy?.TimeoutAction.ToString() ?? string.Empty);
      Append(hash, "activation.order", activation.ActivationOrder.ToString(CultureInfo.InvariantCulture));
      Append(hash, "activation.rollbackOrder", activation.RollbackOrder.ToString(CultureInfo.InvariantCulture));
    }

    foreach (var binding in releaseSet.VersionBindings.OrderBy(
        item => item.ProviderPackageId,
        StringComparer.OrdinalIgnoreCase).ThenBy(
        item => item.ConsumerPackageId,
        StringComparer.OrdinalIgnoreCase))
    {
      Append(hash, "binding.provider.package", binding.ProviderPackageId.ToUpperInvariant());
      Append(hash, "binding.provider.version", binding.ProviderVersion);
      Append(hash, "binding.consumer.package", binding.ConsumerPackageId.ToUpperInvariant());
      Append(hash, "binding.consumer.version", binding.ConsumerVersion);
      Append(hash, "binding.unchangedConsumerAction", binding.UnchangedConsumerAction.ToString());
      Append(hash, "binding.reason", binding.Reason);
    }

    foreach (var runtimeAction in releaseSet.RuntimeActions.OrderBy(
               item => item.ConsumerInstanceId,
               StringComparer.OrdinalIgnoreCase))
    {
      Append(hash, "runtime.consumer", runtimeAction.ConsumerInstanceId.ToUpperInvariant());
      Append(hash, "runtime.consumer.package", runtimeAction.ConsumerPackageId.ToUpperInvariant());
      // Provider ids are sorted ignoring case and upper-cased, so a consumer's provider list is
      // order- and case-independent.
      foreach (var providerPackageId in runtimeAction.ProviderPackageIds.Order(
        StringComparer.OrdinalIgnoreCase))
        Append(hash, "runtime.provider.package", providerPackageId.ToUpperInvariant());

      Append(hash, "runtime.action", runtimeAction.Action.ToString());
      Append(hash, "runtime.releaseCondition", runtimeAction.OldGenerationReleaseCondition.ToString());
      Append(hash, "runtime.rollbackAction", runtimeAction.RollbackAction.ToString());
      Append(hash, "runtime.reason", runtimeAction.Reason);
      Append(hash, "runtime.order", runtimeAction.ActivationOrder.ToString(CultureInfo.InvariantCulture));
      Append(hash, "runtime.rollbackOrder", runtimeAction.RollbackOrder.ToString(CultureInfo.InvariantCulture));
    }

    foreach (var node in releaseSet.TargetGraph.OrderBy(
        item => item.ConnectorInstanceId,
        StringComparer.OrdinalIgnoreCase))
    {
      Append(hash, "graph.instance", node.ConnectorInstanceId.ToUpperInvariant());
      Append(hash, "graph.package", node.PackageId.ToUpperInvariant());
      Append(hash, "graph.version", node.Version);
      Append(hash, "graph.sha256", node.Sha256.ToLowerInvariant());
      // The literals "true" and "false" are used instead of bool.ToString, which would give
      // "True".
      Append(hash, "graph.enabled", node.IsEnabled ? "true" : "false");
    }

    Append(hash, "failurePolicy", releaseSet.FailurePolicy.ToString());

    // A null host consumer list hashes the same as an empty one. Sorting by instance id ignores
    // case.
    foreach (var consumer in (releaseSet.HostConsumers ?? Array.Empty<ConnectorHostConsumerBinding>()).OrderBy(
               item => item.InstanceId,
               StringComparer.OrdinalIgnoreCase))
    {
      Append(hash, "hostConsumer.instance", consumer.InstanceId.ToUpperInvariant());
      Append(hash, "hostConsumer.kind", consumer.ConsumerKind.ToUpperInvariant());
      Append(hash, "hostConsumer.contract", consumer.ConsumerContractVersion);
      Append(hash, "hostConsumer.provider", consumer.ProviderPackageId.ToUpperInvariant());
      Append(hash, "hostConsumer.providerVersion", consumer.ProviderVersion);
      Append(hash, "hostConsumer.enabled", consumer.IsEnabled ? "true" : "false");
    }

    // SHA-256 gives 32 bytes. ToHexString renders them as 64 uppercase characters, which are then
    // lower-cased.
    return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
  }

  private static void Append(IncrementalHash hash, string name, string value)
  {
    // Each record is encoded as name length, colon, name, value length, colon, value, then a
    // newline. For example, name "agentId" with value "a1" becomes "7:agentId2:a1\n". The length
    // prefixes keep field boundaries unambiguous. Lengths count UTF-16 chars, not UTF-8 bytes.
    var bytes = Encoding.UTF8.GetBytes($"{name.Length}:{name}{value.Length}:{value}\n");
    hash.AppendData(bytes);
  }
}
