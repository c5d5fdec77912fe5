namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Represents a field mapping for fixed-width text parsing.
/// Maps character positions to semantic location fields.
/// </summary>
public class FixedWidthFieldMapping
{
    /// <summary>
    /// Semantic field type: Station, ANI, PositionId, HouseNumber, Address, City, State,
    /// Latitude, Longitude, Coordinates, or other specified names.
    /// </summary>
    public string FieldType { get; set; } = string.Empty;

    /// <summary>
    /// 1-based starting position in the fixed-width record (inclusive).
    /// </summary>
    public int StartPosition { get; set; }

    /// <summary>
    /// 1-based ending position in the fixed-width record (inclusive).
    /// When zero or less, the field length defaults to 1.
    /// </summary>
    public int EndPosition { get; set; }

    /// <summary>
    /// Gets the zero-based starting index for substring extraction.
    /// </summary>
    internal int ZeroBasedStart => StartPosition - 1;

    /// <summary>
    /// Gets the length of the field in characters.
    /// </summary>
    internal int Length => EndPosition > 0 ? EndPosition - StartPosition + 1 : 1;

    /// <summary>
    /// Validates that the mapping configuration is consistent and usable.
    /// </summary>
    /// <returns><c>true</c> if the mapping is valid; otherwise, <c>false</c>.</returns>
    public bool IsValid()
    {
        if (string.IsNullOrWhiteSpace(FieldType))
        {
            return false;
        }

        if (StartPosition < 1)
        {
            return false;
        }

        // A zero or negative end means a single-character field, so only a positive end smaller
        // than the start is rejected.
        if (EndPosition > 0 && EndPosition < StartPosition)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Parses a position specification string into field positions.
    /// </summary>
    /// <param name="fieldType">Semantic field type name.</param>
    /// <param name="positionSpec">Position spec as "start-end" or "start".</param>
    /// <returns>A new field mapping populated from the spec.</returns>
    public static FixedWidthFieldMapping FromPositionSpec(string fieldType, string positionSpec)
    {
        var mapping = new FixedWidthFieldMapping { FieldType = fieldType };

        // Only the first '-' splits the spec, so a negative start like "-3" leaves StartPosition
        // at 0. Parts that fail to parse stay 0, and IsValid then rejects the mapping.
        if (positionSpec.Contains('-'))
        {
            var parts = positionSpec.Split('-', 2);
            if (int.TryParse(parts[0], out var start))
            {
                mapping.StartPosition = start;
            }

            if (parts.Length > 1 && int.TryParse(parts[1], out var end))
            {
                mapping.EndPosition = end;
            }
        }
        else
        {
            // A single position such as "7" becomes a one-character field, 7-7.
            if (int.TryParse(positionSpec, out var position))
            {
                mapping.StartPosition = position;
                mapping.EndPosition = position;
            }
        }

        return mapping;
    }
}
