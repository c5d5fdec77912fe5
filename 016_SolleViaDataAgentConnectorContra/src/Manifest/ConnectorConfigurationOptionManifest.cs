/*
 * One selectable choice for a field: a stored value and its label.
 */
namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

public sealed record ConnectorConfigurationOptionManifest
{
    public required string Value { get; init; }

    public required string DisplayName { get; init; }
}
