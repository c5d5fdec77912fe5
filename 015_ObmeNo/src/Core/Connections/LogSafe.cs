namespace ObmeNo.Core.Connections;

/// <summary>
/// Neutralizes a caller-supplied value before it reaches the log. Structured logging keeps the
/// message template separate from its arguments, but a control character inside an argument can
/// still break the line framing of plain-text log consumers (S2-SEC-02).
/// </summary>
internal static class LogSafe
{
    // Logged length of a caller-supplied value. Kind identifiers are short by design; the cap exists
    // to bound what a hostile or malformed payload can place in the console/file sink.
    private const int MaxLength = 200;

    public static string? Value(string? value)
    {
        if (value is null)
        {
            return null;
        }

        // CR and LF are removed outright rather than replaced, so a value can never start a new
        // log line.
        var trimmed = value.Replace("\r", string.Empty).Replace("\n", string.Empty);
        var sanitized = string.Create(trimmed.Length, trimmed, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                // Every other control character becomes one replacement character, so the length
                // is unchanged and the span fits exactly.
                span[i] = char.IsControl(source[i]) ? '�' : source[i];
            }
        });

        // The cap applies after sanitizing. A 250-character value logs as its first 200 characters
        // plus an ellipsis, 201 in all.
        return sanitized.Length <= MaxLength ? sanitized : sanitized[..MaxLength] + "…";
    }
}
