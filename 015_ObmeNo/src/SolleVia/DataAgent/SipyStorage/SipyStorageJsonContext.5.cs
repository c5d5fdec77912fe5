using System.Text.Json.Serialization;
using SipyAudioStore;

namespace SolleVia.DataAgent.SipyStorage;

/// <summary>
/// Source-generated System.Text.Json type metadata for SIPy storage types.
/// </summary>
[JsonSerializable(typeof(Custody))]
[JsonSerializable(typeof(LegacyExpiry))]
[JsonSerializable(typeof(SolleVia.Persist.CallBufferMetadata))]
[JsonSerializable(typeof(CaptureObservationPayload))]
[JsonSerializable(typeof(CaptureCallSnapshot))]
internal partial class SipyStorageJsonContext : JsonSerializerContext;
