using System.Text.Json.Serialization;
using SolleVia.Persist;

namespace SolleVia.DataAgent.SipyStorage;

// Source-generated serialization context for the Sipy storage subsystem.
// Adding a new support-class payload type = one more [JsonSerializable] line here.
[LowerCamelCasePropertyNaming]
[JsonSourceGenerationOptions(
    Converters = new[] { typeof(SipyAudioStore.LogJsonConverter), typeof(SipyAudioStore.NullableLogJsonConverter) },
    UseStringEnumConverter = true)]
// State machine types
[JsonSerializable(typeof(SipyAudioStore.Custody))]
[JsonSerializable(typeof(SipyAudioStore.LegacyExpiry))]
// External contract types
[JsonSerializable(typeof(CallBufferMetadata))]
// Capture payload types
[JsonSerializable(typeof(CaptureObservationPayload))]
[JsonSerializable(typeof(CaptureCallSnapshot))]
[JsonSerializable(typeof(CaptureEvidence))]
[JsonSerializable(typeof(CaptureDeliveryReceipt))]
internal partial class SipyStorageJsonContext : JsonSerializerContext
{
}
