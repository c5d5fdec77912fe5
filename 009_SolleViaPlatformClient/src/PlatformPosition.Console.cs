/*
 * Describes a position whose comma-separated Identifier string is split on demand into a list of
 * identifiers.
 */
using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient;

public sealed class PlatformPosition
{
    private string _identifier;
    private IReadOnlyList<string> _identifiers;

    public long Id { get; init; }

    public string Name { get; init; }

    public string Identifier
    {
        get => _identifier;
        init => _identifier = value;
    }

    /// <summary>
    /// Split once and cached on first read, trimming parts and dropping empty ones, so " A, ,B"
    /// yields [A, B] and a blank Identifier yields an empty list; left out of JSON.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Identifiers => _identifiers ??= string.IsNullOrWhiteSpace(_identifier)
        ? Array.Empty<string>()
        : _identifier.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    public string LanguageLineExtension { get; init; }

    public string PositionMatcher { get; init; }

    public string StationId { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter<PlatformPositionType>))]
    public PlatformPositionType? Type { get; init; }
}
