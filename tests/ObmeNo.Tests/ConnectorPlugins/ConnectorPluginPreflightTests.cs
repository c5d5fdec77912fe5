using System.Text.Json;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Tests.Contracts;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using Xunit;

namespace ObmeNo.Tests.ConnectorPlugins;

public class ConnectorPluginPreflightTests
{
    [Theory]
    [InlineData("no folder", "package_directory_not_found")]
    [InlineData("no manifest", "manifest_not_found")]
    [InlineData("unreadable manifest", "invalid_manifest_json")]
    [InlineData("manifest only", "entry_assembly_not_found")]
    [InlineData("entry assembly without its deps.json", "dependency_manifest_not_found")]
    [InlineData("contracts bundled", "bundled_shared_assembly")]
    public void APackageThatCannotLoadIsRefusedBeforeActivation(string package, string code)
    {
        var folder = Directory.CreateTempSubdirectory("preflight-").FullName;
        var manifest = Path.Combine(folder, ConnectorPluginPreflight.ManifestFileName);
        if (package != "no manifest")
            File.WriteAllText(manifest, package == "unreadable manifest" ? "{" : JsonSerializer.Serialize(
                UpgradeGraphTests.Manifest(UpgradeGraphTests.Sipy, "1.1.0"), ConnectorManifestSchema.CreateSerializerOptions()));
        if (package is "entry assembly without its deps.json" or "contracts bundled")
            File.Copy(typeof(ConnectorPluginPreflightTests).Assembly.Location, Path.Combine(folder, "Connector.dll"));
        if (package == "contracts bundled")
            File.Copy(typeof(IConnectorPlugin).Assembly.Location, Path.Combine(folder, Path.GetFileName(typeof(IConnectorPlugin).Assembly.Location)));

        var result = ConnectorPluginPreflight.Validate(package == "no folder" ? Path.Combine(folder, "missing") : folder,
            new Dictionary<string, string>(), [], "2.0.0", UpgradeGraphTests.HostShared);

        Assert.False(result.IsValid);
        Assert.Contains(code, result.Errors.Select(e => e.Code));
    }
}
