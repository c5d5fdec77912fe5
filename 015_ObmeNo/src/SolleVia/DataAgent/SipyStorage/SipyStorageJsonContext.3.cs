using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.SipyStorage;

[JsonSerializable(typeof(SipyAudioStore.Custody))]
[JsonSerializable(typeof(SipyAudioStore.LegacyExpiry))]
[JsonSerializable(typeof(SolleVia.Persist.CallBufferMetadata))]
// Durable ledger records of the dual SIPY observation fork; serialized and read only through this context so
// AOT/trimming builds need no reflection-driven serializer.
[JsonSerializable(typeof(CaptureObservationPayload))]
[JsonSerializable(typeof(CaptureCallSnapshot))]
internal partial class SipyStorageJsonContext : JsonSerializerContext;
