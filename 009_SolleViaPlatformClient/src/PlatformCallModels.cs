using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient;

/// <summary>Dialog snapshot as reported by the platform.</summary>
public sealed record PlatformDialog(
    [property: JsonPropertyName("id"), JsonRequired] string Id,
    [property: JsonPropertyName("callId"), JsonRequired] string CallId,
    [property: JsonPropertyName("fromTag"), JsonRequired] string FromTag,
    [property: JsonPropertyName("toTag")] string? ToTag,
    [property: JsonIgnore] string DialogKey,
    [property: JsonPropertyName("fromParticipantId"), JsonRequired] string FromParticipantId,
    [property: JsonPropertyName("fromParticipantState"), JsonConverter(typeof(JsonStringEnumConverter<PlatformParticipantState>))] PlatformParticipantState FromParticipantState,
    [property: JsonPropertyName("toParticipantId"), JsonRequired] string ToParticipantId,
    [property: JsonPropertyName("toParticipantState"), JsonConverter(typeof(JsonStringEnumConverter<PlatformParticipantState>))] PlatformParticipantState ToParticipantState,
    [property: JsonPropertyName("replacesDialogId")] string? ReplacesDialogId,
    [property: JsonPropertyName("replacedByDialogs")] IReadOnlyList<string> ReplacedByDialogs,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("isOnHold")] bool IsOnHold,
    [property: JsonPropertyName("state"), JsonConverter(typeof(JsonStringEnumConverter<PlatformDialogState>))] PlatformDialogState State,
    [property: JsonIgnore] bool WasEverActive,
    [property: JsonPropertyName("firstSeen")] DateTime FirstSeen,
    [property: JsonPropertyName("lastSeen")] DateTime LastSeen,
    [property: JsonPropertyName("answeredTime")] DateTime? AnsweredTime,
    [property: JsonPropertyName("terminationReason")] string? TerminationReason);

[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(PlatformCallRegistration))][JsonSerializable(typeof(PlatformCallStartRequest))][JsonSerializable(typeof(PlatformCallResponse))][JsonSerializable(typeof(PlatformCallDetailRecord))][JsonSerializable(typeof(PlatformPosition[]))][JsonSerializable(typeof(PlatformLocationRecord))][JsonSerializable(typeof(WebSocketPlatformMediaSession.PlatformMediaMetadata))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))][JsonSerializable(typeof(Dictionary<string, object?>))][JsonSerializable(typeof(List<object?>))][JsonSerializable(typeof(object[]))][JsonSerializable(typeof(string[]))][JsonSerializable(typeof(bool))][JsonSerializable(typeof(byte))][JsonSerializable(typeof(sbyte))][JsonSerializable(typeof(short))][JsonSerializable(typeof(ushort))]
[JsonSerializable(typeof(int))][JsonSerializable(typeof(uint))][JsonSerializable(typeof(long))][JsonSerializable(typeof(ulong))][JsonSerializable(typeof(float))][JsonSerializable(typeof(double))][JsonSerializable(typeof(decimal))][JsonSerializable(typeof(DateTime))][JsonSerializable(typeof(DateTimeOffset))][JsonSerializable(typeof(Guid))]
internal partial class PlatformJsonContext : JsonSerializerContext;
