using System;
using Serilog;
using SolleVia.Location.Runtime;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>Resolves one safe PRR position candidate from enriched SIPY identity fields.</summary>
internal sealed class AxonPrrPositionIdentifierResolver
{
    /// <summary>Shared source name for the user's signed-in CPE station-group username.</summary>
    internal const string CpeUserUserNameSource = "cpeUser.userName";

    /// <summary>Shared source name for the CPE station-group collection name.</summary>
    internal const string CpeStationNameSource = "cpeStation.name";

    /// <summary>Configured source value that reads only the configured safe metadata path.</summary>
    internal const string CustomSource = "custom";

    /// <summary>Matches current PRR identity, where the badge is commonly stored on login.</summary>
    internal const string DefaultSource = CpeUserUserNameSource;
    private readonly ILogger _logger;
    private readonly string _source;
    private readonly string? _customPath;

    /// <summary>Logs a disabled or invalid configured source once when the resolver is created.</summary>
    internal AxonPrrPositionIdentifierResolver(
        ILogger logger,
        string? source = null,
        string? customPath = null)
    {
        _logger = logger.ForContext<AxonPrrPositionIdentifierResolver>();
        // A null, empty or whitespace source falls back to the signed-in username; other values
        // are trimmed but keep their case.
        _source = string.IsNullOrWhiteSpace(source) ? DefaultSource : source.Trim();
        _customPath = SolleVia.Sipy.Runtime.Metadata.PrrPositionIdentifier.NormalizePath(customPath);

        // Custom returns early whether or not the path is valid, so it never also logs the
        // unsupported-source warning.
        if (string.Equals(_source, CustomSource, StringComparison.OrdinalIgnoreCase))
        {
            if (_customPath is null)
            {
                _logger.Warning(
                    "Axon PRR position identifier source is custom, but {VariableName} is missing or invalid",
                    "Sipy:Prr:PositionIdentifierPath");
            }
            return;
        }

        // Source names compare case-insensitively; an unknown source is kept as given and only
        // warned about here, not rejected.
        if (!string.Equals(_source, DefaultSource, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(_source, CpeStationNameSource, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warning(
                "Axon PRR position identifier source {PositionIdentifierSource} is unsupported; PRR position matching is unavailable",
                _source);
        }
    }

    /// <summary>Resolves the current candidate or returns null if the configured path is unavailable.</summary>
    internal string? Resolve(AxonPrrRecord record, string callId)
    {
        ArgumentNullException.ThrowIfNull(record);

        var value = SolleVia.Sipy.Runtime.Metadata.PrrPositionIdentifier.Resolve(
            _source,
            _customPath,
            record.CpeUserName,
            record.CpeStationName,
            record.Metadata);
        // Whitespace-only values count as unavailable, so callers get either a trimmed identifier
        // or null, never blank.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        // Logged at debug on every unresolved call, since a bad configuration was already warned
        // about once at construction.
        _logger.Debug(
            "Axon PRR position identifier is unavailable for call {CallId} using source {PositionIdentifierSource} and path {PositionIdentifierPath}",
            callId,
            _source,
            _customPath);
        return null;
    }
}
