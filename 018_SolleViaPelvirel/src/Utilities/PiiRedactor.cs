namespace SolleVia.Pelvirel.Utilities;

/// <summary>
/// Utility class for redacting personally identifiable information (PII) from strings.
/// Reveals first two and last two characters while masking the middle characters.
/// </summary>
public static class PiiRedactor
{
    /// <summary>
    /// Redacts a sensitive string by showing first and last 2 characters, masking the middle.
    /// </summary>
    /// <param name="value">The string to redact. Can be null or empty.</param>
    /// <returns>The redacted string, or the original value if null/empty or length <= 4.</returns>
    /// <example>
    /// <code>
    /// string redacted = PiiRedactor.RedactSensitive("123-45-6789");
    /// // Result: "12*******89"
    /// </code>
    /// </example>
    public static string? RedactSensitive(string? value)
    {
        // A null input stays null and an empty input stays empty, so callers must still handle
        // both.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Don't redact very short strings - just return as-is
        if (value.Length <= 4)
        {
            // Strings of up to four characters come back unmasked, because two prefix and two
            // suffix characters would leave nothing to hide.
            return value;
        }

        // Get first 2 and last 2 characters
        string prefix = value.Substring(0, 2);
        string suffix = value.Substring(value.Length - 2, 2);
        
        // Create masked middle portion
        int midLength = value.Length - 4;
        // The mask keeps the input length, so "123-45-6789" (11 chars) becomes two, seven
        // asterisks and two, which reveals how long the value was.
        string masked = new string('*', midLength);

        return $"{prefix}{masked}{suffix}";
    }

    /// <summary>
    /// Redacts specific fields from a structured string record.
    /// </summary>
    /// <param name="record">The record string to parse and redact.</param>
    /// <param name="delimiter">The delimiter used to split fields.</param>
    /// <param name="fieldsToRedact">Zero-based indices of fields to redact.</param>
    /// <returns>The record with specified fields redacted, or original string if input is null/empty/invalid.</returns>
    /// <example>
    /// <code>
    /// string record = "Field1*Field2*Field3";
    /// string redacted = PiiRedactor.RedactFields(record, '*', 1, 2);
    /// // Result: "Field1*R2*R3" where R2 and R3 are redacted versions
    /// </code>
    /// </example>
    public static string RedactFields(string? record, char delimiter, params int[] fieldsToRedact)
    {
        if (string.IsNullOrEmpty(record))
        {
            // A null record returns an empty string rather than null, unlike RedactSensitive.
            return record ?? string.Empty;
        }

        if (fieldsToRedact == null || fieldsToRedact.Length == 0)
        {
            return record;
        }

        // Split the record into fields
        string[] fields = record.Split(delimiter);

        // Use HashSet for O(1) lookup instead of O(n) when checking if field should be redacted
        var fieldsToRedactSet = new HashSet<int>(fieldsToRedact);

        // Redact specified fields
        for (int i = 0; i < fields.Length; i++)
        {
            // Indices past the last field, negative ones and duplicates are ignored without error.
            if (fieldsToRedactSet.Contains(i))
            {
                // The field count never changes, so positions of later fields stay the same after
                // redaction.
                fields[i] = RedactSensitive(fields[i]) ?? string.Empty;
            }
        }

        // Rejoin with delimiter
        return string.Join(delimiter, fields);
    }
}
