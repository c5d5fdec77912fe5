/*
 * Defines the exception thrown for failed platform requests, string constants for call line type
 * values, methods and reasons, and call, participant and dialog enums whose JSON names are
 * remapped where they differ from the member names. PlatformTakeoverErrorCode reads a takeover
 * failure body and returns its code only when the code belongs to a fixed set. Project then builds
 * a small JSON body that carries only that code.
 */
using System.Buffers;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient;

public sealed class PlatformRequestException : HttpRequestException
{
    /// <summary>
    /// The message gives the HTTP verb, the path and the numeric status. For example, a failed POST
    /// with 409 produces "... POST /x failed with HTTP 409."
    /// </summary>
    internal PlatformRequestException(HttpMethod method, string path, HttpStatusCode statusCode)
        : base(
            $"SolleVia platform request {method.Method} {path} failed " +
            $"with HTTP {(int)statusCode}.",
            inner: null,
            statusCode)
    {
        Method = method;
        Path = path;
    }

    public HttpMethod Method { get; }

    public string Path { get; }
}

/// <summary>
/// These are plain string constants rather than an enum, so values outside this set can still be
/// carried as strings.
/// </summary>
public static class PlatformCallLineTypeValues
{
    public const string Emergency = "911";
    public const string Admin = "ADMIN";
    public const string Unknown = "UNKNOWN";
}

public static class PlatformCallLineTypeMethods
{
    public const string Disabled = "DISABLED";
    public const string Regex = "REGEX";
}

public static class PlatformCallLineTypeReasons
{
    public const string Disabled = "DISABLED";
    public const string Matched = "MATCHED";
    public const string Conflict = "CONFLICT";
    public const string NoMatch = "NO_MATCH";
    public const string MissingInput = "MISSING_INPUT";
    public const string AmbiguousInput = "AMBIGUOUS_INPUT";
    public const string Timeout = "TIMEOUT";
    public const string InputTooLong = "INPUT_TOO_LONG";
}

/// <summary>
/// Members marked with JsonStringEnumMemberName use the platform's wire name; for example, Active
/// is written as CONNECTED and Abandoned as MISSED.
/// </summary>
public enum PlatformCallStatus
{
    INITIATED,
    RINGING,
    [JsonStringEnumMemberName("CONNECTED")]
    Active,
    [JsonStringEnumMemberName("MISSED")]
    Abandoned,
    CANCELLED,
    [JsonStringEnumMemberName("COMPLETED")]
    Completed,
    FAILED
}

public enum PlatformCallType
{
    UNKNOWN,
    [JsonStringEnumMemberName("INCOMING")]
    Inbound,
    [JsonStringEnumMemberName("OUTGOING")]
    Outbound,
    [JsonStringEnumMemberName("INTERNAL")]
    Internal,
    TRANSFERRED_OUT,
    TRANSFERRED_IN
}

public enum PlatformParticipantState
{
    CONNECTING,
    RINGING,
    EARLY_MEDIA,
    [JsonStringEnumMemberName("ACTIVE")]
    Connected,
    ON_HOLD,
    TRANSFERRED,
    MERGED,
    LEFT,
    FAILED,
    CANCELLED
}

public enum PlatformDialogState
{
    New,
    Early,
    Confirmed,
    Terminated,
    Failed
}

internal static class PlatformTakeoverErrorCode
{
    /// <summary>
    /// Bodies over 4 KiB are never parsed and yield null.
    /// </summary>
    private const int MaximumErrorBytes = 4 * 1024;

    /// <summary>
    /// Matching here is ordinal and case-sensitive, so "takeover_in_progress" is not accepted even
    /// though the property name check ignores case.
    /// </summary>
    private static readonly HashSet<string> KnownCodes =
        new(StringComparer.Ordinal)
        {
            "CALL_FINALIZATION_STARTED",
            "ACTIVE_CALL_NOT_FOUND",
            "INVALID_CONNECTOR_CREDENTIALS",
            "TAKEOVER_IN_PROGRESS",
            "CALL_SESSION_CHANGED",
            "STALE_TAKEOVER_ATTEMPT",
            "OWNER_FORWARDING_FAILED",
            "TAKEOVER_INTERNAL_ERROR",
            "OWNERSHIP_RECOVERY_DISABLED",
            "AUDIO_REPLAY_DISCONTINUOUS"
        };

    /// <summary>
    /// Extracts the protocol-level code from takeover failure responses.
    /// An unknown or missing code yields null.
    /// </summary>
    public static string? TryRead(ReadOnlySpan<byte> body)
    {
        if (body.IsEmpty || body.Length > MaximumErrorBytes)
        {
            return null;
        }

        try
        {
            // The span is copied to an array before parsing.
            using var document = JsonDocument.Parse(body.ToArray());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The first property whose name is "code", in any case, and whose value is a string
            // decides the result; any later code properties are ignored.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Contract code property name.
                if (!property.Name.Equals("code", StringComparison.OrdinalIgnoreCase) ||
                    property.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var code = property.Value.GetString();
                // For example, {"Code":"TAKEOVER_IN_PROGRESS"} returns TAKEOVER_IN_PROGRESS, but
                // {"code":"OTHER"} returns null without looking further.
                return code is not null && KnownCodes.Contains(code) ? code : null;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as an unknown code.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Returns a minimal projection holding only a known code.
    /// Unknown values produce an empty body.
    /// </summary>
    public static byte[] Project(ReadOnlySpan<byte> body)
    {
        var code = TryRead(body);
        // For example, {"code":"CALL_SESSION_CHANGED","detail":"x"} is reduced to
        // {"code":"CALL_SESSION_CHANGED"}, so the detail and any other fields are dropped.
        return code is null
            ? []
            : JsonSerializer.SerializeToUtf8Bytes(new { code });
    }
}
