using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using Xunit;

namespace ObmeNo.Tests.Contracts;

public class ConnectorManifestValidatorTests
{
    private static readonly ConnectorConfigurationFieldManifest Port = new()
    {
        Key = "port", DisplayName = "Port", Type = ConnectorConfigurationValueType.Integer, Required = true
    };

    private static ConnectorManifestValidationResult Validate(ConnectorManifest manifest, params (string Key, string Value)[] configuration)
        => ConnectorManifestValidator.Validate(manifest, new ConnectorHostCompatibility
        {
            HostApiVersion = "2.0.0",
            Configuration = configuration.ToDictionary(item => item.Key, item => item.Value),
            SharedAssemblies = UpgradeGraphTests.HostShared
        });

    public static TheoryData<string, string> Faults => new()
    {
        { "requiredMissing", "missing_required_configuration" },
        { "notInteger", "invalid_configuration_value" },
        { "noContracts", "missing_contracts_assembly" },
        { "privateContracts", "conflicting_host_shared_assembly" },
        { "missingPackage", "missing_package_dependency" },
        { "rollbackWithoutRange", "invalid_rollback" },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void FaultIsReported(string fault, string code)
    {
        var manifest = UpgradeGraphTests.Manifest(UpgradeGraphTests.Sipy, "1.0.0");
        var configuration = new List<(string, string)>();
        switch (fault)
        {
            case "requiredMissing": manifest = manifest with { Configuration = [Port] }; break;
            case "notInteger": manifest = manifest with { Configuration = [Port] }; configuration.Add(("port", "50x")); break;
            case "noContracts": manifest = manifest with { SharedAssemblies = [] }; break;
            case "privateContracts": manifest = manifest with { PrivateAssemblies = [ConnectorManifestSchema.ContractsAssemblyName + ".dll"] }; break;
            case "missingPackage":
                manifest = manifest with { PackageDependencies = [new() { PackageId = "sollevia.connector.location", VersionRange = new("1.0.0"), Kind = ConnectorPackageDependencyKind.ConnectorPackage }] };
                break;
            case "rollbackWithoutRange": manifest = manifest with { Rollback = new() { Supported = true } }; break;
        }

        var result = Validate(manifest, configuration.ToArray());

        Assert.Equal(code, Assert.Single(result.Errors).Code);
    }

    [Theory]
    [InlineData("standalone", true)]
    [InlineData("packaged", false)]
    public void ConditionMakesRequirementOptional(string mode, bool valid)
    {
        var manifest = UpgradeGraphTests.Manifest(UpgradeGraphTests.Sipy, "1.0.0") with
        {
            Configuration = [new() { Key = "mode", DisplayName = "Mode", Type = ConnectorConfigurationValueType.String }],
            Requires =
            [
                new()
                {
                    Name = "siprec.media-source", VersionRange = new("1.0.0", "2.0.0"),
                    When = new() { ConfigurationKey = "mode", Operator = ConnectorConditionOperator.Equals, Value = "standalone" }
                }
            ]
        };

        var result = Validate(manifest, ("mode", mode));

        Assert.Equal(valid, result.IsValid);
        Assert.Equal(valid, Assert.Single(result.ApplicableCapabilityRequirements).Optional);
        Assert.Equal("mode", Assert.Single(result.EffectiveConfiguration).Key);
    }

    [Theory]
    [InlineData("\"strategy\":\"cutover\"", "\"strategy\":5")]
    [InlineData("\"configuration\":[]", "\"configuration\":[],\"$schema\":null")]
    public void StrictManifestJsonRejectsNumbersAndNulls(string from, string to)
    {
        var options = ConnectorManifestSchema.CreateSerializerOptions();
        var json = JsonSerializer.Serialize(UpgradeGraphTests.Manifest(UpgradeGraphTests.Sipy, "1.0.0"), options);
        Assert.NotNull(JsonSerializer.Deserialize<ConnectorManifest>(json, options));
        Assert.Contains(from, json);

        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ConnectorManifest>(json.Replace(from, to), options));
    }
}
