using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace SolleVia.DataAgent.SipyStorage
{
    internal partial class SipyStorageJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new();

        /// <summary>
        /// The default context, associated with a default <see cref="global::System.Text.Json.JsonSerializerOptions"/> instance.
        /// </summary>
        public static global::SolleVia.DataAgent.SipyStorage.SipyStorageJsonContext Default { get; } = new global::SolleVia.DataAgent.SipyStorage.SipyStorageJsonContext(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        private static readonly global::System.Text.Json.JsonEncodedText PropName_value = global::System.Text.Json.JsonEncodedText.Encode("value");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_method = global::System.Text.Json.JsonEncodedText.Encode("method");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_reason = global::System.Text.Json.JsonEncodedText.Encode("reason");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ruleId = global::System.Text.Json.JsonEncodedText.Encode("ruleId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_inputField = global::System.Text.Json.JsonEncodedText.Encode("inputField");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_revision = global::System.Text.Json.JsonEncodedText.Encode("revision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SolleViaCallId = global::System.Text.Json.JsonEncodedText.Encode("SolleViaCallId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ReferenceCallId = global::System.Text.Json.JsonEncodedText.Encode("ReferenceCallId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_CaptureId = global::System.Text.Json.JsonEncodedText.Encode("CaptureId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_StartedAt = global::System.Text.Json.JsonEncodedText.Encode("StartedAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AnsweredAt = global::System.Text.Json.JsonEncodedText.Encode("AnsweredAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_EndedAt = global::System.Text.Json.JsonEncodedText.Encode("EndedAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Ani = global::System.Text.Json.JsonEncodedText.Encode("Ani");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Direction = global::System.Text.Json.JsonEncodedText.Encode("Direction");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_CallType = global::System.Text.Json.JsonEncodedText.Encode("CallType");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LineType = global::System.Text.Json.JsonEncodedText.Encode("LineType");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_CallStatus = global::System.Text.Json.JsonEncodedText.Encode("CallStatus");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TransferredFromCallId = global::System.Text.Json.JsonEncodedText.Encode("TransferredFromCallId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TransferredToCallId = global::System.Text.Json.JsonEncodedText.Encode("TransferredToCallId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_State = global::System.Text.Json.JsonEncodedText.Encode("State");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Disposition = global::System.Text.Json.JsonEncodedText.Encode("Disposition");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AcknowledgedRevision = global::System.Text.Json.JsonEncodedText.Encode("AcknowledgedRevision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AttemptCount = global::System.Text.Json.JsonEncodedText.Encode("AttemptCount");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LastAttemptAt = global::System.Text.Json.JsonEncodedText.Encode("LastAttemptAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LastErrorCode = global::System.Text.Json.JsonEncodedText.Encode("LastErrorCode");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ObservationRevision = global::System.Text.Json.JsonEncodedText.Encode("ObservationRevision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_EvidenceObservationRevision = global::System.Text.Json.JsonEncodedText.Encode("EvidenceObservationRevision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MappingState = global::System.Text.Json.JsonEncodedText.Encode("MappingState");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SnapshotFrozen = global::System.Text.Json.JsonEncodedText.Encode("SnapshotFrozen");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Snapshot = global::System.Text.Json.JsonEncodedText.Encode("Snapshot");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ObservedIdentifiers = global::System.Text.Json.JsonEncodedText.Encode("ObservedIdentifiers");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MatchedPositionId = global::System.Text.Json.JsonEncodedText.Encode("MatchedPositionId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MatchedIdentifier = global::System.Text.Json.JsonEncodedText.Encode("MatchedIdentifier");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ConnectorId = global::System.Text.Json.JsonEncodedText.Encode("ConnectorId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ConnectorName = global::System.Text.Json.JsonEncodedText.Encode("ConnectorName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Deliveries = global::System.Text.Json.JsonEncodedText.Encode("Deliveries");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Revision = global::System.Text.Json.JsonEncodedText.Encode("Revision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_EvidenceBearing = global::System.Text.Json.JsonEncodedText.Encode("EvidenceBearing");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SupersedesEvidenceObservationRevision = global::System.Text.Json.JsonEncodedText.Encode("SupersedesEvidenceObservationRevision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_PayloadFileName = global::System.Text.Json.JsonEncodedText.Encode("PayloadFileName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_PayloadSha256 = global::System.Text.Json.JsonEncodedText.Encode("PayloadSha256");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Realtime = global::System.Text.Json.JsonEncodedText.Encode("Realtime");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Coach = global::System.Text.Json.JsonEncodedText.Encode("Coach");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SchemaVersion = global::System.Text.Json.JsonEncodedText.Encode("SchemaVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_OwnerScope = global::System.Text.Json.JsonEncodedText.Encode("OwnerScope");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_CallId = global::System.Text.Json.JsonEncodedText.Encode("CallId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Completion = global::System.Text.Json.JsonEncodedText.Encode("Completion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ObservedAt = global::System.Text.Json.JsonEncodedText.Encode("ObservedAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_EndReason = global::System.Text.Json.JsonEncodedText.Encode("EndReason");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_RawValue = global::System.Text.Json.JsonEncodedText.Encode("RawValue");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MatchingCandidate = global::System.Text.Json.JsonEncodedText.Encode("MatchingCandidate");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SourceField = global::System.Text.Json.JsonEncodedText.Encode("SourceField");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SourcePath = global::System.Text.Json.JsonEncodedText.Encode("SourcePath");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MatcherType = global::System.Text.Json.JsonEncodedText.Encode("MatcherType");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MatcherVersion = global::System.Text.Json.JsonEncodedText.Encode("MatcherVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SourceRole = global::System.Text.Json.JsonEncodedText.Encode("SourceRole");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Authority = global::System.Text.Json.JsonEncodedText.Encode("Authority");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Selection = global::System.Text.Json.JsonEncodedText.Encode("Selection");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AttemptOrder = global::System.Text.Json.JsonEncodedText.Encode("AttemptOrder");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Outcome = global::System.Text.Json.JsonEncodedText.Encode("Outcome");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Primary = global::System.Text.Json.JsonEncodedText.Encode("Primary");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TemporaryPending = global::System.Text.Json.JsonEncodedText.Encode("TemporaryPending");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TemporaryReleaseReason = global::System.Text.Json.JsonEncodedText.Encode("TemporaryReleaseReason");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TemporaryReleasedAt = global::System.Text.Json.JsonEncodedText.Encode("TemporaryReleasedAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TemporaryExpiresAt = global::System.Text.Json.JsonEncodedText.Encode("TemporaryExpiresAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LegacyMetadataPath = global::System.Text.Json.JsonEncodedText.Encode("LegacyMetadataPath");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Retained = global::System.Text.Json.JsonEncodedText.Encode("Retained");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_RetentionHours = global::System.Text.Json.JsonEncodedText.Encode("RetentionHours");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ArchiveUntil = global::System.Text.Json.JsonEncodedText.Encode("ArchiveUntil");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Availability = global::System.Text.Json.JsonEncodedText.Encode("Availability");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LossReason = global::System.Text.Json.JsonEncodedText.Encode("LossReason");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ContainerSha256 = global::System.Text.Json.JsonEncodedText.Encode("ContainerSha256");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Metadata = global::System.Text.Json.JsonEncodedText.Encode("Metadata");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Completeness = global::System.Text.Json.JsonEncodedText.Encode("Completeness");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LossReasons = global::System.Text.Json.JsonEncodedText.Encode("LossReasons");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Evidence = global::System.Text.Json.JsonEncodedText.Encode("Evidence");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_DeliveryPending = global::System.Text.Json.JsonEncodedText.Encode("DeliveryPending");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_EvictionReason = global::System.Text.Json.JsonEncodedText.Encode("EvictionReason");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_EvictedAt = global::System.Text.Json.JsonEncodedText.Encode("EvictedAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Source = global::System.Text.Json.JsonEncodedText.Encode("Source");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_StartUtc = global::System.Text.Json.JsonEncodedText.Encode("StartUtc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_EndUtc = global::System.Text.Json.JsonEncodedText.Encode("EndUtc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Codec = global::System.Text.Json.JsonEncodedText.Encode("Codec");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_FrameCount = global::System.Text.Json.JsonEncodedText.Encode("FrameCount");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SizeBytes = global::System.Text.Json.JsonEncodedText.Encode("SizeBytes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Sha256 = global::System.Text.Json.JsonEncodedText.Encode("Sha256");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_FramesFileName = global::System.Text.Json.JsonEncodedText.Encode("FramesFileName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AssistCallId = global::System.Text.Json.JsonEncodedText.Encode("AssistCallId");

        /// <inheritdoc/>
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="SolleVia.DataAgent.SipyStorage.SipyStorageJsonContext"/> class.
        /// </summary>
        public SipyStorageJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SolleVia.DataAgent.SipyStorage.SipyStorageJsonContext"/> class.
        /// </summary>
        public SipyStorageJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::SolleVia.DataAgent.ConnectorContracts.ConnectorCallLineType))
            {
                return Create_ConnectorCallLineType(options);
            }

            if (type == typeof(global::SolleVia.DataAgent.SipyStorage.CaptureCallSnapshot))
            {
                return Create_CaptureCallSnapshot(options);
            }

            if (type == typeof(global::SolleVia.DataAgent.SipyStorage.CaptureDeliveryReceipt))
            {
                return Create_CaptureDeliveryReceipt(options);
            }

            if (type == typeof(global::SolleVia.DataAgent.SipyStorage.CaptureEvidence))
            {
                return Create_CaptureEvidence(options);
            }

            if (type == typeof(global::SolleVia.DataAgent.SipyStorage.CaptureObservationDelivery))
            {
                return Create_CaptureObservationDelivery(options);
            }

            if (type == typeof(global::SolleVia.DataAgent.SipyStorage.CaptureObservationPayload))
            {
                return Create_CaptureObservationPayload(options);
            }

            if (type == typeof(global::SolleVia.DataAgent.SipyStorage.CaptureObservedIdentifier))
            {
                return Create_CaptureObservedIdentifier(options);
            }

            if (type == typeof(global::SipyAudioStore.Custody))
            {
                return Create_Custody(options);
            }

            if (type == typeof(global::SipyAudioStore.LegacyExpiry))
            {
                return Create_LegacyExpiry(options);
            }

            if (type == typeof(global::SolleVia.Persist.CallBufferMetadata))
            {
                return Create_CallBufferMetadata(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::SolleVia.DataAgent.SipyStorage.CaptureObservationDelivery>))
            {
                return Create_ListCaptureObservationDelivery(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::SolleVia.DataAgent.SipyStorage.CaptureObservedIdentifier>))
            {
                return Create_ListCaptureObservedIdentifier(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.DateTimeOffset?))
            {
                return Create_NullableDateTimeOffset(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<global::System.DateTimeOffset?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
        {
            get => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32
        {
            get => _NullableInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<int?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
        {
            get => _Int64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> NullableInt64
        {
            get => _NullableInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<long?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
        {
            get => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
