/*
 * Keeps in-memory connector configuration snapshots keyed by revision, package and instance.
 * Capture fills them from an agent inventory, GetConfigurationAsync serves them, and Release drops
 * a whole revision. All three share one dictionary under a single lock. A revision can be captured
 * again only with identical values, so stored values never change.
 */
namespace ObmeNo.Core.ConnectorUpgrades;

using SolleVia.DataAgent.UpgradeGraph;

internal sealed class ConnectorPluginConfigurationSnapshotStore
    : IConnectorPluginInstanceConfigurationSource
{
    private readonly object _gate = new();
    /// <summary>
    /// Revision matching is case-sensitive, but package and instance ids are not; see SnapshotKey.
    /// </summary>
    private readonly Dictionary<SnapshotKey, IReadOnlyDictionary<string, string>> _snapshots = [];

    public void Capture(
        ConnectorReleaseSetResolutionRequest inventory)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentException.ThrowIfNullOrWhiteSpace(inventory.ConfigurationRevision);

        // Each configuration is copied into a case-insensitive dictionary, and keys differing only
        // by case make that copy throw.
        var items = inventory.InstalledPackages
            .Select(package => new KeyValuePair<
                SnapshotKey,
                IReadOnlyDictionary<string, string>>(
                new SnapshotKey(
                    inventory.ConfigurationRevision,
                    package.PackageId,
                    package.ConnectorInstanceId),
                new Dictionary<string, string>(
                    package.Configuration,
                    StringComparer.OrdinalIgnoreCase)))
            .ToArray();
        // Entries sharing revision, package and instance (ids ignoring case) would overwrite each
        // other, so they are rejected.
        if (items.Select(item => item.Key).Distinct().Count() != items.Length)
        {
            throw new InvalidOperationException(
                "Agent inventory contains duplicate connector configuration identities.");
        }

        lock (_gate)
        {
            // Everything is checked before anything is written, so a conflict leaves the store
            // untouched. Capturing r1 again with the same values passes, while changing one value
            // throws.
            foreach (var item in items)
            {
                if (_snapshots.TryGetValue(item.Key, out var existing) &&
                    !ConfigurationsEqual(existing, item.Value))
                {
                    throw new InvalidOperationException(
                        "A configuration revision cannot be reused with different connector values.");
                }
            }

            foreach (var item in items)
            {
                _snapshots[item.Key] = item.Value;
            }
        }
    }

    public ValueTask<IReadOnlyDictionary<string, string>> GetConfigurationAsync(
        string packageId,
        string instanceId,
        string configurationRevision,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var key = new SnapshotKey(configurationRevision, packageId, instanceId);
        lock (_gate)
        {
            // Throws instead of returning an empty configuration when the revision was never
            // captured or has already been released.
            if (!_snapshots.TryGetValue(key, out var configuration))
            {
                throw new InvalidOperationException(
                    $"No connector configuration snapshot exists for instance '{instanceId}'.");
            }

            return ValueTask.FromResult(configuration);
        }
    }

    public void Release(string configurationRevision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationRevision);
        lock (_gate)
        {
            // Matching keys are gathered first because removing entries while enumerating Keys
            // would throw.
            foreach (var key in _snapshots.Keys
                .Where(key => string.Equals(
                    key.Revision,
                    configurationRevision,
                    StringComparison.Ordinal))
                .ToArray())
            {
                _snapshots.Remove(key);
            }
        }
    }

    /// <summary>
    /// Counts must match and each left key must exist in right with an ordinal-equal value. Since
    /// right's keys ignore case, {Host=a} equals {host=a} but not {Host=A}.
    /// </summary>
    private static bool ConfigurationsEqual(
        IReadOnlyDictionary<string, string> left,
        IReadOnlyDictionary<string, string> right)
        => left.Count == right.Count &&
           left.All(pair => right.TryGetValue(pair.Key, out var value) &&
                            string.Equals(pair.Value, value, StringComparison.Ordinal));

    private sealed record SnapshotKey(
        string Revision,
        string PackageId,
        string InstanceId)
    {
        public bool Equals(SnapshotKey? other)
            => other is not null &&
               string.Equals(Revision, other.Revision, StringComparison.Ordinal) &&
               string.Equals(PackageId, other.PackageId, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(InstanceId, other.InstanceId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same comparers as Equals, so keys that compare equal also hash alike.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(
                StringComparer.Ordinal.GetHashCode(Revision),
                StringComparer.OrdinalIgnoreCase.GetHashCode(PackageId),
                StringComparer.OrdinalIgnoreCase.GetHashCode(InstanceId));
    }
}
