/*
 * Turns a radio-call metadata protobuf message into records for System.Text.Json output, checking
 * bounds along the way. FromProto throws InvalidDataException when the schema version is
 * unsupported, the patch has more than 255 members, GPS latitude and longitude are not paired, a
 * coordinate is out of range, or a text field is too long. FromProtoOrDrop catches that exception,
 * logs a warning and returns null instead. Text turns empty strings into null, and the records'
 * WhenWritingNull attributes then leave those fields out of the JSON. IsDuplicatedExtension lets a
 * caller recognise a "radioCall" extension key when the typed RadioCall field is already set.
 */
using SolleVia.Capture.Delivery.Grpc;

namespace ObmeNo.Capture;

internal static class RadioCallMetadataProjection
{
    /// <summary>
    /// The comparison is ordinal, so "RadioCall" or "radiocall" does not match this key.
    /// </summary>
    private const string LegacyExtensionKey = "radioCall";

    /// <summary>
    /// This returns true only when both conditions hold; with no typed RadioCall field, even the
    /// "radioCall" key is not reported as a duplicate.
    /// </summary>
    internal static bool IsDuplicatedExtension(RecordingMetadataProto metadata, string key)
    {
        return metadata.RadioCall is not null
            && string.Equals(key, LegacyExtensionKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only InvalidDataException is caught, so any other exception still reaches the caller. A null
    /// source gives null without a log entry. A null logger drops the rejection silently.
    /// </summary>
    internal static RadioCallMetadata? FromProtoOrDrop(
        RadioCallMetadataProto? source,
        string recordingId,
        Serilog.ILogger? logger)
    {
        try
        {
            return FromProto(source);
        }
        catch (InvalidDataException rejection)
        {
            logger?.Warning(
                "Recording {RecordingId}: radio call metadata rejected ({Reason}); delivering audio without it",
                recordingId,
                rejection.Message);
            return null;
        }
    }

    /// <summary>
    /// A check inside Text or Coordinate can throw partway through building the record, so a partly
    /// built result is never returned.
    /// </summary>
    internal static RadioCallMetadata? FromProto(RadioCallMetadataProto? source)
    {
        if (source is null)
        {
            return null;
        }

        // Only version 1 is accepted; any other value, including 0, is rejected.
        if (source.SchemaVersion != 1)
        {
            throw new InvalidDataException("Unsupported radio call metadata version.");
        }

        // When Patch is null the lifted comparison is false, so a missing patch passes. Exactly
        // 255 members is allowed and 256 throws.
        if (source.Patch?.Members.Count > 255)
        {
            throw new InvalidDataException("Radio patch membership exceeds the transport bound.");
        }

        // If both presence flags are false the check passes, and the result is a RadioGps with
        // both coordinates null. Only a single coordinate on its own is rejected.
        if (source.Gps is { } gps && gps.HasLatitude != gps.HasLongitude)
        {
            throw new InvalidDataException("Radio GPS coordinates must be paired.");
        }

        // Emergency stays null unless its presence flag is set, so an explicit false is kept apart
        // from an absent value. Latitude is bounded to 90 and longitude to 180. The raw GPS text
        // may be up to 2048 characters, while other text defaults to 256.
        return new(
            source.SchemaVersion,
            source.HasEmergency ? source.Emergency : null,
            Identity(source.Caller),
            Identity(source.Callee),
            Identity(source.Talker),
            Text(source.CallerAlias),
            Text(source.TalkerClass),
            Text(source.DeviceId),
            Text(source.CallType),
            Text(source.InterconnectCallerNumber),
            source.Gps is { } radioGps
                ? new(
                    radioGps.HasLatitude
                        ? Coordinate(radioGps.Latitude, 90)
                        : null,
                    radioGps.HasLongitude
                        ? Coordinate(radioGps.Longitude, 180)
                        : null,
                    Text(radioGps.Raw, 2048))
                : null,
            source.Patch is null
                ? null
                : new(
                    Text(source.Patch.Kind),
                    Text(source.Patch.Said),
                    Text(source.Patch.Number),
                    source.Patch.Members.Select(member => new RadioPatchMember(
                            Text(member.Kind),
                            Text(member.TalkgroupId),
                            Identity(member.User)))
                        .ToArray()))
        {
            // These init properties are assigned after the positional constructor runs. The alias
            // sources are capped at 64 characters.
            CallerAliasSource = Text(source.CallerAliasSource, bounded: 64),
            TalkerAlias = Text(source.TalkerAlias),
            TalkerAliasSource = Text(source.TalkerAliasSource, bounded: 64),
            CallerAliasObservation = Observation(source.CallerAliasObservation),
            TalkerAliasObservation = Observation(source.TalkerAliasObservation),
            UnboundAliasObservation = Observation(source.UnboundAliasObservation)
        };
    }

    /// <summary>
    /// Only a null message gives null. An identity whose four fields are all empty still becomes a
    /// RadioIdentity, with every member set to null.
    /// </summary>
    private static RadioIdentity? Identity(RadioIdentityProto? source)
    {
        return source is null
            ? null
            : new RadioIdentity(
                Text(source.Region),
                Text(source.Agency),
                Text(source.User),
                Text(source.Network));
    }

    /// <summary>
    /// When HasIdentityKey is set but the key is empty, Text returns null and the ?? turns it back
    /// into "". That keeps a present-but-empty key apart from an absent one, and it is still
    /// written to JSON. The Value field is capped at 8 characters and the key at 18.
    /// </summary>
    private static RadioAliasObservation? Observation(RadioAliasObservationProto? source)
    {
        return source is null
            ? null
            : new RadioAliasObservation(
                Text(source.Value, bounded: 8),
                Text(source.Source, bounded: 64),
                source.HasIdentityKey ? Text(source.IdentityKey, bounded: 18) ?? string.Empty : null,
                Text(source.At, bounded: 64),
                Text(source.TimestampSource, bounded: 64));
    }

    /// <summary>
    /// Length is checked before emptiness, and the bound is inclusive: with the default 256, a
    /// 256-character value passes and a 257-character value throws. Value must not be null.
    /// </summary>
    private static string? Text(string value, int bounded = 256)
    {
        if (value.Length > bounded)
        {
            throw new InvalidDataException("Radio call metadata text exceeds the transport bound.");
        }

        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// NaN and infinities fail IsFinite. The bound is inclusive, so for latitude 90 passes and 90.5
    /// throws. A valid value is returned unchanged.
    /// </summary>
    private static double Coordinate(double value, double maximum)
    {
        if (!double.IsFinite(value) || Math.Abs(value) > maximum)
        {
            throw new InvalidDataException("Radio GPS coordinate is invalid.");
        }

        return value;
    }
}

/// <summary>
/// Every nullable member is left out of the JSON when it is null. SchemaVersion has no such
/// attribute, so it is always written.
/// </summary>
internal sealed record RadioCallMetadata(
    int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] bool? Emergency,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] RadioIdentity? Caller,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] RadioIdentity? Callee,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] RadioIdentity? Talker,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? CallerAlias,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? TalkerClass,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? DeviceId,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? CallType,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? InterconnectCallerNumber,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] RadioGps? Gps,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] RadioPatch? Patch)
{
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? CallerAliasSource { get; init; }
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? TalkerAlias { get; init; }
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? TalkerAliasSource { get; init; }
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public RadioAliasObservation? CallerAliasObservation { get; init; }
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public RadioAliasObservation? TalkerAliasObservation { get; init; }
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public RadioAliasObservation? UnboundAliasObservation { get; init; }
}

/// <summary>
/// Each member is omitted from JSON when it is null. An empty IdentityKey is "" rather than null,
/// so it is still written.
/// </summary>
internal sealed record RadioAliasObservation(
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Value,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Source,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? IdentityKey,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? At,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? TimestampSource);
