using Microsoft.Extensions.Logging;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Resolves the correct parser for incoming location data and executes parsing.
/// </summary>
public class LocationParserResolver
{
    private readonly ILogger<LocationParserResolver> _logger;
    /// <summary>
    /// All reads and writes go under _lock. Registration order sets detection priority, and
    /// duplicate types are allowed, with the first match used.
    /// </summary>
    private readonly List<ILocationParser> _parsers = [];
    private readonly object _lock = new();
    private List<string>? _registeredParserTypesCache;

    public LocationParserResolver(ILogger<LocationParserResolver> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Registers a parser implementation.
    /// </summary>
    public void RegisterParser(ILocationParser parser)
    {
        lock (_lock)
        {
            _parsers.Add(parser);
            // The cached list is invalidated so the next read rebuilds it with the new parser.
            _registeredParserTypesCache = null;
        }

        _logger.LogDebug("Registered parser: {ParserType}", parser.ParserType);
    }

    /// <summary>
    /// Gets a list of registered parser types (cached internally to avoid allocation on every call).
    /// </summary>
    public IReadOnlyList<string> RegisteredParserTypes
    {
        get
        {
            lock (_lock)
            {
                // The same list instance is returned until the next registration; callers see it
                // as read-only.
                return _registeredParserTypesCache ??= _parsers.Select(p => p.ParserType).ToList();
            }
        }
    }

    /// <summary>
    /// Automatically detects and parses location data using the appropriate parser.
    /// </summary>
    public LocationParseResult Parse(string rawData, DateTimeOffset receivedAt)
    {
        ILocationParser[] snapshot;
        lock (_lock)
        {
            if (_parsers.Count == 0)
            {
                _logger.LogError("No parsers registered");
                return LocationParseResult.Failed("No parsers registered");
            }

            // Parsers run on a copy outside the lock, so parsing is never done while the lock is
            // held and registration can go on meanwhile.
            snapshot = _parsers.ToArray();
        }

        foreach (var parser in snapshot)
        {
            // An exception from CanParse or Parse is logged and the next parser is tried, so one
            // faulty parser never blocks the others.
            try
            {
                if (parser.CanParse(rawData))
                {
                    _logger.LogDebug("Auto-detected parser: {ParserType}", parser.ParserType);
                    return parser.Parse(rawData, receivedAt);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Parser {ParserType} threw exception during CanParse check", parser.ParserType);
            }
        }

        var availableParsers = snapshot.Select(p => p.ParserType);
        _logger.LogWarning(
            "No parser could handle the data. Registered parsers: {Parsers}",
            string.Join(", ", availableParsers));

        return LocationParseResult.Failed(
            $"No parser could handle the data format. Tried: {string.Join(", ", availableParsers)}");
    }

    /// <summary>
    /// Parses location data using a specific parser type.
    /// </summary>
    public LocationParseResult Parse(string parserType, string rawData, DateTimeOffset receivedAt)
    {
        ILocationParser? parser;
        lock (_lock)
        {
            parser = _parsers.FirstOrDefault(p =>
                p.ParserType.Equals(parserType, StringComparison.OrdinalIgnoreCase));
        }

        if (parser is null)
        {
            _logger.LogError("Parser not found: {ParserType}. Available: {Available}",
                parserType, string.Join(", ", RegisteredParserTypes));
            return LocationParseResult.Failed($"Parser not found: {parserType}");
        }

        // Parse runs without CanParse, and exceptions from it reach the caller.
        return parser.Parse(rawData, receivedAt);
    }

    /// <summary>
    /// Gets a parser by type, or null if not found.
    /// </summary>
    public ILocationParser? GetParser(string parserType)
    {
        lock (_lock)
        {
            return _parsers.FirstOrDefault(p =>
                p.ParserType.Equals(parserType, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Attempts to detect the parser type from raw data without parsing.
    /// </summary>
    public string? DetectParserType(string rawData)
    {
        ILocationParser[] snapshot;
        lock (_lock)
        {
            snapshot = _parsers.ToArray();
        }

        foreach (var parser in snapshot)
        {
            try
            {
                if (parser.CanParse(rawData))
                    return parser.ParserType;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Parser {ParserType} threw exception during detection", parser.ParserType);
            }
        }

        return null;
    }
}
