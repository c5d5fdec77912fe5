namespace SolleVia.DataAgent.SipyStorage {
    /// <summary>
    /// Source-generated JsonSerializerContext for the custody record, legacy expiry record, call buffer metadata, capture observation payload, and capture call snapshot.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(SipyAudioStore.Custody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(SipyAudioStore.LegacyExpiry))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleVia.Persist.CallBufferMetadata))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(CaptureObservationPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(CaptureCallSnapshot))]
    internal partial class SipyStorageJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
