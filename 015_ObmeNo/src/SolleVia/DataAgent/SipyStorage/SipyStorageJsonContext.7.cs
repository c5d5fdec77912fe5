/*
 * Converts call-storage records to and from JSON. Custody is written field by field in a fixed
 * order, delegating nested values to other handlers, while LegacyExpiry and CallBufferMetadata get
 * lazily built, cached type metadata. Each metadata factory first defers to a converter registered
 * on the options. Otherwise it builds object metadata with a parameterless constructor, property
 * accessors and a direct write handler. JSON key names come from shared PropName_ fields used by
 * every handler.
 */
#pragma warning disable CS8618, CS0649, CS0169, CA1018, CA1861, SYSLIB1219

namespace SolleVia.DataAgent.SipyStorage;

using System;
using System.CodeDom.Compiler;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SipyAudioStore;

internal partial class SipyStorageJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Writes one Custody as a JSON object with twenty keys, always in this order, whatever their
    /// values are.
    /// </summary>
    private void CustodySerializeHandler(Utf8JsonWriter writer, global::SipyAudioStore.Custody value)
    {
        // A null Custody becomes a JSON null token, so an enclosing property or array still gets a
        // valid value.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // SchemaVersion is written as a bare number, so a reader sees it before any other key of
        // the object.
        writer.WriteNumber(PropName_SchemaVersion, value.SchemaVersion);
        writer.WriteString(PropName_CallId, value.CallId);
        writer.WriteString(PropName_OwnerScope, value.OwnerScope);
        writer.WriteString(PropName_ReferenceCallId, value.ReferenceCallId);
        writer.WriteBoolean(PropName_TemporaryPending, value.TemporaryPending);
        writer.WriteString(PropName_TemporaryReleaseReason, value.TemporaryReleaseReason);
        writer.WritePropertyName(PropName_TemporaryReleasedAt);
        // The key is written first because Serialize emits only a value; going through
        // NullableDateTimeOffset turns an absent timestamp into null instead of leaving the key
        // without a value.
        JsonSerializer.Serialize(writer, value.TemporaryReleasedAt, NullableDateTimeOffset);
        writer.WritePropertyName(PropName_TemporaryExpiresAt);
        JsonSerializer.Serialize(writer, value.TemporaryExpiresAt, NullableDateTimeOffset);
        writer.WriteString(PropName_LegacyMetadataPath, value.LegacyMetadataPath);
        writer.WriteBoolean(PropName_Retained, value.Retained);
        writer.WriteNumber(PropName_RetentionHours, value.RetentionHours);
        writer.WritePropertyName(PropName_ArchiveUntil);
        JsonSerializer.Serialize(writer, value.ArchiveUntil, NullableDateTimeOffset);
        writer.WriteString(PropName_Availability, value.Availability);
        writer.WriteString(PropName_LossReason, value.LossReason);
        writer.WriteString(PropName_ContainerSha256, value.ContainerSha256);
        writer.WritePropertyName(PropName_Metadata);
        // The nested handlers emit only a value, so each one needs its key written just before it;
        // the same key-then-value pattern repeats for LossReasons and Evidence.
        CallBufferMetadataSerializeHandler(writer, value.Metadata);
        writer.WriteString(PropName_Completeness, value.Completeness);
        writer.WritePropertyName(PropName_LossReasons);
        ListStringSerializeHandler(writer, value.LossReasons);
        writer.WritePropertyName(PropName_Evidence);
        CaptureEvidenceSerializeHandler(writer, value.Evidence);
        writer.WriteBoolean(PropName_DeliveryPending, value.DeliveryPending);
        writer.WriteString(PropName_EvictionReason, value.EvictionReason);
        writer.WritePropertyName(PropName_EvictedAt);
        JsonSerializer.Serialize(writer, value.EvictedAt, NullableDateTimeOffset);
        // Closes the object opened above; every path after the null check reaches here, so the
        // writer stays balanced.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Resolves the metadata once through Options, which routes back to this context, and caches it
    /// in _LegacyExpiry so later reads skip the lookup.
    /// </summary>
    public JsonTypeInfo<global::SipyAudioStore.LegacyExpiry> LegacyExpiry
        => _LegacyExpiry ??= (JsonTypeInfo<global::SipyAudioStore.LegacyExpiry>)Options.GetTypeInfo(typeof(global::SipyAudioStore.LegacyExpiry));

    /// <summary>
    /// Builds LegacyExpiry metadata. When the options carry a custom converter for the type, that
    /// converter's info is used unchanged and no property metadata is built.
    /// </summary>
    private JsonTypeInfo<global::SipyAudioStore.LegacyExpiry> Create_LegacyExpiry(JsonSerializerOptions options)
    {
        // The object-metadata path runs only when no runtime converter claims LegacyExpiry.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SipyAudioStore.LegacyExpiry>(options, out JsonTypeInfo<global::SipyAudioStore.LegacyExpiry> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::SipyAudioStore.LegacyExpiry> objectInfo = new()
            {
                ObjectCreator = static () => new global::SipyAudioStore.LegacyExpiry(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LegacyExpiryPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::SipyAudioStore.LegacyExpiry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = LegacyExpirySerializeHandler
            };
            // Property metadata is created lazily through LegacyExpiryPropInit, the first time the
            // serializer needs it.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SipyAudioStore.LegacyExpiry>(options, objectInfo);
            // A null value leaves number handling to the options' default.
            jsonTypeInfo.NumberHandling = null;
        }
        // Both paths record this context as the source, so the info is tied to the resolver that
        // produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Describes the three public properties in array order: Source, CallId, StartUtc. Each gets a
    /// typed getter and setter, so no reflection is needed when values are read or written.
    /// </summary>
    private static JsonPropertyInfo[] LegacyExpiryPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[3];
        JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SipyAudioStore.LegacyExpiry),
            Converter = null,
            Getter = static obj => ((global::SipyAudioStore.LegacyExpiry)obj).Source,
            Setter = static (obj, value) => ((global::SipyAudioStore.LegacyExpiry)obj).Source = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Source",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SipyAudioStore.LegacyExpiry).GetProperty("Source", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Source is treated as non-nullable for both read and write. Options that enforce nullable
        // annotations can therefore reject a null here.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        JsonPropertyInfoValues<string> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SipyAudioStore.LegacyExpiry),
            Converter = null,
            Getter = static obj => ((global::SipyAudioStore.LegacyExpiry)obj).CallId,
            Setter = static (obj, value) => ((global::SipyAudioStore.LegacyExpiry)obj).CallId = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CallId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SipyAudioStore.LegacyExpiry).GetProperty("CallId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        // CallId gets the same non-nullable treatment as Source.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        JsonPropertyInfoValues<global::System.DateTimeOffset> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SipyAudioStore.LegacyExpiry),
            Converter = null,
            Getter = static obj => ((global::SipyAudioStore.LegacyExpiry)obj).StartUtc,
            Setter = static (obj, value) => ((global::SipyAudioStore.LegacyExpiry)obj).StartUtc = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "StartUtc",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SipyAudioStore.LegacyExpiry).GetProperty("StartUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Type.EmptyTypes, modifiers: null),
        };
        // StartUtc is a value type, so no nullability flags are set for it.
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        // The returned array becomes the property list the serializer uses when reading
        // LegacyExpiry.
        return properties;
    }
    /// <summary>
    /// Direct write path for LegacyExpiry. Its three keys mirror the property metadata; it writes
    /// null for a null instance, just as the Custody handler does.
    /// </summary>
    private void LegacyExpirySerializeHandler(Utf8JsonWriter writer, global::SipyAudioStore.LegacyExpiry value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // WriteString writes a JSON null when the string is null, so a missing Source still
        // produces its key.
        writer.WriteString(PropName_Source, value.Source);
        // Uses the same PropName_CallId key as Custody, so both types spell the key identically.
        writer.WriteString(PropName_CallId, value.CallId);
        // The DateTimeOffset overload writes an ISO 8601 text timestamp with its offset, for
        // example 2020-01-02T03:04:05+00:00.
        writer.WriteString(PropName_StartUtc, value.StartUtc);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Cached on first access in the same way as LegacyExpiry; this is also the metadata behind the
    /// Metadata property that Custody writes.
    /// </summary>
    public JsonTypeInfo<global::SolleVia.Persist.CallBufferMetadata> CallBufferMetadata
        => _CallBufferMetadata ??= (JsonTypeInfo<global::SolleVia.Persist.CallBufferMetadata>)Options.GetTypeInfo(typeof(global::SolleVia.Persist.CallBufferMetadata));

    /// <summary>
    /// Follows the same order of steps as Create_LegacyExpiry: a runtime converter first, otherwise
    /// object metadata with a parameterless constructor.
    /// </summary>
    private JsonTypeInfo<global::SolleVia.Persist.CallBufferMetadata> Create_CallBufferMetadata(JsonSerializerOptions options)
    {
        // When the options supply a converter for CallBufferMetadata, the property list and
        // CallBufferMetadataSerializeHandler are not wired in here.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleVia.Persist.CallBufferMetadata>(options, out JsonTypeInfo<global::SolleVia.Persist.CallBufferMetadata> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::SolleVia.Persist.CallBufferMetadata> objectInfo = new()
            {
                ObjectCreator = static () => new global::SolleVia.Persist.CallBufferMetadata(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => CallBufferMetadataPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::SolleVia.Persist.CallBufferMetadata).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = CallBufferMetadataSerializeHandler
            };
            // Property metadata for CallBufferMetadata is deferred to CallBufferMetadataPropInit
            // and built only on first use.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SolleVia.Persist.CallBufferMetadata>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        // Set on both paths so the returned info is always linked back to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
