/*
 * Describes one configuration field of a connector manifest as an immutable record that
 * System.Text.Json reads and writes, with its selectable options and an optional visibility
 * condition attached.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

public sealed record ConnectorConfigurationFieldManifest
{
    public required string Key { get; init; }

    /// <summary>
    /// With WhenWritingNull, a null Aliases list is left out of written JSON, and a manifest that
    /// omits the property keeps the empty-array default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

    public required string DisplayName { get; init; }

    public string? Description { get; init; }

    public required ConnectorConfigurationValueType Type { get; init; }

    public bool Required { get; init; }

    public bool Sensitive { get; init; }

    public string? DefaultValue { get; init; }

    public IReadOnlyList<ConnectorConfigurationOptionManifest> Options { get; init; }
        = Array.Empty<ConnectorConfigurationOptionManifest>();

    public ConnectorActivationCondition? VisibleWhen { get; init; }
}
