using System.Text.RegularExpressions;
using SolleVia.Pelvirel.Models;
using Microsoft.Extensions.Logging;

namespace SolleVia.Pelvirel.Parsing;

/// <summary>
/// Parses LRDI pipe-delimited records.
/// </summary>
public partial class LrdiParser
{
    private readonly ILogger<LrdiParser> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="LrdiParser"/> class.
    /// </summary>
    public LrdiParser(ILogger<LrdiParser> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Parses an LRDI message that may contain multiple records.
    /// </summary>
    /// <param name="rawMessage">Raw message that may contain CRLF-separated records.</param>
    /// <returns>Enumerable of parsed LRDI records.</returns>
    public IEnumerable<LrdiRecord> Parse(string rawMessage)
    {
        if (string.IsNullOrWhiteSpace(rawMessage))
            yield break;

        // One timestamp is shared by every record from the same message, so records split from one
        // packet keep equal ReceivedAt values.
        var receivedAt = DateTime.UtcNow;

        // Split on CRLF (some messages contain multiple records)
        var lines = rawMessage.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            var trimmedLine = line.Trim('\r', '\n', ' ');
            if (string.IsNullOrWhiteSpace(trimmedLine))
                continue;

            LrdiRecord? record;
            try
            {
                record = ParseRecord(trimmedLine, receivedAt);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse LRDI record: {Line}", trimmedLine);
                continue;
            }

            yield return record;
        }
    }

    /// <summary>
    /// Parses a single LRDI pipe-delimited record.
    /// </summary>
    internal LrdiRecord ParseRecord(string line, DateTime receivedAt)
    {
        // Split on pipe character
        // Preserve empty fields - they are significant in LRDI format
        var fields = line.Split('|');

        // Minimum viable record: command + version
        if (fields.Length < 2)
        {
            _logger.LogWarning("LRDI record has fewer than 2 fields: {Line}", line);
            // Return minimal record with unknown command
            return new LrdiRecord
            {
                ReceivedAt = receivedAt,
                RawMessage = line,
                Command = LrdiCommand.Unknown,
                RecordType = RecordType.Unknown
            };
        }

        // Decode HTML numeric character references (&#x28;, &#x29;, etc.) in every field
        for (var i = 0; i < fields.Length; i++)
        {
            fields[i] = DecodeEscapedCharacters(fields[i]);
        }

        // The command sits in the second column, so index 1 is read here and later skipped by
        // every record parser.
        var versionStr = fields[1].Trim();

        // Parse command
        var command = ParseCommand(versionStr);

        // Route to specific parser based on command
        LrdiRecord record;
        switch (command)
        {
            case LrdiCommand.Start:
            case LrdiCommand.Stop:
            case LrdiCommand.Update:
            case LrdiCommand.TextStart:
            case LrdiCommand.TextStop:
                record = ParseCallRecord(fields, receivedAt, line, command, versionStr);
                break;

            case LrdiCommand.ConfStart:
            case LrdiCommand.ConfEnd:
            case LrdiCommand.ConfJoin:
            case LrdiCommand.ConfLeave:
                record = ParseConferenceRecord(fields, receivedAt, line, command, versionStr);
                break;

            case LrdiCommand.TextRecv:
            case LrdiCommand.TextSent:
            case LrdiCommand.TextJoin:
            case LrdiCommand.TextLeave:
                record = ParseTextSessionRecord(fields, receivedAt, line, command, versionStr);
                break;

            case LrdiCommand.LocationUpdate:
                record = ParseLocationUpdateRecord(fields, receivedAt, line, command, versionStr);
                break;

            case LrdiCommand.CallbackNumber:
                record = ParseCallbackNumberRecord(fields, receivedAt, line, command, versionStr);
                break;

            default:
                _logger.LogWarning("Unknown LRDI command: {Command} in line: {Line}", versionStr, line);
                return new LrdiRecord
                {
                    ReceivedAt = receivedAt,
                    RawMessage = line,
                    Command = LrdiCommand.Unknown,
                    RawCommand = versionStr,
                    RecordType = RecordType.Unknown
                };
        }

        return record;
    }

    /// <summary>
    /// Parses a Call record (START, STOP, UPDATE, TEXTSTART, TEXTSTOP).
    /// </summary>
    private LrdiRecord ParseCallRecord(string[] fields, DateTime receivedAt, string rawMessage, LrdiCommand command, string rawCommand)
    {
        // Short records are logged but still built; any missing column reads as null through
        // GetField.
        if (fields.Length < 19)
        {
            _logger.LogWarning("Call record has {Count} fields, expected 19", fields.Length);
        }

        return new LrdiRecord
        {
            ReceivedAt = receivedAt,
            RawMessage = rawMessage,
            Command = command,
            RawCommand = rawCommand,
            RecordType = RecordType.Call,
            PositionId = GetField(fields, 0),
            CallDirection = ParseCallDirection(GetField(fields, 2)),
            SourceGroup = GetField(fields, 3),
            Queue = GetField(fields, 4),
            CalledParty = GetField(fields, 5),
            Ani = GetField(fields, 6),
            Ani2 = GetField(fields, 7),
            CallerName = GetField(fields, 8),
            AliAddress = GetField(fields, 9),
            Latitude = GetField(fields, 10),
            Longitude = GetField(fields, 11),
            Cos = GetField(fields, 12),
            Cof = GetField(fields, 13),
            Esn = GetField(fields, 14),
            SipToLrdiId = GetField(fields, 15),
            UserName = GetField(fields, 16),
            PositionName = GetField(fields, 17),
            ConfId = GetField(fields, 18)
        };
    }

    /// <summary>
    /// Parses a Conference record (CONFSTART, CONFEND, CONFJOIN, CONFLEAVE).
    /// </summary>
    private LrdiRecord ParseConferenceRecord(string[] fields, DateTime receivedAt, string rawMessage, LrdiCommand command, string rawCommand)
    {
        if (fields.Length < 4)
        {
            _logger.LogWarning("Conference record has {Count} fields, expected 4", fields.Length);
        }

        return new LrdiRecord
        {
            ReceivedAt = receivedAt,
            RawMessage = rawMessage,
            Command = command,
            RawCommand = rawCommand,
            RecordType = RecordType.Conference,
            ConfId = GetField(fields, 0),
            SipToLrdiId = GetField(fields, 2),
            PositionId = GetField(fields, 3)
        };
    }

    /// <summary>
    /// Parses a Text Session record (TEXTRECV, TEXTSENT, TEXTJOIN, TEXTLEAVE).
    /// </summary>
    private LrdiRecord ParseTextSessionRecord(string[] fields, DateTime receivedAt, string rawMessage, LrdiCommand command, string rawCommand)
    {
        if (fields.Length < 4)
        {
            _logger.LogWarning("Text session record has {Count} fields, expected 4", fields.Length);
        }

        return new LrdiRecord
        {
            ReceivedAt = receivedAt,
            RawMessage = rawMessage,
            Command = command,
            RawCommand = rawCommand,
            RecordType = RecordType.TextSession,
            PositionId = GetField(fields, 0),
            SipToLrdiId = GetField(fields, 2),
            MessageBody = GetFieldRaw(fields, 3) // Preserve raw for message content
        };
    }

    /// <summary>
    /// Parses a Location Update record (LOCATIONUPDATE).
    /// </summary>
    private LrdiRecord ParseLocationUpdateRecord(string[] fields, DateTime receivedAt, string rawMessage, LrdiCommand command, string rawCommand)
    {
        if (fields.Length < 6)
        {
            _logger.LogWarning("Location update record has {Count} fields, expected 6", fields.Length);
        }

        return new LrdiRecord
        {
            ReceivedAt = receivedAt,
            RawMessage = rawMessage,
            Command = command,
            RawCommand = rawCommand,
            RecordType = RecordType.LocationUpdate,
            PositionId = GetField(fields, 0),
            SipToLrdiId = GetField(fields, 2),
            LocationSource = ParseLocationSource(GetField(fields, 3)),
            LocationType = ParseLocationType(GetField(fields, 4)),
            LocationData = GetFieldRaw(fields, 5) // Preserve raw location data
        };
    }

    /// <summary>
    /// Parses a Callback Number record (CALLBACKNUMBER).
    /// </summary>
    private LrdiRecord ParseCallbackNumberRecord(string[] fields, DateTime receivedAt, string rawMessage, LrdiCommand command, string rawCommand)
    {
        if (fields.Length < 4)
        {
            _logger.LogWarning("Callback number record has {Count} fields, expected 4", fields.Length);
        }

        return new LrdiRecord
        {
            ReceivedAt = receivedAt,
            RawMessage = rawMessage,
            Command = command,
            RawCommand = rawCommand,
            RecordType = RecordType.CallbackNumber,
            SipToLrdiId = GetField(fields, 0),
            NumberSource = ParseNumberSource(GetField(fields, 2)),
            CallbackNumber = GetField(fields, 3)
        };
    }

    /// <summary>
    /// Gets a trimmed field value, or null if empty.
    /// </summary>
    private static string? GetField(string[] fields, int index)
    {
        if (index >= fields.Length)
            return null;

        // Trimmed values that are blank become null, so callers never see an empty or
        // whitespace-only string.
        var value = fields[index]?.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Gets a raw field value (preserving content), or null if empty.
    /// </summary>
    private static string? GetFieldRaw(string[] fields, int index)
    {
        if (index >= fields.Length)
            return null;

        var value = fields[index];
        // Only an empty string becomes null; "  " is returned as is.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Parses LRDI command string into enum.
    /// </summary>
    private static LrdiCommand ParseCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return LrdiCommand.Unknown;

        // Matching is case-insensitive, so "start" and "Start" both give Start.
        return command.ToUpperInvariant() switch
        {
            "START" => LrdiCommand.Start,
            "STOP" => LrdiCommand.Stop,
            "UPDATE" => LrdiCommand.Update,
            "TEXTSTART" => LrdiCommand.TextStart,
            "TEXTSTOP" => LrdiCommand.TextStop,
            "CONFSTART" => LrdiCommand.ConfStart,
            "CONFEND" => LrdiCommand.ConfEnd,
            "CONFJOIN" => LrdiCommand.ConfJoin,
            "CONFLEAVE" => LrdiCommand.ConfLeave,
            "TEXTRECV" => LrdiCommand.TextRecv,
            "TEXTSENT" => LrdiCommand.TextSent,
            "TEXTJOIN" => LrdiCommand.TextJoin,
            "TEXTLEAVE" => LrdiCommand.TextLeave,
            "LOCATIONUPDATE" => LrdiCommand.LocationUpdate,
            "CALLBACKNUMBER" => LrdiCommand.CallbackNumber,
            _ => LrdiCommand.Unknown
        };
    }

    /// <summary>
    /// Parses call direction string into enum.
    /// </summary>
    private static CallDirection ParseCallDirection(string? direction)
    {
        if (string.IsNullOrWhiteSpace(direction))
            return CallDirection.Unknown;

        return direction.ToLowerInvariant() switch
        {
            "in" => CallDirection.In,
            "out" => CallDirection.Out,
            "unknown" => CallDirection.Unknown,
            _ => CallDirection.Unknown
        };
    }

    /// <summary>
    /// Parses location source string into enum.
    /// </summary>
    private static LocationSource ParseLocationSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return LocationSource.Unknown;

        return source.ToUpperInvariant() switch
        {
            "HELD" => LocationSource.Held,
            "ALI" => LocationSource.Ali,
            "RAPIDSOS" => LocationSource.RapidSos,
            _ => LocationSource.Unknown
        };
    }

    /// <summary>
    /// Parses location type string into enum.
    /// </summary>
    private static LocationType ParseLocationType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return LocationType.Unknown;

        return type.ToUpperInvariant() switch
        {
            "COORD" => LocationType.Coord,
            _ => LocationType.Unknown
        };
    }

    /// <summary>
    /// Parses number source string into enum.
    /// </summary>
    private static NumberSource ParseNumberSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return NumberSource.Unknown;

        return source.ToUpperInvariant() switch
        {
            "ALI" => NumberSource.Ali,
            "ADR" => NumberSource.Adr,
            _ => NumberSource.Unknown
        };
    }

    /// <summary>
    /// Decodes HTML numeric character references (&amp;#x28; → '(', etc.) in LRDI fields.
    /// </summary>
    [GeneratedRegex(@"&#x([0-9A-F]+);", RegexOptions.IgnoreCase)]
    private static partial Regex EscapeSequenceRegex();

    private static string DecodeEscapedCharacters(string input)
    {
        // Fields without "&#x" skip the regex entirely.
        if (string.IsNullOrEmpty(input) || !input.Contains("&#x"))
            return input;

        return EscapeSequenceRegex().Replace(input, match =>
        {
            // A reference whose hex value fits an int but exceeds 0xFFFF is cast to char and keeps
            // only the low 16 bits, so "&#x10041;" becomes 'A'.
            return int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, null, out var hex)
                ? ((char)hex).ToString()
                : match.Value;
        });
    }
}
