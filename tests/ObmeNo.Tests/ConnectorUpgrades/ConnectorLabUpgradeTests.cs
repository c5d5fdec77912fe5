using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObmeNo.Core.ConnectorUpgrades;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
using Xunit;

namespace ObmeNo.Tests.ConnectorUpgrades;

[Collection(nameof(Core.AgentHost))]
public class ConnectorLabUpgradeTests
{
    private const string Origin = "https://127.0.0.1:5179/";

    /// <summary>The Coach and the upgrade catalog: one SIPY connector, packages of an emitted connector, the
    /// bootstrap bound to the agent's revisions and release sets resolved from the inventory the agent sends.</summary>
    private sealed class LabCloud : HttpMessageHandler
    {
        public long Version { get; set; } = 3;
        public bool Active { get; set; }
        private readonly Dictionary<string, (byte[] Zip, string Manifest)> _packages = new[] { "1.0.0", "1.1.0", "1.2.0" }.ToDictionary(v => v, Package);

        private static (byte[], string) Package(string version)
        {
            var manifest = """
                {"schemaVersion":"1.0.0","packageId":"sollevia.connector.sipy","packageVersion":"VERSION","connectorType":"sipy",
                 "entryAssembly":"Connector.dll","entryType":"Connector.Plugin","hostApi":{"minimumInclusive":"2.0.0","maximumExclusive":"3.0.0"},
                 "configuration":[{"key":"runtime.mode","displayName":"mode","type":"string","required":false},
                  {"key":"capture.source","displayName":"source","type":"string","required":false,"aliases":["Sipy:Capture:Source"]},
                  {"key":"provider.name","displayName":"provider","type":"string","required":false},
                  {"key":"inProcess.matchStrategy","displayName":"match","type":"string","required":false,"defaultValue":"all"}],
                 "provides":[],"requires":[],"packageDependencies":[],"privateAssemblies":[],"conflicts":[],
                 "sharedAssemblies":[{"name":"SolleVia.DataAgent.ConnectorContracts","versionRange":{"minimumInclusive":"1.0.0"}}],
                 "upgrade":{"strategy":"sideBySideDrain","drainTimeoutSeconds":60},
                 "dataCompatibility":{"schemaVersion":"1.0.0","readableSchemaVersions":{"minimumInclusive":"1.0.0","maximumExclusive":"2.0.0"}},
                 "rollback":{"supported":true,"compatiblePackageVersions":{"minimumInclusive":"1.0.0","maximumExclusive":"2.0.0"}}}
                """.Replace("VERSION", version);
            using var bytes = new MemoryStream();
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            {
                using (var dll = zip.CreateEntry("Connector.dll").Open())
                    dll.Write(EmitConnector(version == "1.2.0"));
                using (var deps = new StreamWriter(zip.CreateEntry("Connector.deps.json").Open()))
                    deps.Write("""{"runtimeTarget":{"name":".NETCoreApp,Version=v10.0"},"targets":{".NETCoreApp,Version=v10.0":{"Connector/1.0.0":{"runtime":{"Connector.dll":{}}}}},"libraries":{"Connector/1.0.0":{"type":"project","serviceable":false,"sha512":""}}}""");
                using (var text = new StreamWriter(zip.CreateEntry("connector-manifest.json").Open()))
                    text.Write(manifest);
            }
            return (bytes.ToArray(), manifest);
        }

        private ConnectorPackageArtifact Artifact(string version) => new()
        {
            PackageId = "sollevia.connector.sipy", Version = version, Sha256 = Convert.ToHexStringLower(SHA256.HashData(_packages[version].Zip)),
            SizeBytes = _packages[version].Zip.Length, ArtifactUri = Origin + "artifacts/" + version, BundledDependencies = [], Manifest = Manifest(version)
        };

        private ConnectorManifest Manifest(string version) => JsonSerializer.Deserialize<ConnectorManifest>(_packages[version].Manifest, ConnectorManifestSchema.CreateSerializerOptions())!;

        private static LabDownload Download(string version) => new("sollevia.connector.sipy", version, "package", Origin + "artifacts/" + version, DateTimeOffset.UtcNow.AddHours(1));

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            var catalog = path.StartsWith("/upgrades/v1/") ? JsonSerializer.Deserialize<LabCatalogRequest>(body, ConnectorLabCatalogClient.Wire)! : null;
            object reply = path switch
            {
                "/u/agent/register" or "/u/agent/info" => Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Name = "lab", Version, Connectors = new[] { new { Id = 31, Token = "sipy-token", Name = "sipy-lab", TenantId = 7, LogLevel = "Information",
                        Type = "SIPY_AUDIO", CronExpression = "0 0/5 * * * ?", active = Active,
                        Variables = new[] { new { ConnectorId = 31, AttributeKey = "Sipy:Capture:Source", TypeName = "string", Caption = "source", Value = "in_process" } } } }
                }),
                "/u/agent/upgrade-authorization" => new { agentId = "lab", cloudConfigurationRevision = Version.ToString(),
                    connectors = new[] { new { instanceId = "31", connectorType = "SIPY_AUDIO", module = "sipy", enabled = Active } } },
                "/upgrades/v1/catalog" => Array.Empty<object>(),
                "/upgrades/v1/bootstrap" => new LabBootstrap("lab", Version.ToString(), catalog!.Inventory.ConfigurationRevision,
                    Artifact(catalog.TargetVersion), Download(catalog.TargetVersion)),
                "/upgrades/v1/release-sets" => new LabRelease(ConnectorReleaseSetResolver.Resolve(new ConnectorReleaseSetResolutionRequest
                {
                    ReleaseSetId = Guid.NewGuid().ToString("N"), AgentId = catalog!.Inventory.AgentId, ConfigurationRevision = catalog.Inventory.ConfigurationRevision,
                    HostApiVersion = catalog.Inventory.HostApiVersion, ContractsVersion = catalog.Inventory.ContractsVersion, CreatedAt = DateTimeOffset.UtcNow,
                    TargetPackageId = catalog.TargetPackageId, TargetVersion = catalog.TargetVersion, SharedAssemblies = catalog.Inventory.SharedAssemblies,
                    HostCapabilities = catalog.Inventory.HostCapabilities, HostConsumers = catalog.Inventory.HostConsumers, AvailableArtifacts = [Artifact(catalog.TargetVersion)],
                    InstalledPackages = [.. catalog.Inventory.InstalledPackages.Select(item => new ConnectorInstalledPackage
                    {
                        ConnectorInstanceId = item.InstanceId, PackageId = item.PackageId, Version = item.Version, Sha256 = item.Sha256, Manifest = Manifest(item.Version),
                        IsEnabled = item.Enabled, ActiveGenerationId = item.GenerationId, Configuration = item.Configuration
                    })]
                }).ReleaseSet, [Download(catalog.TargetVersion)]),
                _ when path.StartsWith("/artifacts/") => _packages[path["/artifacts/".Length..]].Zip,
                _ => "{}"
            };
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = reply switch
                {
                    byte[] zip => new ByteArrayContent(zip),
                    string text => new StringContent(text, Encoding.UTF8, "application/json"),
                    _ => new StringContent(JsonSerializer.Serialize(reply, reply.GetType(), reply is LabBootstrap ? ConnectorLabCatalogClient.ArtifactWire : ConnectorLabCatalogClient.Wire), Encoding.UTF8, "application/json")
                }
            };
        }
    }

    /// <summary>Emits the SIPY connector the test packages: a sealed Connector.Plugin built with its ConnectorIdentity that
    /// publishes an I3 feed for its generation when started (the cutover's readiness asks for one) and reports Healthy or Degraded.</summary>
    private static byte[] EmitConnector(bool degraded)
    {
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("Connector") { Version = new Version(1, 0, 0, 0) }, typeof(object).Assembly);
        var type = assembly.DefineDynamicModule("Connector").DefineType("Connector.Plugin", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Class,
            typeof(object), [typeof(IConnectorPlugin), typeof(ILocationI3FeedCapability), typeof(ILocationProviderDeliveryContext)]);
        var identity = type.DefineField("identity", typeof(ConnectorIdentity), FieldAttributes.Private);
        var host = type.DefineField("host", typeof(IConnectorHostContext), FieldAttributes.Private);
        var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(ConnectorIdentity)]).GetILGenerator();
        ctor.Emit(OpCodes.Ldarg_0); ctor.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes)!);
        ctor.Emit(OpCodes.Ldarg_0); ctor.Emit(OpCodes.Ldarg_1); ctor.Emit(OpCodes.Stfld, identity); ctor.Emit(OpCodes.Ret);
        void Implement(Type contract, string name, params object[] code)
        {
            var declared = contract.GetMethod(name)!;
            var method = type.DefineMethod(contract.Name + "." + name, MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.Final |
                MethodAttributes.HideBySig | MethodAttributes.NewSlot, declared.ReturnType, [.. declared.GetParameters().Select(p => p.ParameterType)]);
            var il = method.GetILGenerator();
            var local = il.DeclareLocal(declared.ReturnType.IsValueType ? declared.ReturnType : typeof(object));
            foreach (var step in code.Append(OpCodes.Ret))
                switch (step)
                {
                    case OpCode op: il.Emit(op); break;
                    case string text: il.Emit(OpCodes.Ldstr, text); break;
                    case int number: il.Emit(OpCodes.Ldc_I4, number); break;
                    case FieldInfo field: il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, field); break;
                    case ConstructorInfo constructor: il.Emit(OpCodes.Newobj, constructor); break;
                    case MethodInfo call: il.Emit(call.IsStatic || call.DeclaringType!.IsValueType ? OpCodes.Call : OpCodes.Callvirt, call); break;
                    case (OpCode op, FieldInfo field): il.Emit(op, field); break;
                    case Type result when result == declared.ReturnType:  // default(result)
                        il.Emit(OpCodes.Ldloca, local); il.Emit(OpCodes.Initobj, result); il.Emit(OpCodes.Ldloc, local); break;
                    case Type value:  // the value on the stack, by address
                        var stored = il.DeclareLocal(value); il.Emit(OpCodes.Stloc, stored); il.Emit(OpCodes.Ldloca, stored); break;
                }
            type.DefineMethodOverride(method, declared);
        }
        var registration = typeof(ValueTask<IConnectorCapabilityRegistration>);
        Implement(typeof(IConnectorPlugin), "get_Identity", identity);
        Implement(typeof(IConnectorPlugin), "InitializeAsync", OpCodes.Ldarg_0, OpCodes.Ldarg_1, (OpCodes.Stfld, (FieldInfo)host), typeof(ValueTask));
        Implement(typeof(IConnectorPlugin), "StopAsync", typeof(ValueTask));
        Implement(typeof(IAsyncDisposable), "DisposeAsync", typeof(ValueTask));
        Implement(typeof(IConnectorPlugin), "GetHealthAsync", (int)(degraded ? ConnectorHealthStatus.Degraded : ConnectorHealthStatus.Healthy), "lab",
            typeof(Dictionary<string, string>).GetConstructor(Type.EmptyTypes)!, typeof(ConnectorHealthSnapshot).GetConstructors()[0],
            typeof(ValueTask).GetMethod(nameof(ValueTask.FromResult))!.MakeGenericMethod(typeof(ConnectorHealthSnapshot)));
        Implement(typeof(IConnectorPlugin), "StartAsync", host, typeof(IConnectorHostContext).GetProperty("Capabilities")!.GetMethod!,
            "location.i3-feed", "1.0.0", identity, typeof(ConnectorIdentity).GetProperty("PackageId")!.GetMethod!, identity,
            typeof(ConnectorIdentity).GetProperty("InstanceId")!.GetMethod!, typeof(ConnectorCapabilityPublication).GetConstructors()[0], OpCodes.Ldarg_0, OpCodes.Ldarg_1,
            typeof(IConnectorCapabilityRegistry).GetMethod("PublishAsync")!.MakeGenericMethod(typeof(ILocationI3FeedCapability)),
            registration, registration.GetMethod("AsTask")!, typeof(ValueTask).GetConstructor([typeof(Task)])!);
        Implement(typeof(ILocationProviderCapability), "get_ProviderInstanceId", identity, typeof(ConnectorIdentity).GetProperty("InstanceId")!.GetMethod!);
        Implement(typeof(ILocationProviderCapability), "get_ProviderGenerationId", host, typeof(IConnectorHostContext).GetProperty("ProviderGenerationId")!.GetMethod!);
        Implement(typeof(ILocationProviderCapability), "get_GenerationState", (int)ConnectorGenerationState.Active);
        Implement(typeof(ILocationProviderCapability), "get_ProviderName", "lab");
        Implement(typeof(ILocationProviderCapability), "get_DeliveryContext", OpCodes.Ldarg_0);
        Implement(typeof(ILocationI3FeedCapability), "SubscribeI3Location", typeof(CancellationTokenSource).GetConstructor(Type.EmptyTypes)!);
        Implement(typeof(ILocationProviderDeliveryContext), "get_ProviderGenerationId", host, typeof(IConnectorHostContext).GetProperty("ProviderGenerationId")!.GetMethod!);
        Implement(typeof(ILocationProviderDeliveryContext), "AcquireLease", typeof(NotSupportedException).GetConstructor(Type.EmptyTypes)!, OpCodes.Throw);
        type.CreateType();
        using var bytes = new MemoryStream();
        assembly.Save(bytes);
        return bytes.ToArray();
    }

    private static async Task<ConnectorLabStatus> RunAsync(string data, string operation, string version)
    {
        ConnectorLabStatus query = null!;
        // The inventory is ready once the agent has applied the cloud's configuration.
        for (var i = 0; i < 100 && query?.Outcome != "inventory_ready"; i++, await Task.Delay(200))
            query = await ConnectorLabPipeTests.SendAsync(data, new ConnectorLabCommand("query"));
        return await ConnectorLabPipeTests.SendAsync(data, new ConnectorLabCommand(operation, Guid.NewGuid().ToString("N"), version, query.InventoryRevision));
    }

    private static string KnownGood(string data) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(data, "connector-packages", "connector-package-selections.json")))!["packages"]![0]!["currentKnownGood"]!["version"]!.ToString();

    [Fact]
    public async Task TheLabBootstrapsUpgradesAndRollsBackAPackagedSipyConnector()
    {
        string[] settings = ["ConnectorUpgrades__Lab__Enabled", "ConnectorUpgrades__Lab__AllowExecution", "ConnectorUpgrades__SipyRuntime__Enabled"];
        foreach (var setting in settings)
            Environment.SetEnvironmentVariable(setting, "true");
        Environment.SetEnvironmentVariable("ConnectorUpgrades__Lab__CatalogOrigin", Origin);
        Environment.SetEnvironmentVariable("Connections__BaseUrl", Origin);
        try
        {
            var cloud = new LabCloud();
            string state;
            using (var first = new ConnectorLabPipeTests.LabAgentHost(cloud))
            {
                first.CreateClient();
                state = first.StateDirectory;
                Assert.Equal("restart_required", (await RunAsync(Path.Combine(state, "data"), "bootstrap", "1.0.0")).Outcome);
            }
            cloud.Version = 4;
            cloud.Active = true;
            var second = new ConnectorLabPipeTests.LabAgentHost(cloud, state);
            try
            {
                second.CreateClient();
                var data = Path.Combine(state, "data");

                Assert.Equal("Committed", (await RunAsync(data, "upgrade", "1.1.0")).Outcome);
                Assert.Equal("1.1.0", KnownGood(data));
                var rollback = await RunAsync(data, "upgrade", "1.2.0");
                Assert.Equal(("RolledBack", "release_set_cutover_failed"), (rollback.Outcome, rollback.Diagnostics!.Single()));
                Assert.Equal("1.1.0", KnownGood(data));
            }
            finally
            {
                // The agent's stop waits until every generation is retired and its load context collected.
                second.Dispose();
            }
        }
        finally
        {
            foreach (var setting in settings.Append("ConnectorUpgrades__Lab__CatalogOrigin").Append("Connections__BaseUrl"))
                Environment.SetEnvironmentVariable(setting, null);
        }
    }
}
