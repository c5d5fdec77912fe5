namespace ObmeNo.Core.Connections;

/// <summary>
/// Makes a value that arrives in a request fit for a log line: control characters such as line
/// breaks become '?', so a caller cannot forge log lines, and a long value is cut.
/// </summary>
public static class LogSafe
{
    private const int MaxLength = 128;

    public static string? Value(string? value)
    {
        if (value is null)
            return null;

        var text = value.Length > MaxLength ? value[..MaxLength] + "..." : value;
        return string.Create(text.Length, text, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
                span[i] = char.IsControl(source[i]) ? '?' : source[i];
        });
    }
}
