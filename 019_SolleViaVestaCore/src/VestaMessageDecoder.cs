/*
 * Turns one message body into a VestaMessage and gives hex SHA-256 identifiers for raw bodies and
 * decoded content. Decode works on a copy of the body in which the length prefixes of embedded
 * call-id references are zeroed. From that copy it takes printable ASCII runs and regex matches
 * for call and incident ids. It reads an event code and an action byte from the raw body and
 * searches it for one date-time structure. The decoded fields are serialized to JSON and hashed to
 * form SemanticId.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolleVia.Vesta.Core;

internal static partial class VestaMessageDecoder
{
    /// <summary>
    /// Gives source time minus capture time, only for the listed kinds and only when the timestamp
    /// has a UTC value.
    /// </summary>
    internal static TimeSpan? TimingOffset(VestaMessage message)
        => message.Kind is VestaEventKind.Created or VestaEventKind.Ali or VestaEventKind.Queued
            or VestaEventKind.Dequeued or VestaEventKind.Information
            && message.Timestamp.Utc is { } t ? t - message.CapturedAt : null;

    /// <summary>
    /// Duration makes the limit work both ways: a source time 7 minutes before or after capture
    /// returns true.
    /// </summary>
    internal static bool HasUnverifiedAbsoluteTime(VestaMessage message)
        => TimingOffset(message) is { } offset && offset.Duration() > TimeSpan.FromMinutes(5);

    /// <summary>
    /// Matches 22 letters, digits, '_' or '-' followed by two dots, or 15 to 30 digits, '@' and a
    /// dotted quad, either optionally followed by '-ACDA', three digits, '-' and up to 10 digits.
    /// </summary>
    [GeneratedRegex(@"(?:[A-Za-z0-9_-]{22}\.\.|[0-9]{15,30}@(?:[0-9]{1,3}\.){3}[0-9]{1,3})(?:-ACDA\d{3}-\d{1,10})?", RegexOptions.CultureInvariant)]
    private static partial Regex CallIds();

    /// <summary>
    /// Captures exactly 32 hex digits after '!'; the lookahead rejects longer hex runs.
    /// </summary>
    [GeneratedRegex(@"!([0-9a-fA-F]{32})(?![0-9a-fA-F])", RegexOptions.CultureInvariant)]
    private static partial Regex IncidentIds();

    /// <summary>
    /// Anchored: the whole string must be two capitals, '-' or '_', then 1 to 125 letters, digits,
    /// '_' or '-'.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{2}[-_][A-Za-z0-9_-]{1,125}$", RegexOptions.CultureInvariant)]
    private static partial Regex QueueName();

    public static VestaMessage Decode(VestaDecoderOptions options, VestaStream stream, byte[] body, string eventId, IReadOnlyList<ReadOnlyMemory<byte>> frames, DateTimeOffset capturedAt, bool partial)
    {
        var normalized = NormalizeRecordReferences(body);
        var latin1Text = Encoding.Latin1.GetString(normalized.Bytes);
        var strings = PrintableStrings(normalized.Bytes);
        // Latin-1 maps each byte to one char, so match indexes equal byte offsets, and the
        // reference index set depends on that.
        var callMatches = CallIds().Matches(latin1Text).Cast<Match>().ToArray();
        // The primary call id is the first match that neither starts an embedded reference nor
        // follows '!' or '/'; every other distinct match goes to relatedIds.
        var callIdMatch = callMatches.FirstOrDefault(m =>
            !normalized.ReferenceIndexes.Contains(m.Index)
            && (m.Index == 0 || latin1Text[m.Index - 1] is not ('!' or '/')));
        var callId = callIdMatch?.Value;
        var relatedIds = callMatches.Select(m => m.Value).Where(value => value != callId).Distinct().ToArray();
        // Read big-endian from the raw body; bodies shorter than two bytes give code 0 and so
        // Unknown.
        var code = body.Length < 2 ? (ushort)0 : BinaryPrimitives.ReadUInt16BigEndian(body);
        byte? action = code is 10269 or 10525 && body.Length > 4 ? body[4] : null;
        var kind = code switch
        {
            3596 or 3621 or 3852 or 6158 or 32920 or 32922 => VestaEventKind.Ali,
            10269 or 10525 => action switch
            {
                19 => VestaEventKind.Created,
                2 or 3 or 4 => VestaEventKind.Information,
                111 => VestaEventKind.Queued,
                112 => VestaEventKind.Dequeued,
                13 => VestaEventKind.Answered,
                7 => VestaEventKind.Connected,
                16 => VestaEventKind.Released,
                9 => VestaEventKind.Held,
                10 => VestaEventKind.Resumed,
                30 => VestaEventKind.OutboundDial,
                20 => VestaEventKind.Transfer,
                29 => VestaEventKind.ConsultStarted,
                31 => VestaEventKind.ConsultCompleted,
                105 => VestaEventKind.Monitoring,
                _ => VestaEventKind.Unknown,
            },
            _ => VestaEventKind.Unknown,
        };
        // The first printable run of 10 to 12 digits becomes ani, and the first run of exactly 4
        // digits becomes position.
        var ani = strings.FirstOrDefault(s => s.Length is >= 10 and <= 12 && s.All(char.IsAsciiDigit));
        var position = strings.FirstOrDefault(s => s.Length == 4 && s.All(char.IsAsciiDigit));
        var incidentValues = IncidentIds().Matches(latin1Text)
            .Select(m => m.Groups[1].Value.ToLowerInvariant())
            .Distinct()
            .ToArray();
        var queue = strings.FirstOrDefault(s => QueueName().IsMatch(s));
        // Position fills two arguments: the first for Answered or Information, the second only for
        // Information.
        var message = new VestaMessage(
            options.SourceId,
            stream,
            eventId,
            code,
            action,
            kind,
            callId,
            relatedIds,
            incidentValues,
            strings,
            queue,
            kind is VestaEventKind.Answered or VestaEventKind.Information ? position : null,
            kind == VestaEventKind.Information ? position : null,
            ani,
            Timestamp(body, options.SourceTimeZone),
            capturedAt.ToUniversalTime(),
            kind == VestaEventKind.Ali ? VestaAliParser.Parse(strings, options.SourceTimeZone) : null,
            body,
            frames,
            partial);
        // Capture time, event id, raw body, frames and the partial flag are left out, so equal
        // decoded content gives an equal SemanticId whenever it is captured.
        var projection = new
        {
            message.SourceId,
            stream.Direction,
            message.MessageClass,
            message.Code,
            message.Kind,
            message.CallId,
            message.RelatedCallIds,
            message.IncidentIds,
            message.Strings,
            message.Queue,
            message.Position,
            message.Trunk,
            message.Ani,
            message.Timestamp,
            message.Ali?.RawText,
        };
        var json = JsonSerializer.Serialize(projection);
        return message with { SemanticId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))) };
    }

    internal static string EventId(VestaDecoderOptions options, VestaStream stream, ReadOnlySpan<byte> body)
    {
        // Source id and direction are hashed ahead of the body, so one body seen in two directions
        // gets two ids.
        var prefix = Encoding.UTF8.GetBytes(options.SourceId + ":" + stream.Direction + ":");
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        sha.AppendData(prefix);
        sha.AppendData(body);
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    private static (byte[] Bytes, HashSet<int> ReferenceIndexes) NormalizeRecordReferences(byte[] body)
    {
        // Edits go to a copy; the code, the timestamp and the stored body still come from the raw
        // bytes.
        var bytes = (byte[])body.Clone();
        var referenceIndexes = new HashSet<int>();
        var start = 0;
        // Running i one past the end closes the final printable run.
        for (var i = 0; i <= body.Length; i++)
        {
            if (i < body.Length && body[i] is >= 32 and <= 126)
            {
                continue;
            }
            var length = i - start;
            // A reference is a printable run whose first byte, or the non-printable byte before
            // it, equals the value length plus one; a run starting with byte 32 followed by 31
            // characters qualifies with those 31 as value.
            var length8 = length > 3 && body[start] == length;
            var length16 = length > 2 && start > 0 && body[start - 1] == length + 1;
            var length16Start = start - 1;
            var referenceStart = length8 ? start : length16 ? length16Start : -1;
            if (referenceStart >= 0)
            {
                var value = Encoding.ASCII.GetString(body, referenceStart + 1, i - referenceStart - 1);
                var match = CallIds().Match(value);
                // Accepted only if a call id matches at the start and the rest is '-' followed by
                // one or more digits.
                if (match.Success && match.Index == 0 && value.AsSpan(match.Length) is { Length: > 1 } suffix && suffix[0] == '-' && suffix[1..].IndexOfAnyExceptInRange('0', '9') < 0)
                {
                    // Zeroing the prefix splits it from the text, so the value becomes its own
                    // string and its own match at the recorded index.
                    bytes[referenceStart] = 0;
                    referenceIndexes.Add(referenceStart + 1);
                }
            }
            start = i + 1;
        }
        return (bytes, referenceIndexes);
    }

    internal static string[] PrintableStrings(ReadOnlySpan<byte> body)
    {
        var values = new List<string>();
        var start = 0;
        for (var i = 0; i <= body.Length; i++)
        {
            if (i < body.Length && body[i] is >= 32 and <= 126)
            {
                continue;
            }
            // Runs shorter than 3 are dropped: bytes 'A','B',0,'C','D','E' give only "CDE".
            if (i - start >= 3)
            {
                var value = Encoding.ASCII.GetString(body[start..i]);
                values.Add(value);
            }
            start = i + 1;
        }
        return [.. values];
    }

    private static ushort UInt16At(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);

    private static VestaTimestamp Timestamp(ReadOnlySpan<byte> body, TimeZoneInfo zone)
    {
        var matches = new HashSet<DateTime>();
        var unrecognized = false;
        // Slides a 16-byte window across every offset, reading eight little-endian fields in
        // Windows SYSTEMTIME order: year, month, weekday, day, hour, minute, second, millisecond.
        for (var offset = 0; offset + 16 <= body.Length; offset++)
        {
            var systemTime = body.Slice(offset, 16);
            var year = UInt16At(systemTime, 0);
            var month = UInt16At(systemTime, 2);
            var day = UInt16At(systemTime, 6);
            var hour = UInt16At(systemTime, 8);
            var minute = UInt16At(systemTime, 10);
            var second = UInt16At(systemTime, 12);
            var millisecond = UInt16At(systemTime, 14);
            if (year < 1601 || year > 9999 || month is < 1 or > 12 || day is < 1 or > 31)
            {
                continue;
            }
            if (hour > 23 || minute > 59 || second > 59 || millisecond > 999)
            {
                continue;
            }
            try
            {
                var local = new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Unspecified);
                // Windows that name the wrong weekday, or a day the month lacks such as 31 April,
                // count as near misses and not as matches.
                if ((int)local.DayOfWeek != UInt16At(systemTime, 4))
                {
                    unrecognized = true;
                    continue;
                }
                matches.Add(local);
            }
            catch (ArgumentOutOfRangeException)
            {
                unrecognized = true;
            }
        }
        // With no match the result is Unrecognized only if a near miss was seen; otherwise it is
        // Valid with no time.
        if (matches.Count == 0)
        {
            return new VestaTimestamp(null, null, unrecognized ? VestaTimeQuality.Unrecognized : VestaTimeQuality.Valid, zone.Id);
        }
        // The set holds distinct times, so one time found at several offsets is still a single
        // match.
        if (matches.Count != 1)
        {
            return new VestaTimestamp(null, null, VestaTimeQuality.Ambiguous, zone.Id);
        }
        var only = matches.Single();
        // Local times skipped or repeated by a zone transition keep the local value but get no
        // UTC.
        if (zone.IsInvalidTime(only))
        {
            return new VestaTimestamp(only, null, VestaTimeQuality.Invalid, zone.Id);
        }
        if (zone.IsAmbiguousTime(only))
        {
            return new VestaTimestamp(only, null, VestaTimeQuality.Ambiguous, zone.Id);
        }
        try
        {
            // UTC is produced only here, from the zone's offset for that local time; a conversion
            // that throws is reported as Invalid.
            return new VestaTimestamp(only, new DateTimeOffset(only, zone.GetUtcOffset(only)).ToUniversalTime(), VestaTimeQuality.Valid, zone.Id);
        }
        catch (ArgumentException)
        {
            return new VestaTimestamp(only, null, VestaTimeQuality.Invalid, zone.Id);
        }
    }
}

/// <summary>A source timestamp. UTC is present only when its UTC offset is proven, not guessed.</summary>
public sealed record VestaTimestamp(DateTime? LocalTime, DateTimeOffset? Utc, VestaTimeQuality Quality, string TimeZoneId);
