/*
 * Parses a block's bytes as Latin-1 "Name: value" lines into a case-insensitive map and records
 * the first header name. A CR before each LF is stripped, and names and values are trimmed. A line
 * without a colon can still be the first name but stores no value. Duplicate names keep their
 * first value, and a block with no named line gives null.
 */
using System.Text;

namespace SolleVia.Viper;

internal sealed class ViperAmiBlock
{
    private readonly Dictionary<string, string> _headers;

    private ViperAmiBlock(string firstHeader, Dictionary<string, string> headers)
    {
        FirstHeader = firstHeader;
        _headers = headers;
    }

    public string FirstHeader { get; }
    /// <summary>
    /// Empty values read as null.
    /// </summary>
    public string? this[string name] => _headers.TryGetValue(name, out var value) && value.Length > 0 ? value : null;

    public static ViperAmiBlock? Parse(ReadOnlySpan<byte> bytes)
    {
        var text = Encoding.Latin1.GetString(bytes);
        string? firstHeader = null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0)
                continue;

            var separator = line.IndexOf(':');
            var name = (separator < 0 ? line : line[..separator]).Trim();
            if (name.Length == 0)
                continue;

            firstHeader ??= name;
            if (separator >= 0)
                headers.TryAdd(name, line[(separator + 1)..].Trim());
        }

        return firstHeader is null ? null : new ViperAmiBlock(firstHeader, headers);
    }
}
