using Newtonsoft.Json.Converters;

namespace ObmeNo.Models.Realtime;

/// <summary>
/// Represents the position/operator station information
/// </summary>
public class Position
{
    private string? _identifier;
    private IReadOnlyList<string>? _identifiersCache;

    public long Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Comma-separated identifiers of the position
    /// </summary>
    public string? Identifier
    {
        get => _identifier;
        set
        {
            _identifier = value;
            // Clearing the cache makes the next read of Identifiers split the new value.
            _identifiersCache = null;
        }
    }

    /// <summary>
    /// The Identifier field split by comma (and trimmed). Empty array when Identifier is null or empty.
    /// Cached on first access and invalidated by Identifier setter.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public IReadOnlyList<string> Identifiers =>
        _identifiersCache ??= string.IsNullOrEmpty(Identifier)
            ? Array.Empty<string>()
            : Identifier.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Extension number for LanguageLine integration
    /// </summary>
    public string? LanguageLineExtension { get; set; }

    public string? PositionMatcher { get; set; }

    public string? StationId { get; set; }

    /// <summary>
    /// Written as the enum name, not its number.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public PositionType? Type { get; set; }
}
