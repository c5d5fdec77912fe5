using System.Text.Json.Serialization;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Persist;

namespace SolleVia.DataAgent.SipyStorage;

[JsonSerializable(typeof(SipyAudioStore.Custody))]
[JsonSerializable(typeof(SipyAudioStore.LegacyExpiry))]
[JsonSerializable(typeof(CallBufferMetadata))]
[JsonSerializable(typeof(CaptureObservationPayload))]
[JsonSerializable(typeof(CaptureCallSnapshot))]
internal partial class SipyStorageJsonContext : JsonSerializerContext;
