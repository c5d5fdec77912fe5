/*
 * Supplies System.Text.Json metadata for part of the partial context: constructor-parameter
 * descriptions for a dialog record, plus cached type-info properties and builder methods for the
 * PlatformDialogState enum and the PlatformLocationRecord class. Each public property resolves its
 * type through Options.GetTypeInfo and keeps the result in a backing field, so only the first
 * access does the lookup. Each Create_ method first defers to a converter registered in the
 * options at runtime. Otherwise it builds fresh metadata, and in both cases it stamps this context
 * as the resolver. PlatformLocationRecord is built from an argument array whose slot order must
 * match its constructor-parameter descriptions.
 */
#nullable enable

#pragma warning disable 8618 // Non-nullable field is uninitialized.
#pragma warning disable 8669 // The annotation for nullable reference types is redundant.

namespace SolleVia.PlatformClient
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization.Metadata;

    internal partial class PlatformJsonContext
    {
        /// <summary>
        /// Describes 17 parameters, positions 0 to 16, that the deserializer fills before building
        /// a dialog. IsMemberInitializer true on every entry means each value is assigned to a
        /// settable member rather than passed to a real constructor argument. Only ToTag,
        /// ReplacesDialogId, AnsweredTime and TerminationReason are marked nullable.
        /// </summary>
        private static JsonParameterInfoValues[] PlatformDialogCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Each Name must equal the member it binds to, and Position is the slot in the
                // argument array that receives the value. Reordering entries without renumbering
                // Position would put values into the wrong members.
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "CallId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "FromTag",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ToTag",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "FromParticipantId",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "FromParticipantState",
                ParameterType = typeof(PlatformParticipantState),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ToParticipantId",
                ParameterType = typeof(string),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ToParticipantState",
                ParameterType = typeof(PlatformParticipantState),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReplacesDialogId",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReplacedByDialogs",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "IsActive",
                ParameterType = typeof(bool),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "IsOnHold",
                ParameterType = typeof(bool),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "State",
                ParameterType = typeof(PlatformDialogState),
                Position = 12,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "FirstSeen",
                ParameterType = typeof(global::System.DateTime),
                Position = 13,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "LastSeen",
                ParameterType = typeof(global::System.DateTime),
                Position = 14,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "AnsweredTime",
                ParameterType = typeof(global::System.Nullable<global::System.DateTime>),
                Position = 15,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "TerminationReason",
                ParameterType = typeof(string),
                Position = 16,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };

        public JsonTypeInfo<PlatformDialogState> PlatformDialogState
        {
            // The ??= returns the cached value after the first call. The cast assumes the options
            // return metadata for exactly this type, and throws InvalidCastException if they do
            // not.
            get => _PlatformDialogState ??= (JsonTypeInfo<PlatformDialogState>)Options.GetTypeInfo(typeof(PlatformDialogState));
        }

        private JsonTypeInfo<PlatformDialogState> Create_PlatformDialogState(JsonSerializerOptions options)
        {
            // A converter found for this type at runtime wins, and the enum converter below is
            // then never created.
            if (!TryGetTypeInfoForRuntimeCustomConverter<PlatformDialogState>(options, out JsonTypeInfo<PlatformDialogState> jsonTypeInfo))
            {
                // Wraps the library's enum converter as plain value metadata, with no properties
                // or constructor for an enum.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<PlatformDialogState>(options, JsonMetadataServices.GetEnumConverter<PlatformDialogState>(options));
            }

            // Set on both branches, so the returned info always records this context as its
            // source, even when a runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<PlatformLocationRecord> PlatformLocationRecord
        {
            // Same lazy pattern as the dialog-state property: resolved once through the options,
            // then served from the backing field.
            get => _PlatformLocationRecord ??= (JsonTypeInfo<PlatformLocationRecord>)Options.GetTypeInfo(typeof(PlatformLocationRecord));
        }

        private JsonTypeInfo<PlatformLocationRecord> Create_PlatformLocationRecord(JsonSerializerOptions options)
        {
            // When the options supply a converter for PlatformLocationRecord, this whole object
            // description is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<PlatformLocationRecord>(options, out JsonTypeInfo<PlatformLocationRecord> jsonTypeInfo))
            {
                // ObjectCreator is null, so no empty instance is created first. All 18 values are
                // gathered into args, and only then is the record built in one step.
                // PropertyMetadataInitializer ignores its argument and uses the captured options.
                // SerializeHandler null means writing goes through the property metadata. The
                // attribute provider looks up the parameterless instance constructor of any
                // visibility.
                JsonObjectInfoValues<PlatformLocationRecord> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SolleVia.PlatformClient.PlatformLocationRecord()
                    {
                        // Index N here must match Position N in
                        // PlatformLocationRecordCtorParamInit. For example, args[3] is unboxed to
                        // DateTimeOffset, so if that slot held a string the cast would throw
                        // InvalidCastException.
                        SolleViaCallId = (string)args[0],
                        ReferenceCallId = (string)args[1],
                        Ani = (string)args[2],
                        Timestamp = (global::System.DateTimeOffset)args[3],
                        Address = (string)args[4],
                        City = (string)args[5],
                        State = (string)args[6],
                        PostalCode = (string)args[7],
                        Latitude = (global::System.Nullable<double>)args[8],
                        Longitude = (global::System.Nullable<double>)args[9],
                        AccuracyMeters = (global::System.Nullable<double>)args[10],
                        Carrier = (string)args[11],
                        ClassOfService = (string)args[12],
                        PositionId = (string)args[13],
                        Source = (string)args[14],
                        Esrn = (string)args[15],
                        RawData = (string)args[16],
                        LocationConfig = (global::System.Collections.Generic.IReadOnlyDictionary<string, object>)args[17]
                    },
                    PropertyMetadataInitializer = _ => PlatformLocationRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = PlatformLocationRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SolleVia.PlatformClient.PlatformLocationRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null
                };
                // Turns the creator, property initializer and parameter initializer into the
                // type's metadata.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<PlatformLocationRecord>(options, objectInfo);
                // Resets type-level number handling to its default value for this record.
                jsonTypeInfo.NumberHandling = default;
            }

            // Recorded on both paths, matching the enum builder above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
