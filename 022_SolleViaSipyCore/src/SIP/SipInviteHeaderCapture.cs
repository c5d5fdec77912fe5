/*
 * Builds, from a configured list of header names, a filter that pulls those headers' values out of
 * a raw SIP INVITE message. Create normalizes the list, returns null when nothing is left, and
 * throws when there are more than 32 names or a name has non-token characters. Capture walks the
 * message line by line up to the first empty line and matches header names case-insensitively.
 * Only the first occurrence of each header counts.
 */
using SolleVia.Sipy.Core.Options;

namespace SolleVia.Sipy.Core.SIP;

internal sealed class SipInviteHeaderCapture
{
    /// <summary>
    /// Shared empty result for when nothing matches. It still compares keys case-insensitively,
    /// like a filled result.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly string[] _names;

    private SipInviteHeaderCapture(string[] names) => _names = names;

    public static SipInviteHeaderCapture? Create(IEnumerable<string>? configuredNames, string source = nameof(SipOptions.CaptureInviteHeaders))
    {
        // Nulls are dropped and names trimmed, so [" X-Foo ", "x-foo", ""] becomes just "X-Foo",
        // and the first spelling wins.
        var names = (configuredNames ?? [])
            .Where(name => name is not null)
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty list yields null, not an instance.
        if (names.Length == 0)
            return null;
        if (names.Length > 32)
        {
            throw new InvalidOperationException(
                $"{source} lists {names.Length} headers; at most 32 are allowed.");
        }

        var invalid = names.Where(name => !IsToken(name)).ToArray();
        if (invalid.Length > 0)
        {
            throw new InvalidOperationException(
                $"{source} entries must be SIP header names (RFC 3261 token characters): {string.Join(", ", invalid)}");
        }

        return new SipInviteHeaderCapture(names);
    }

    public IReadOnlyDictionary<string, string> Capture(string? rawMessage)
    {
        if (string.IsNullOrEmpty(rawMessage))
            return NoHeaders;

        Dictionary<string, string>? selected = null;
        HashSet<string>? seen = null;
        var source = rawMessage.AsSpan();
        var start = 0;
        while (start < source.Length)
        {
            SipRawHeaders.ReadLine(source, start, out var line, out var next);
            if (line.IsEmpty)
                break;
            // Lines starting with a space or tab continue an earlier header, so they are stepped
            // over rather than read as a header name.
            var continuation = line[0] is ' ' or '\t';
            if (!continuation)
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && FindName(line[..colon].TrimEnd()) is { } name)
                {
                    var complete = SipRawHeaders.TryReadValue(source, line, colon, ref next, 1024, out var value);
                    // The name is marked seen even when its value is incomplete or empty, so a
                    // later duplicate of that header is never taken instead.
                    if ((seen ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(name) && complete && value.Length > 0)
                        (selected ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)).Add(name, value);
                }
                start = next;
            }
            else
                start = next;
        }

        return selected is { Count: > 0 } ? selected : NoHeaders;
    }

    /// <summary>
    /// Returns the configured spelling, so "x-foo" in a message is stored under the key "X-Foo".
    /// </summary>
    private string? FindName(ReadOnlySpan<char> headerName)
    {
        for (var i = 0; i < _names.Length; i++)
        {
            if (headerName.Equals(_names[i], StringComparison.OrdinalIgnoreCase))
                return _names[i];
        }

        return null;
    }

    private static bool IsToken(string name)
    {
        // Only ASCII letters, digits and these marks pass, so "X-Foo" is accepted and "X Foo"
        // fails on the space.
        const string punctuation = "-.!%*_+`'~";
        foreach (var character in name)
        {
            if (!char.IsAsciiLetterOrDigit(character) && punctuation.IndexOf(character) < 0)
                return false;
        }

        return true;
    }
}
