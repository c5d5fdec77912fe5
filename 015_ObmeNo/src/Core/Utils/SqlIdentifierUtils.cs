/*
 * Turns configured object and column names into bracket-quoted SQL identifiers, and quotes string
 * literals, for text that is placed directly into SQL. Quote walks the input once with a shared
 * index. ReadIdentifierPart consumes one component and advances that index, and Quote then expects
 * either a period or the end of the input. Every rejection is an ArgumentException that names the
 * parameter key.
 */
using Quartz;
using System.Text;

namespace ObmeNo.Core.Utils;

/// <summary>
/// Validates database and schema identifiers before they are interpolated into SQL
/// clauses that cannot use parameter placeholders.
/// </summary>
public static class SqlIdentifierUtils
{
    public const int MaxObjectNameParts = 4;
    private const int MaxIdentifierLength = 128;

    /// <summary>
    /// Doubles embedded single quotes; for example, O'Brien becomes 'O''Brien'.
    /// </summary>
    public static string QuoteStringLiteral(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// An unset or blank parameter uses the fallback, which goes through the same validation.
    /// </summary>
    public static string QuoteParam(IJobExecutionContext context, string key, string fallback, int maxParts = MaxObjectNameParts)
        => Quote(QuartzUtils.TrimmedParam(context, key) ?? fallback, key, maxParts);

    /// <summary>Returns a bracket-quoted SQL identifier containing up to <paramref name="maxParts"/> dot-separated name components.</summary>
    public static string Quote(string value, string parameter, int maxParts)
    {
        List<string> parts = new();
        int index = 0;
        while (true)
        {
            // After the first component, a period directly following another period records an
            // empty component, so db..view gives [db]..[view]. A leading or trailing period is
            // still rejected as an empty component.
            if (parts.Count > 0 && index < value.Length && value[index] == '.')
                parts.Add(string.Empty);
            else
                parts.Add($"[{ReadIdentifierPart(value, ref index, parameter).Replace("]", "]]")}]");

            if (index == value.Length)
                break;
            if (value[index] != '.')
                throw InvalidIdentifier(parameter, "Separate name components with periods only.");
            index++;
        }

        // The count includes empty components, so a..b counts as three.
        if (parts.Count > maxParts)
            throw InvalidIdentifier(parameter, maxParts == 1
                ? "Use a single column name."
                : "Use view, schema.view, database.schema.view or server.database.schema.view.");
        return string.Join('.', parts);
    }

    private static string ReadIdentifierPart(string value, ref int position, string parameter)
    {
        string part;
        if (position < value.Length && value[position] == '[')
        {
            StringBuilder builder = new();
            position++;
            while (true)
            {
                if (position == value.Length)
                    throw InvalidIdentifier(parameter, "A bracketed name is missing its closing square bracket.");
                char ch = value[position];
                if (ch != ']')
                    builder.Append(ch);
                else if (position + 1 < value.Length && value[position + 1] == ']')
                    builder.Append(value[++position]);
                else
                    break;
                position++;
            }
            // Steps past the closing bracket, so Quote next sees a period or the end of the input.
            position++;
            part = builder.ToString();
            if (part.Length == 0)
                throw InvalidIdentifier(parameter, "A bracketed name must not be empty.");
            if (part.Any(char.IsControl))
                throw InvalidIdentifier(parameter, "Names must not contain control characters.");
        }
        else
        {
            int start = position;
            while (position < value.Length && value[position] != '.')
                position++;
            part = value[start..position];
            if (part.Length == 0)
                throw InvalidIdentifier(parameter, "A name component is empty. Remove the extra period.");
            // An unbracketed name must start with a letter or underscore; for example, 1abc or
            // my-view fails here, while [my-view] is accepted.
            if (!char.IsLetter(part[0]) && part[0] != '_' || !part.All(c => char.IsLetterOrDigit(c) || c is '_' or '$' or '@' or '#'))
                throw InvalidIdentifier(parameter, "Use letters, digits, underscores, dollar signs, at signs or number signs starting with a letter or underscore, or enclose the name in square brackets.");
        }
        if (part.Length > MaxIdentifierLength)
            throw InvalidIdentifier(parameter, $"Each name component must be {MaxIdentifierLength} characters or fewer.");
        return part;
    }

    private static ArgumentException InvalidIdentifier(string parameter, string reason) => new($"Invalid SQL identifier for {parameter}. {reason}");
}
