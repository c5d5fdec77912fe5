namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Maps Spillman radio log codes (TenCode / UnitStatus) to responder events. The built-in codes
/// are those the connector variables name; the status.*_codes variables add more. A code added
/// under another status than its built-in one moves to the added status.
/// </summary>
internal sealed class SpillmanStatusCodes
{
    private static readonly string[] BuiltInDispatch = ["ASSGN", "PAGED", "D", "DISP"];
    private static readonly string[] BuiltInEnroute = ["ENRT", "ENROUTE", "ER"];
    private static readonly string[] BuiltInArrived = ["ARRVD", "ARRIVED", "A"];
    private static readonly string[] BuiltInCleared = ["CMPLT", "CLEAR", "CLR"];

    private readonly Dictionary<string, SpillmanResponderStatus> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Code, SpillmanResponderStatus From, SpillmanResponderStatus To)> _remapped = new();

    private SpillmanStatusCodes()
    {
        AddBuiltIn(BuiltInDispatch, SpillmanResponderStatus.Dispatched);
        AddBuiltIn(BuiltInEnroute, SpillmanResponderStatus.Enroute);
        AddBuiltIn(BuiltInArrived, SpillmanResponderStatus.Arrived);
        AddBuiltIn(BuiltInCleared, SpillmanResponderStatus.Cleared);
    }

    /// <summary>Builds the code map from the comma separated additional codes of each status.</summary>
    public static SpillmanStatusCodes Create(string? dispatchCodes, string? enrouteCodes, string? arrivedCodes)
    {
        var codes = new SpillmanStatusCodes();
        codes.AddConfigured(dispatchCodes, SpillmanResponderStatus.Dispatched);
        codes.AddConfigured(enrouteCodes, SpillmanResponderStatus.Enroute);
        codes.AddConfigured(arrivedCodes, SpillmanResponderStatus.Arrived);
        return codes;
    }

    /// <summary>Logs each configured code that took a code away from another status.</summary>
    public void WarnRemappedCodes(ILogger logger, int? connectorId)
    {
        foreach (var (code, from, to) in _remapped)
        {
            logger.Warning("Connector {ConnectorId}: Spillman code {Code} was mapped to {From} and is now mapped to {To}",
                connectorId, code, from, to);
        }
    }

    public SpillmanResponderStatus Classify(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return SpillmanResponderStatus.Unmapped;

        return _codes.TryGetValue(code.Trim(), out var status) ? status : SpillmanResponderStatus.Unmapped;
    }

    /// <summary>Counts, per trimmed code, the non-empty codes that map to no responder event.</summary>
    public Dictionary<string, int> CountUnmapped(IEnumerable<string?> codes)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in codes)
        {
            if (string.IsNullOrWhiteSpace(code) || Classify(code) != SpillmanResponderStatus.Unmapped)
                continue;

            var key = code.Trim();
            counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;
        }
        return counts;
    }

    private void AddBuiltIn(IEnumerable<string> codes, SpillmanResponderStatus status)
    {
        foreach (var code in codes)
            _codes[code] = status;
    }

    private void AddConfigured(string? codes, SpillmanResponderStatus status)
    {
        if (string.IsNullOrWhiteSpace(codes))
            return;

        foreach (var code in codes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (_codes.TryGetValue(code, out var existing) && existing != status)
                _remapped.Add((code, existing, status));
            _codes[code] = status;
        }
    }
}
