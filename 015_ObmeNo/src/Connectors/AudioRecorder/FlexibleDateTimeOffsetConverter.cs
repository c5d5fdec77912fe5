using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeNo.Connectors.AudioRecorder
{
    /// <summary>
    /// Reads a nullable DateTimeOffset from a JSON string in any format DateTimeOffset parses, or
    /// from a number of Unix milliseconds; null, empty and unparsable values read as null.
    /// </summary>
    public class FlexibleDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
    {
        public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    var text = reader.GetString();
                    return !string.IsNullOrWhiteSpace(text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
                        ? parsed
                        : null;
                case JsonTokenType.Number:
                    return reader.TryGetInt64(out var unixMilliseconds) ? DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds) : null;
                default:
                    reader.Skip();
                    return null;
            }
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
        {
            if (value.HasValue)
                writer.WriteStringValue(value.Value);
            else
                writer.WriteNullValue();
        }
    }
}
