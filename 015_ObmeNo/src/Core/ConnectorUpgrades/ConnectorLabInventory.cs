/*
 * Captures a lab inventory of the running agent, but only after checking that the applied
 * configuration, the cloud authority's view and the durable package selection all agree.
 * CaptureAsync waits for configuration and holds the owner's configuration-application handle for
 * the whole capture. It projects the desired configuration and rejects any mismatch before it
 * captures each SIPY instance. It then verifies the selected package and builds the
 * installed-package list, the wire inventory and a release-set resolution request, binding them
 * with a keyed fingerprint. Static helpers provide a plain configuration hash, a clone and a
 * filter that keeps only non-sensitive manifest keys.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed class ConnectorLabInventory(
    ConnectorManager manager,
    IServiceScopeFactory scopes,
    IPackagedSipyAgentOwner owner,
    ConnectorPackageSelectionStore selections,
    IConnectorStagedPackageVerifier verifier,
    Uri platform,
    Func<IReadOnlyList<AvailableConnectorCapability>> capabilities,
    Func<string, string> generation) : IConnectorLabInventory
{
    /// <summary>
    /// Random per instance; used as the configuration revision only when the owner is not a
    /// SipyPackagedAgentOwner, so it changes whenever this class is constructed again.
    /// </summary>
    private readonly string _revision = Guid.NewGuid().ToString("N");
    /// <summary>
    /// HMAC key for capture fingerprints; it is regenerated per instance, so fingerprints can only
    /// be compared within one lifetime of this object.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Read once at construction; it must contain a "SolleVia.DataAgent.ConnectorContracts" entry,
    /// or the dictionary indexer throws KeyNotFoundException while the wire inventory is being
    /// built.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _sharedAssemblies = ConnectorPluginPreflight.GetHostSharedAssemblyVersions();

    /// <summary>
    /// Unkeyed SHA-256 over the canonical form, as 64 lowercase hex characters, so equal
    /// configurations give equal fingerprints in any process.
    /// </summary>
    internal static string Fingerprint(AgentDto agent) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(CanonicalConfiguration(agent))));

    /// <summary>
    /// Connectors are sorted by Id and variables by ordinal AttributeKey, so input order does not
    /// change the hash; ProductVersion is left out and so never affects it.
    /// </summary>
    private static object CanonicalConfiguration(AgentDto agent) => new
    {
        agent.Name,
        agent.Version,
        Connectors = agent.Connectors.OrderBy(item => item.Id).Select(item => new
        {
            item.Id,
            item.Name,
            item.Type,
            item.IsActive,
            item.Token,
            item.TenantId,
            item.PendingCommand,
            item.CronExpression,
            item.LogLevel,
            Variables = item.Variables.OrderBy(variable => variable.AttributeKey, StringComparer.Ordinal).Select(variable => new
            {
                variable.AttributeKey,
                variable.Value,
                variable.DefaultValue,
                variable.Visibility,
                variable.TypeName,
                variable.Scope,
                variable.IsSensitive
            })
        })
    };

    /// <summary>
    /// Copies Name, Version and ProductVersion, and builds a new connector list from
    /// SipyPackagedAgentOwner.Clone of each connector.
    /// </summary>
    internal static AgentDto Clone(AgentDto agent) => new()
    {
        Name = agent.Name,
        Version = agent.Version,
        ProductVersion = agent.ProductVersion,
        Connectors = [.. agent.Connectors.Select(SipyPackagedAgentOwner.Clone)]
    };

    internal static IReadOnlyDictionary<string, string> PublicConfiguration(
        ConnectorManifest manifest,
        IReadOnlyDictionary<string, string> configuration)
    {
        // Collects the key and every alias of each non-sensitive entry, case-insensitively. For
        // example, {Key "Host", Aliases ["Server"]} and sensitive "Password" give
        // {"Host","Server"}, so {"host":"a","password":"b"} becomes {"host":"a"}.
        var publicKeys = manifest.Configuration
            .Where(item => !item.Sensitive)
            .SelectMany(item => new[] { item.Key }.Concat(item.Aliases ?? []))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Configuration keys absent from the manifest are dropped, and original casing is kept.
        // Two keys differing only in case make ToDictionary throw ArgumentException.
        return configuration.Where(pair => publicKeys.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<ConnectorLabCapture> CaptureAsync(LabAuthority authority, AgentDto desired, CancellationToken token)
    {
        // Waits for configuration before taking the application handle; the handle is held until
        // the method returns.
        await manager.WaitForConfigurationAsync(token).ConfigureAwait(false);
        using var application = await owner.AcquireConfigurationApplicationAsync(token).ConfigureAwait(false);
        var current = manager.GetCurrentConfiguration()
            ?? throw new InvalidOperationException("Agent configuration is not ready.");
        using var scope = scopes.CreateScope();
        token.ThrowIfCancellationRequested();
        // The desired configuration is projected into the effective agent configuration, which
        // every later check compares against.
        var agent = scope.ServiceProvider.GetRequiredService<AppConnectService>().ProjectEffectiveConfiguration(desired);
        token.ThrowIfCancellationRequested();
        var configured = agent.Connectors.Where(SipyPackagedAgentOwner.IsSipy).ToArray();
        SipyPackagedAgentOwner.ValidateFamilyIdentities(configured);
        // An owner that owns SIPY validates the configuration itself; any other owner needs an
        // exact canonical fingerprint match between the current and the projected configuration.
        if (owner is SipyPackagedAgentOwner sipyOwner && owner.OwnsSipy)
            sipyOwner.ValidateLabConfiguration(agent);
        else if (Fingerprint(current) != Fingerprint(agent))
            throw new InvalidOperationException("Cloud configuration has not been applied.");
        // Applies in both branches: the version and connector count must match, and each current
        // connector needs a projected one with the same Id, IsActive and Type.
        if (current.Version != agent.Version || current.Connectors.Count != agent.Connectors.Count ||
            current.Connectors.Any(item => !agent.Connectors.Any(other =>
                other.Id == item.Id && other.IsActive == item.IsActive && other.Type == item.Type)))
            throw new InvalidOperationException("Cloud configuration has not been applied.");
        // The authority revision must equal the projected Version in invariant culture, and each
        // projected connector must match an authority entry by instance id, enabled flag and
        // case-insensitive type.
        if (agent.Version.ToString(CultureInfo.InvariantCulture) != authority.CloudConfigurationRevision ||
            authority.Connectors.Count != agent.Connectors.Count ||
            agent.Connectors.Any(item => !authority.Connectors.Any(owned =>
                owned.InstanceId == SipyPackagedAgentOwner.Id(item) &&
                owned.Enabled == item.IsActive &&
                string.Equals(owned.ConnectorType, item.Type, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidOperationException("Coach and applied configuration differ; wait for a successful configuration poll.");
        var state = await selections.LoadAsync(token).ConfigureAwait(false);
        // Any non-SIPY package or a pending upgrade rejects the capture; an empty package list
        // passes.
        if (state.Packages.Any(item => item.PackageId != "sollevia.connector.sipy" || item.PendingUpgrade != null))
            throw new InvalidOperationException("Lab inventory requires a settled SIPY-only durable selection.");
        // SingleOrDefault throws if there is more than one entry; selection is null when there are
        // no packages or no known-good version.
        var selection = state.Packages.SingleOrDefault()?.CurrentKnownGood;
        var instances = new List<SipyAgentInstance>();
        // Instances are captured one at a time, in the order they are configured.
        foreach (var item in configured)
            instances.Add(await SipyAgentConfigurationCapture.CaptureAsync(item, scopes, platform, token).ConfigureAwait(false));
        if (instances.Count == 0)
            throw new InvalidOperationException("No SIPY instances are configured.");
        ConnectorManifest? manifest = null;
        if (selection is not null)
        {
            // The existing package is verified against its recorded version and SHA-256 in its
            // resolved directory; failure aborts with InvalidDataException.
            var package = await verifier.VerifyExistingPackageAsync(
                "sollevia.connector.sipy", selection.Version, selection.Sha256,
                selections.ResolvePackageDirectory(selection), token).ConfigureAwait(false);
            if (!package.IsSuccess)
                throw new InvalidDataException("Selected package verification failed.");
            manifest = package.Artifact!.Manifest;
        }
        // Empty without a selection; otherwise there is one entry per SIPY instance, sharing the
        // selected version, hash and manifest.
        var installed = selection is null
            ? []
            : instances.Select(item => new ConnectorInstalledPackage
            {
                ConnectorInstanceId = SipyPackagedAgentOwner.Id(item.Connector),
                PackageId = "sollevia.connector.sipy",
                Version = selection.Version,
                Sha256 = selection.Sha256,
                Manifest = manifest,
                IsEnabled = item.Connector.IsActive,
                ActiveGenerationId = generation(SipyPackagedAgentOwner.Id(item.Connector)),
                Configuration = item.Configuration
            }).ToArray();
        var shared = _sharedAssemblies;
        var configurationRevision = owner is SipyPackagedAgentOwner owned ? owned.ConfigurationRevision : _revision;
        IReadOnlyList<ConnectorHostConsumerBinding> consumers = selection is null
            ? []
            : BuiltInLocationSipyRebind.Describe(agent, selection.Version);
        // With no selection every connector, SIPY included, is listed as built-in; with a
        // selection only non-SIPY connectors are. Manifest! is reached only when a selection
        // exists.
        var wire = new LabInventory(
            authority.AgentId,
            authority.CloudConfigurationRevision,
            configurationRevision,
            "2.0.0",
            shared["SolleVia.DataAgent.ConnectorContracts"],
            [.. installed.Select(item => new LabInstalled(
                item.ConnectorInstanceId, item.PackageId, item.Version, item.Sha256, item.IsEnabled,
                item.ActiveGenerationId, PublicConfiguration(item.Manifest!, item.Configuration)))],
            [.. agent.Connectors.Where(item => selection is null || !SipyPackagedAgentOwner.IsSipy(item))
                .Select(item => new LabBuiltIn(SipyPackagedAgentOwner.Id(item), item.Type, item.IsActive))],
            consumers,
            Array.Empty<AvailableConnectorPackage>(),
            capabilities(),
            shared);
        // HMAC-SHA256 over the canonical configuration, the instance configurations, the wire
        // inventory and the selection revision, using the per-instance key.
        return new ConnectorLabCapture
        {
            Agent = agent,
            Fingerprint = Convert.ToHexStringLower(HMACSHA256.HashData(
                _key,
                JsonSerializer.SerializeToUtf8Bytes(new
                {
                    configuration = CanonicalConfiguration(agent),
                    instances = instances.Select(item => item.Configuration),
                    wire,
                    state.Revision
                }))),
            WireInventory = wire,
            Instances = instances,
            SelectionRevision = state.Revision,
            Resolution = new ConnectorReleaseSetResolutionRequest
            {
                AgentId = authority.AgentId,
                ReleaseSetId = Guid.NewGuid().ToString("N"),
                ConfigurationRevision = configurationRevision,
                HostApiVersion = wire.HostApiVersion,
                ContractsVersion = wire.ContractsVersion,
                CreatedAt = DateTimeOffset.UtcNow,
                TargetPackageId = "sollevia.connector.sipy",
                TargetVersion = selection?.Version ?? "0.0.0",
                InstalledPackages = installed,
                SharedAssemblies = shared,
                HostCapabilities = wire.HostCapabilities,
                HostConsumers = consumers
            }
        };
    }
}
