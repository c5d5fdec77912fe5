using SolleVia.Persist;
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.SipyStorage;

[JsonSerializable(typeof(SipyAudioStore.Custody))]
[JsonSerializable(typeof(SipyAudioStore.LegacyExpiry))]
[JsonSerializable(typeof(CallBufferMetadata))]
[JsonSerializable(typeof(CaptureObservationPayload))]
[JsonSerializable(typeof(CaptureCallSnapshot))]
internal partial class SipyStorageJsonContext : JsonSerializerContext
{
}
