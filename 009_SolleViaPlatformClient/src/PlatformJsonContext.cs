// Sourcegen-emitted JsonTypeInfo for the SolleVia.PlatformClient model types.

#pragma warning disable 0219, 0162, 0618, 8769, 8603

namespace SolleVia.PlatformClient
{
    /// <summary>
    /// Source-generated <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> provider
    /// for every JSON-serializable model in this package: telephony wire types
    /// (<see cref="PlatformCallRegistration"/> and the call DTOs),
    /// the CDR / location response DTOs, and the media-session metadata.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.13.11305")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata, PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleVia.PlatformClient.PlatformCallRegistration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleVia.PlatformClient.PlatformCallResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleVia.PlatformClient.PlatformCallDetailRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleVia.PlatformClient.PlatformPosition[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleVia.PlatformClient.PlatformLocationRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleVia.PlatformClient.WebSocketPlatformMediaSession.PlatformMediaMetadata))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Object>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::System.Object>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Object[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.String[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Boolean))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Byte))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.SByte))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Int16))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.UInt16))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Int32))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.UInt32))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Int64))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.UInt64))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Single))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Double))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Decimal))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.DateTime))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.DateTimeOffset))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Guid))]
    internal partial class PlatformJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Cache for the Boolean metadata exposed by the property below; it stays null until that
        // property is first read.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean>? _Boolean;
        // The first read asks Options to resolve metadata for bool, narrows the untyped result
        // with a cast and stores it, so later reads return the stored instance without another
        // lookup. The null check and the assignment are not synchronized, so two threads reading
        // at the same time can each resolve and assign before either sees the other's value. Every
        // other public metadata property here follows the same pattern.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean> Boolean => _Boolean ?? (_Boolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean>)Options.GetTypeInfo(typeof(global::System.Boolean)));

        // Builds the bool metadata against the given options, and every Create_ method here has
        // the same shape. The helper call gets the first chance to supply the type info. Only when
        // it declines is the library's fixed converter wrapped into a value info, meaning bool is
        // read and written as a single JSON token rather than as an object with properties.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // On success the out value is kept as is, so the fallback converter below is skipped
            // entirely for this options instance.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Boolean>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean> jsonTypeInfo))
            {
                // BooleanConverter accepts only the JSON literals true and false, so a quoted
                // "true" or a number in the payload fails to read as bool.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Boolean>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }
            // Stamped on both paths, including a type info the helper returned, so the library can
            // tell which resolver produced this metadata. Without the stamp it could not connect
            // this metadata to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Cache for bool? metadata, kept apart from the plain bool cache because the two types
        // need different converters.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean?>? _NullableBoolean;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean?> NullableBoolean => _NullableBoolean ?? (_NullableBoolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean?>)Options.GetTypeInfo(typeof(global::System.Boolean?)));

        // Creates metadata for bool? by wrapping the underlying bool converter in a nullable
        // converter, rather than by using a separate fixed converter.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Boolean?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean?> jsonTypeInfo))
            {
                // The nullable converter is built from the bool converter found through options. A
                // JSON null therefore becomes a null bool?, and any other token is handed to the
                // bool converter: true gives a non-null true, and "yes" fails to read.
                global::System.Text.Json.Serialization.JsonConverter<global::System.Boolean?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Boolean>(options);
                // Uses the same value-info path as the non-nullable types, just with the composed
                // converter built on the previous line.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Boolean?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Cache for byte metadata, filled on the first read of the property below.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Byte>? _Byte;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Byte> Byte => _Byte ?? (_Byte = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Byte>)Options.GetTypeInfo(typeof(global::System.Byte)));

        // Byte metadata: when the helper supplies nothing, the library's byte converter is used.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Byte> Create_Byte(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Byte>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Byte> jsonTypeInfo))
            {
                // The byte converter reads a JSON number into the range 0 to 255, so a value such
                // as 300 or -1 cannot be read as a byte.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Byte>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.ByteConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Cache for decimal metadata, filled on the first read of the property below.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Decimal>? _Decimal;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Decimal> Decimal => _Decimal ?? (_Decimal = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Decimal>)Options.GetTypeInfo(typeof(global::System.Decimal)));

        // Decimal metadata, which keeps decimal precision rather than passing the value through
        // double on the way in or out.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Decimal> Create_Decimal(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Decimal>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Decimal> jsonTypeInfo))
            {
                // With this converter a payload value of 0.1 reads back as exactly 0.1m, which a
                // double would only approximate.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Decimal>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DecimalConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Cache for double metadata, filled on the first read of the property below.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double>? _Double;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double> Double => _Double ?? (_Double = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double>)Options.GetTypeInfo(typeof(global::System.Double)));

        // Double metadata built on the library's double converter unless the helper supplies a
        // replacement.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double> Create_Double(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double> jsonTypeInfo))
            {
                // Finite doubles are written as JSON numbers. NaN and the infinities have no
                // number form, so writing them depends on how options handles named floating-point
                // literals.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Cache for double? metadata, kept separate from the plain double cache because the two
        // types need different converters.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double?>? _NullableDouble;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double?> NullableDouble => _NullableDouble ?? (_NullableDouble = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double?>)Options.GetTypeInfo(typeof(global::System.Double?)));

        // Same composition as bool?: a nullable wrapper is placed around whatever double converter
        // options resolves.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double?> Create_NullableDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Double?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double?> jsonTypeInfo))
            {
                // A JSON null yields a null double?, while 2.5 goes through the double converter
                // and yields 2.5.
                global::System.Text.Json.Serialization.JsonConverter<global::System.Double?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Double>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Double?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Cache for float metadata, filled on the first read of the property below.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Single>? _Single;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Single> Single => _Single ?? (_Single = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Single>)Options.GetTypeInfo(typeof(global::System.Single)));

        // Float metadata: when the helper supplies nothing, the library's single-precision
        // converter is used.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Single> Create_Single(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Single>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Single> jsonTypeInfo))
            {
                // Values are held at single precision, so a payload value such as 0.1 comes back
                // as the nearest float rather than the exact decimal text.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Single>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.SingleConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Cache for the call-detail-record metadata, the one object type whose construction is
        // spelled out here.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallDetailRecord>? _PlatformCallDetailRecord;
        // Same lazy pattern as the primitives; the first read triggers object metadata built by
        // Create_PlatformCallDetailRecord below.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallDetailRecord> PlatformCallDetailRecord => _PlatformCallDetailRecord ?? (_PlatformCallDetailRecord = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallDetailRecord>)Options.GetTypeInfo(typeof(global::SolleVia.PlatformClient.PlatformCallDetailRecord)));

        // Binding flags covering public and non-public instance members, so the constructor lookup
        // below also finds a non-public parameterless constructor.
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
        // Builds the object metadata for a call detail record. When the helper supplies nothing,
        // it fills a JsonObjectInfoValues with the construction, property and parameter hooks and
        // hands it to the library to produce the final type info.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallDetailRecord> Create_PlatformCallDetailRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Same first-chance check as for the primitives; only when it declines is the object
            // metadata described below assembled.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleVia.PlatformClient.PlatformCallDetailRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallDetailRecord> jsonTypeInfo))
            {
                // Describes how the library creates, populates and inspects the record. Matching
                // of JSON property names to these members is case-insensitive because of the
                // context's generation options, so "CALLID", "callId" and "CallId" all match
                // CallId.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SolleVia.PlatformClient.PlatformCallDetailRecord>
                {
                    // There is no parameterless creator, so deserialization cannot create an empty
                    // record and then set properties one by one. It must gather every value first
                    // and create the record in one step through the delegate below.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SolleVia.PlatformClient.PlatformCallDetailRecord()
                    {
                        // The delegate receives all gathered values in one object array and
                        // assigns them in the object initializer by fixed index, 0 for LineType
                        // through 18 for UpdatedAt. That order must match the parameter metadata
                        // from PlatformCallDetailRecordCtorParamInit, or a value is cast to the
                        // wrong member type. For example, "callDurationMs": 1500 arrives as a
                        // boxed long at index 8 and becomes 1500, and a JSON null there becomes a
                        // null long?.
                        LineType = (global::SolleVia.PlatformClient.PlatformCallLineType)args[0],
                        SolleViaCallId = (global::System.String)args[1],
                        CallId = (global::System.String)args[2],
                        AniNumber = (global::System.String)args[3],
                        Participants = (global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformCdrParticipant>)args[4],
                        CallStartedAt = (global::System.DateTime)args[5],
                        CallAnsweredAt = (global::System.DateTime?)args[6],
                        CallEndedAt = (global::System.DateTime?)args[7],
                        CallDurationMs = (global::System.Int64?)args[8],
                        RingDurationMs = (global::System.Int64?)args[9],
                        Success = (global::System.Boolean?)args[10],
                        FailureReason = (global::System.String)args[11],
                        CallStatus = (global::SolleVia.PlatformClient.PlatformCallStatus?)args[12],
                        CallType = (global::SolleVia.PlatformClient.PlatformCallType?)args[13],
                        TransferredToCallId = (global::System.String)args[14],
                        TransferredFromCallId = (global::System.String)args[15],
                        ConnectorName = (global::System.String)args[16],
                        CreatedAt = (global::System.DateTime)args[17],
                        UpdatedAt = (global::System.DateTime?)args[18]
                    },
                    PropertyMetadataInitializer = _ => PlatformCallDetailRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = PlatformCallDetailRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SolleVia.PlatformClient.PlatformCallDetailRecord).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                };

                // Combines the options with the hooks described above into the final object
                // metadata. Serialization then walks the property metadata, because
                // SerializeHandler is null and there is no direct writer for this type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SolleVia.PlatformClient.PlatformCallDetailRecord>(options, objectInfo);
                // With no number-handling override on the record itself, number handling is left
                // to the options and to individual properties.
                jsonTypeInfo.NumberHandling = null;
            }
            // Stamped on both branches, so the record's metadata is tied to this context just like
            // the primitive metadata is.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Caches for the remaining model, enum, collection and primitive types. Each holds one
        // JsonTypeInfo<T> for its exact type and starts out null.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallLineType>? _PlatformCallLineType;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallRegistration>? _PlatformCallRegistration;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallResponse>? _PlatformCallResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStartRequest>? _PlatformCallStartRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus>? _PlatformCallStatus;
        // Nullable enums have their own caches separate from the non-nullable ones, because T and
        // T? are distinct types that need distinct converters.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus?>? _NullablePlatformCallStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallType>? _PlatformCallType;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallType?>? _NullablePlatformCallType;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCdrParticipant>? _PlatformCdrParticipant;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformDialog>? _PlatformDialog;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformDialogState>? _PlatformDialogState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformLocationRecord>? _PlatformLocationRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformMediaLayout>? _PlatformMediaLayout;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformParticipant>? _PlatformParticipant;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformParticipantState>? _PlatformParticipantState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformPosition>? _PlatformPosition;
        // The array type has a cache separate from its element type, because it needs its own
        // collection metadata in addition to the element metadata.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformPosition[]>? _PlatformPositionArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformPositionType>? _PlatformPositionType;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformPositionType?>? _NullablePlatformPositionType;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformRtpSource>? _PlatformRtpSource;
        // The media metadata type is nested inside WebSocketPlatformMediaSession, so this cache
        // uses its full nested name.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.WebSocketPlatformMediaSession.PlatformMediaMetadata>? _PlatformMediaMetadata;
        // Covers free-form JSON objects whose values are typed only as object.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Object>>? _DictionaryStringObject;
        // Metadata for the read-only interface view of the same dictionary shape, which has a
        // separate cache from the concrete Dictionary.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Object>>? _IReadOnlyDictionaryStringObject;
        // The call-detail participant list is declared as IReadOnlyList, so it needs its own cache
        // in addition to the one for the element type.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformCdrParticipant>>? _IReadOnlyListPlatformCdrParticipant;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformDialog>>? _IReadOnlyListPlatformDialog;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformParticipant>>? _IReadOnlyListPlatformParticipant;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformRtpSource>>? _IReadOnlyListPlatformRtpSource;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>? _IReadOnlyListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Object>>? _ListObject;
        // Date and time caches: DateTime and DateTime? differ in how a JSON null is accepted, and
        // DateTimeOffset keeps the offset.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>? _DateTime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>? _NullableDateTime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>? _Guid;
        // JsonElement holds an arbitrary JSON subtree without binding it to any model type.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>? _JsonElement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int32>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int64>? _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int64?>? _NullableInt64;
        // Values typed as object, together with object arrays and lists, are kept in their own
        // caches, apart from the typed model caches.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Object>? _Object;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Object[]>? _ObjectArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.SByte>? _SByte;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int16>? _Int16;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String>? _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String[]>? _StringArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt32>? _UInt32;
        // uint? is a separate type from uint, and, like the other nullable types, it has its own
        // cache.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt32?>? _NullableUInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt64>? _UInt64;
        // UInt16 is the last of the primitive caches; every entry in this block follows the same
        // one-field-per-type rule.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt16>? _UInt16;
    }
}
