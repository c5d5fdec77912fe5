/*
 * Builds the configuration a packaged SIPY agent runs with, and wires that agent's runtime into
 * dependency injection. CaptureAsync loads a connector's effective variables in a fresh scope and
 * merges in untyped Sipy, Telephony:Buffer and storage values. It then resolves each legacy/dotted
 * pair of setting names so that an override on one name keeps the other out, normalizes booleans
 * and integers, and returns an instance bound to the platform origin and tenant.
 * AddSipyPackagedAgentRuntime places a startup guard ahead of connector startup recovery. When the
 * runtime is enabled, it also swaps that recovery service for the packaged-agent hosted service
 * and registers the owner, whose capture delegate calls CaptureAsync.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using ObmeNo.Core.Capabilities;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Core.Jobs;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ObmeNo.Core.ConnectorUpgrades
{
    internal static class SipyAgentConfigurationCapture
    {
        /// <summary>
        /// Setting names copied into the plugin dictionary, in this order. Most come as a
        /// colon-separated legacy name followed by its dotted counterpart. The four Sipy:Sip
        /// discard settings have no counterpart, so the pair checks never drop them. CaptureAsync
        /// also uses this list to decide which untyped storage.* variables to admit.
        /// </summary>
        private static readonly string[] Keys =
        {
            "Sipy:Capture:Source",
            "capture.source",
            "Sipy:InProcess:MatchStrategy",
            "inProcess.matchStrategy",
            "Sipy:InProcess:MatchFilter",
            "inProcess.matchFilter",
            "Sipy:Metadata:Provider",
            "metadata.provider",
            "Sipy:DirectSipRec:PositionIdentifierSource",
            "directSipRec.positionIdentifierSource",
            "Sipy:DirectSipRec:PositionIdentifierPath",
            "directSipRec.positionIdentifierPath",
            "Sipy:EnableRadio",
            "positions.enableRadio",
            "Sipy:EnableLegacyPositionMatching",
            "positions.legacyMatching",
            "Sipy:I3:Enabled",
            "i3.enabled",
            "Sipy:I3:HostOwnedEndpoint",
            "i3.hostOwnedEndpoint",
            "Telephony:Buffer:TemporaryEnabled",
            "storage.temporaryEnabled",
            "Telephony:Buffer:Enabled",
            "storage.retainedEnabled",
            "Telephony:Buffer:RetentionHours",
            "storage.retentionHours",
            "Telephony:Buffer:CleanupIntervalMinutes",
            "storage.cleanupIntervalMinutes",
            "Telephony:Buffer:Directory",
            "storage.directory",
            "Telephony:Buffer:TemporaryQuotaMegabytes",
            "storage.temporaryQuotaMegabytes",
            "Telephony:Buffer:FreeSpaceFloorMegabytes",
            "storage.freeSpaceFloorMegabytes",
            "Sipy:Sip:EnableDiscardList",
            "Sipy:Sip:DiscardBlockAssist",
            "Sipy:Sip:DiscardBlockLocationCorrelation",
            "Sipy:Sip:DiscardedNumbers"
        };

        /// <summary>
        /// Maps each dotted name to its legacy name. Lookups search both sides to find a key's
        /// counterpart, and a key on neither side is treated as unpaired.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> Aliases = new Dictionary<string, string>
        {
            ["storage.temporaryEnabled"] = "Telephony:Buffer:TemporaryEnabled",
            ["storage.retainedEnabled"] = "Telephony:Buffer:Enabled",
            ["storage.retentionHours"] = "Telephony:Buffer:RetentionHours",
            ["storage.cleanupIntervalMinutes"] = "Telephony:Buffer:CleanupIntervalMinutes",
            ["storage.directory"] = "Telephony:Buffer:Directory",
            ["storage.temporaryQuotaMegabytes"] = "Telephony:Buffer:TemporaryQuotaMegabytes",
            ["storage.freeSpaceFloorMegabytes"] = "Telephony:Buffer:FreeSpaceFloorMegabytes",
            ["capture.source"] = "Sipy:Capture:Source",
            ["inProcess.matchStrategy"] = "Sipy:InProcess:MatchStrategy",
            ["inProcess.matchFilter"] = "Sipy:InProcess:MatchFilter",
            ["metadata.provider"] = "Sipy:Metadata:Provider",
            ["directSipRec.positionIdentifierSource"] = "Sipy:DirectSipRec:PositionIdentifierSource",
            ["directSipRec.positionIdentifierPath"] = "Sipy:DirectSipRec:PositionIdentifierPath",
            ["positions.enableRadio"] = "Sipy:EnableRadio",
            ["positions.legacyMatching"] = "Sipy:EnableLegacyPositionMatching",
            ["i3.enabled"] = "Sipy:I3:Enabled",
            ["i3.hostOwnedEndpoint"] = "Sipy:I3:HostOwnedEndpoint"
        };

        /// <summary>
        /// Storage keys form a pair. A pair is captured only when both legacy
        /// and snake names are active, and each captured name falls back to
        /// the value of its counterpart.
        /// </summary>
        private static Dictionary<string, string> CapturePolicyFlags(
            ConnectorDto effective,
            ConnectorVariableResolver resolver)
        {
            // A name counts as overridden only when the resolver reports it active and the
            // connector has a variable of that name, compared ignoring case, whose value is not
            // blank.
            bool HasOverride(string key) => resolver.IsActive(key)
                && effective.Variables.Any(item => item.AttributeKey.Equals(key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Value));

            var captured = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each entry is the legacy name, the dotted name and the boolean used when neither
            // name resolves: temporary storage defaults to on, retained storage to off.
            var pairs = new[]
            {
                ("Telephony:Buffer:TemporaryEnabled", "storage.temporaryEnabled", true),
                ("Telephony:Buffer:Enabled", "storage.retainedEnabled", false)
            };
            foreach (var pair in pairs)
            {
                var legacy = pair.Item1;
                var snake = pair.Item2;
                var defaultValue = pair.Item3;
                // The whole pair is skipped unless both names are active, so the result can be
                // empty.
                if (!resolver.IsActive(legacy) || !resolver.IsActive(snake))
                {
                    continue;
                }

                // Each name of the pair is tried once as the key, with the other name as its
                // alias.
                foreach (var (key, alias) in new[] { (legacy, snake), (snake, legacy) })
                {
                    // When only the other name is overridden, this name is skipped so the
                    // overridden one stands alone. Example: storage.retainedEnabled set and
                    // Telephony:Buffer:Enabled unset captures only the dotted name; with neither
                    // set, both are captured.
                    if ((HasOverride(key) || HasOverride(alias))
                        && !HasOverride(key))
                    {
                        continue;
                    }
                    // A name with no resolvable string is left out. Otherwise its flag is its own
                    // boolean, defaulting to the counterpart's and then to the pair default,
                    // written as lowercase true or false.
                    if (resolver.ResolveString(key, null) is not null)
                    {
                        captured[key] = resolver.ResolveBool(key, resolver.ResolveBool(alias, defaultValue)) ? "true" : "false";
                    }
                }
            }

            return captured;
        }

        internal static async Task<SipyAgentInstance> CaptureAsync(
            ConnectorDto connector,
            IServiceScopeFactory scopes,
            Uri platformOrigin,
            CancellationToken cancellationToken)
        {
            using var scope = scopes.CreateScope();
            // Cancellation is checked before and after the variable load; the load itself is not
            // given the token.
            cancellationToken.ThrowIfCancellationRequested();
            var (effectiveVariables, variablesByKey) = await scope.ServiceProvider
                .GetRequiredService<ConnectorJobDataFactory>()
                .GetEffectiveVariablesAsync(connector)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // The returned instance carries this effective connector, with its variable list
            // replaced by the effective one.
            var effective = SipyPackagedAgentOwner.Clone(connector);
            effective.Variables = effectiveVariables;
            var typedKeys = effective.Variables.Select(item => item.AttributeKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Keys in the by-key map that have no typed variable are appended as string variables.
            foreach (var (key, variable) in variablesByKey)
            {
                // Because && binds tighter than ||, every Sipy: and Telephony:Buffer: key
                // qualifies, while a storage. key must also appear in Keys.
                if (!typedKeys.Contains(key)
                    && (key.StartsWith("Sipy:", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("Telephony:Buffer:", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("storage.", StringComparison.OrdinalIgnoreCase) && Keys.Contains(key, StringComparer.OrdinalIgnoreCase)))
                {
                    effective.Variables.Add(new ConnectorVariable
                    {
                        ConnectorId = connector.Id,
                        AttributeKey = key,
                        TypeName = "string",
                        Caption = key,
                        Value = variable.Value
                    });
                }
            }

            // Resolve the policy flags twice: first exactly, then through a
            // resolver whose overrides project either name onto the complete pair.
            var resolver = new ConnectorVariableResolver(
                effective, scope.ServiceProvider, null, null);
            // This first pass runs before any overrides exist, so it reports what the variables
            // alone say for each storage flag.
            var firstPolicyFlags = CapturePolicyFlags(effective, resolver);
            var aliasedPolicyFlags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ctx in new[] {
                (legacy: "Telephony:Buffer:TemporaryEnabled", snake: "storage.temporaryEnabled", fallback: "true"),
                (legacy: "Telephony:Buffer:Enabled", snake: "storage.retainedEnabled", fallback: "false") })
            {
                // The legacy name's captured flag wins over the dotted one, then the fallback, and
                // both names get that single value. Example: if the first pass yields only
                // storage.temporaryEnabled=false, both temporary names become false. An empty
                // first pass gives true for the temporary pair and false for the retained pair.
                var authoritative = firstPolicyFlags.GetValueOrDefault(ctx.legacy)
                    ?? firstPolicyFlags.GetValueOrDefault(ctx.snake)
                    ?? ctx.fallback;
                aliasedPolicyFlags[ctx.legacy] = authoritative;
                aliasedPolicyFlags[ctx.snake] = authoritative;
            }
            // The rebuilt resolver takes these values as its fourth argument, and every later
            // lookup in this method goes through it.
            resolver = new ConnectorVariableResolver(
                effective, scope.ServiceProvider, null, aliasedPolicyFlags);

            bool HasOverride(string key) => resolver.IsActive(key)
                && effective.Variables.Any(item => item.AttributeKey.Equals(key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Value));

            var plugin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in Keys)
            {
                // Finds the Aliases entry where this key is either name. For an unpaired key the
                // default entry has a null Key, so no pair check applies.
                var alias = Aliases.FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase) || item.Value.Equals(key, StringComparison.OrdinalIgnoreCase));
                // A paired key is dropped when either name is inactive, or when its counterpart is
                // overridden and it is not. This mirrors CapturePolicyFlags, so an override on
                // only one name keeps the other out of the plugin.
                if (alias.Key is not null
                    && (!resolver.IsActive(alias.Key) || !resolver.IsActive(alias.Value)
                        || (HasOverride(alias.Key) || HasOverride(alias.Value)) && !HasOverride(key)))
                {
                    continue;
                }
                // Keys that resolve to null are omitted rather than stored.
                var value = resolver.ResolveString(key, null);
                if (value is not null)
                {
                    plugin[key] = value;
                }
            }
            // The second policy pass rewrites surviving boolean storage flags as normalized true
            // or false. It only updates names already present, so it never brings back a name the
            // filter dropped.
            foreach (var (key, value) in CapturePolicyFlags(effective, resolver))
            {
                if (plugin.ContainsKey(key)) plugin[key] = value;
            }

            foreach (var (key, fallback) in new[]
            {
                ("Telephony:Buffer:RetentionHours", 24),
                ("storage.retentionHours", 24),
                ("Telephony:Buffer:CleanupIntervalMinutes", 60),
                ("storage.cleanupIntervalMinutes", 60),
                ("Telephony:Buffer:TemporaryQuotaMegabytes", 16384),
                ("storage.temporaryQuotaMegabytes", 16384),
                ("Telephony:Buffer:FreeSpaceFloorMegabytes", 2048),
                ("storage.freeSpaceFloorMegabytes", 2048)
            })
            {
                // Integer storage settings are re-resolved only when present. The counterpart's
                // integer, or the listed fallback such as 24 retention hours, becomes the default
                // for the key's own lookup, and the result is written in invariant digits.
                if (!plugin.ContainsKey(key)) continue;
                // This match is case-sensitive; each key in this list is written with the same
                // casing as in Aliases.
                var alias = Aliases.First(item => item.Key == key || item.Value == key);
                // Picks the other name of the pair.
                var aliasKey = alias.Key == key ? alias.Value : alias.Key;
                plugin[key] = resolver.ResolveInt(key, resolver.ResolveInt(aliasKey, fallback)).ToString(CultureInfo.InvariantCulture);
            }

            // The I3 settings are written back into the effective connector's variables, so each
            // of these eight names ends up present there, with defaults such as port 5100 and a
            // 300-second correlation TTL.
            foreach (var (key, fallback) in new[]
            {
                ("Sipy:I3:Enabled", "false"),
                ("Sipy:I3:HostOwnedEndpoint", "false"),
                ("Sipy:I3:ListenAddress", "0.0.0.0"),
                ("Sipy:I3:Port", "5100"),
                ("Sipy:I3:Path", "/"),
                ("Sipy:I3:UseTls", "false"),
                ("Sipy:I3:LogEvents", "false"),
                ("Sipy:I3:CorrelationTtlSeconds", "300")
            })
            {
                // Only Enabled and HostOwnedEndpoint have dotted aliases. For them the value comes
                // from the plugin dictionary, preferring the dotted name, then the legacy name,
                // then the fallback.
                var alias = Aliases.FirstOrDefault(item => item.Value == key);
                var value = alias.Key is null
                    ? resolver.ResolveString(key, fallback)
                    : plugin.GetValueOrDefault(alias.Key) ?? plugin.GetValueOrDefault(key) ?? fallback;
                // SingleOrDefault matches ignoring case and throws if two variables share the
                // name. An existing variable is updated in place; otherwise a new string variable
                // is added.
                var typed = effective.Variables.SingleOrDefault(item => item.AttributeKey.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (typed is null)
                {
                    effective.Variables.Add(new ConnectorVariable
                    {
                        ConnectorId = connector.Id,
                        AttributeKey = key,
                        TypeName = "string",
                        Caption = key,
                        Value = value
                    });
                    continue;
                }
                typed.Value = value;
            }

            // Fixed entries: the plugin runs in direct mode, and its provider name is the
            // connector's name.
            plugin["runtime.mode"] = "direct";
            plugin["provider.name"] = effective.Name;
            // The id and tenant are checked only after the capture work. A nonpositive id, or a
            // null or nonpositive tenant id, aborts with InvalidOperationException.
            if (effective.Id <= 0 || effective.TenantId is not > 0)
            {
                throw new InvalidOperationException("Packaged SIPY requires a stable connector ID and a cloud-authorized tenant.");
            }
            // The plugin map is wrapped read-only. The binding pairs the origin with the connector
            // token, the owner's identifier for the connector and the tenant id in invariant
            // digits.
            return new SipyAgentInstance(
                effective,
                new ReadOnlyDictionary<string, string>(plugin),
                new ConnectorPlatformBinding(
                    platformOrigin,
                    effective.Token,
                    SipyPackagedAgentOwner.Id(effective),
                    effective.TenantId.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }

    internal static class SipyPackagedAgentServices
    {
        /// <summary>
        /// Host-implemented platform transport capability, registered with
        /// the capability registry.
        /// </summary>
        private static readonly ConnectorCapabilityPublication PlatformPublication =
            new(
                "platform.transport",
                "2.0.0",
                "sollevia.host.platform",
                "host");

        // Pure snapshot of the declared host-edge capabilities this service
        // set implements.
        internal static IReadOnlyList<AvailableConnectorCapability> DescribeHostCapabilities() =>
            [
                .. SipyPluginPilotHostedService.DescribeHostCapabilities(),
                new(PlatformPublication.Name, PlatformPublication.Version, PlatformPublication.ProviderPackageId)
            ];

        /// <summary>
        /// Registers the packaged SIPY runtime. Connector startup recovery must already be
        /// registered as a hosted service, and the shadow pilot must be off.
        /// </summary>
        public static IServiceCollection AddSipyPackagedAgentRuntime(
            this IServiceCollection services,
            SipyPackagedAgentOptions options,
            bool shadowPilotEnabled,
            string platformOrigin)
        {
            if (options.Enabled && shadowPilotEnabled)
            {
                // Both plugins select provider SIPY and the first selection
                // wins per device, so overlapping runtimes flip-flop owners
                // as the hosted-service start order shuffles.
                throw new InvalidOperationException(
                    "The SIPY shadow pilot and packaged agent owner cannot run together.");
            }

            // Finds the position of the startup-recovery hosted service. The copied list has the
            // same order as the collection, so the index applies to the collection itself.
            var startupIndex = services
                .ToList()
                .FindIndex(descriptor =>
                    descriptor.ServiceType == typeof(IHostedService)
                    && descriptor.ImplementationType == typeof(ConnectorUpgradeStartupHostedService));
            if (startupIndex < 0)
            {
                throw new InvalidOperationException("Connector startup recovery must be registered first.");
            }
            services.AddSingleton(options);
            services.AddSingleton<SipyPackagedAgentStartupGuard>();
            // The guard goes in at that index, ahead of startup recovery, so the host starts it
            // first. The hosted service resolves the guard singleton, so every registration
            // pointing at the guard shares one instance.
            services.Insert(
                startupIndex,
                ServiceDescriptor.Singleton<IHostedService>(provider => provider.GetRequiredService<SipyPackagedAgentStartupGuard>()));

            // With the runtime disabled, the guard itself serves as the agent owner and nothing
            // more is registered.
            if (!options.Enabled)
            {
                services.AddSingleton<IPackagedSipyAgentOwner>(provider =>
                    provider.GetRequiredService<SipyPackagedAgentStartupGuard>());
                return services;
            }

            Uri origin;
            try
            {
                // The origin is parsed only when enabled. UriFormatException is not an
                // ArgumentException, so both are caught, and either one is rethrown as an
                // ArgumentException that names the option and the setting.
                origin = new Uri(platformOrigin, UriKind.Absolute);
                ConnectorPlatformBinding.ValidateOrigin(origin);
            }
            catch (Exception exception) when (exception is ArgumentException or UriFormatException)
            {
                throw new ArgumentException(
                    "--assist-host must be an absolute HTTPS origin with only a root path and no user information, query or fragment when ConnectorUpgrades:SipyRuntime:Enabled is true.");
            }

            // The rebind resolves ConnectorManager each time it looks up a location connector.
            services.AddSingleton(provider => new BuiltInLocationSipyRebind(
                connectorId => provider.GetRequiredService<ConnectorManager>().GetLocationConnectorById(connectorId)));
            // The owner gets a capture delegate that closes over the validated origin and calls
            // CaptureAsync with the root scope factory for each connector.
            services.AddSingleton(provider => new SipyPackagedAgentOwner(
                provider.GetRequiredService<ConnectorPackageSelectionStore>(),
                (connector, token) => SipyAgentConfigurationCapture.CaptureAsync(
                    connector,
                    provider.GetRequiredService<IServiceScopeFactory>(),
                    origin,
                    token),
                Serilog.Log.ForContext<SipyPackagedAgentOwner>(),
                provider.GetRequiredService<BuiltInLocationSipyRebind>()));
            // These three interfaces forward to the one owner singleton, so the binding source and
            // the release guard see the same state.
            services.AddSingleton<IPackagedSipyAgentOwner>(provider => provider.GetRequiredService<SipyPackagedAgentOwner>());
            services.AddSingleton<IConnectorPlatformBindingSource>(provider => provider.GetRequiredService<SipyPackagedAgentOwner>());
            services.AddSingleton<IConnectorReleaseSetExecutionGuard>(provider => provider.GetRequiredService<SipyPackagedAgentOwner>());
            services.AddSingleton<HostConnectorPlatformTransport>();
            services.AddSingleton(provider => CreateRegistry(
                provider.GetRequiredService<ISipRecIngressRouter>(),
                provider.GetRequiredService<I3EndpointRegistry>(),
                provider.GetRequiredService<HostConnectorPlatformTransport>()));
            // GetService is used because the CDR policy factory is optional and may be absent.
            services.AddSingleton(provider => new ConnectorPluginHost(
                provider.GetRequiredService<ConnectorCapabilityRegistry>(),
                Serilog.Log.ForContext<ConnectorPluginHost>(),
                provider.GetRequiredService<IConnectorPlatformBindingSource>(),
                provider.GetService<SipyCallCdrPolicyFactory>()));
            services.AddSingleton<SipyPackagedAgentFamilyRegistration>();
            services.AddSingleton<IConnectorReleaseSetFamilyRegistration>(provider => provider.GetRequiredService<SipyPackagedAgentFamilyRegistration>());

            // The guard insertion shifted the startup service one slot later, so it is located
            // again. Replacing it in place keeps the packaged-agent hosted service after the
            // guard, and Single throws if the startup service was registered more than once.
            var descriptor = services.Single(item =>
                item.ServiceType == typeof(IHostedService)
                && item.ImplementationType == typeof(ConnectorUpgradeStartupHostedService));
            services[services.IndexOf(descriptor)] = ServiceDescriptor.Singleton<IHostedService, SipyPackagedAgentHostedService>();
            return services;
        }

        internal static ConnectorCapabilityRegistry CreateRegistry(
            ISipRecIngressRouter router,
            I3EndpointRegistry i3,
            HostConnectorPlatformTransport transport)
        {
            // Starts from the pilot registry built on SIP-REC routing and I3 endpoints. It then
            // adds the host transport under PlatformPublication, matching what
            // DescribeHostCapabilities reports.
            var registry = SipyPluginPilotHostedService.CreateCapabilityRegistry(router, i3);
            registry.RegisterHostCapability<IConnectorPlatformTransport>(
                PlatformPublication,
                transport);
            return registry;
        }
    }
}
