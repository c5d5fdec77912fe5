/*
 * Describes PlatformCallStartRequest, PlatformCallStatus and PlatformCallType to System.Text.Json
 * through explicit getters, names and flags. For the request, PlatformCallStartRequestPropInit
 * builds the property metadata in a fixed order of twelve. PlatformCallStartRequestCtorParamInit
 * lists the same members in the same order as member initializers, and that is how values read
 * from JSON reach the init-only properties. For each enum and its nullable form, a public property
 * caches metadata fetched through Options.GetTypeInfo. The matching Create_ method builds that
 * metadata when TryGetTypeInfoForRuntimeCustomConverter returns false, and it stamps the result
 * with this context before returning it.
 */
namespace SolleVia.PlatformClient
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal partial class PlatformJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property metadata for PlatformCallStartRequest against the given options.
        /// Each entry pairs a typed getter with a JSON name, and array slot N lines up with
        /// Position N in PlatformCallStartRequestCtorParamInit. Required and nullability flags are
        /// set after each CreatePropertyInfo call because they live on the created
        /// JsonPropertyInfo, not on the values struct.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PlatformCallStartRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size 12 must equal the number of slots filled below. Adding a property means
            // growing this array, adding an infoN block and adding a matching constructor
            // parameter entry; otherwise an index throws or a slot stays null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            // PositionId is a nullable long, so the runtime type long? appears both as the values
            // type argument and as the returnType of the reflection lookup. A JSON null maps to no
            // value.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>
            {
                // Every infoN block has this shape. A null Converter lets the options pick the
                // converter for the property type, a null IgnoreCondition defers to the options'
                // default ignore rule, and a default NumberHandling inherits the options' number
                // handling. The getter casts the boxed object to PlatformCallStartRequest, so
                // passing any other type throws InvalidCastException. The setter always throws
                // InvalidOperationException because these properties are init-only, so reading
                // JSON sets them through the constructor parameter list instead.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).PositionId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PositionId",
                JsonPropertyName = "positionId",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("PositionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            // CreatePropertyInfo turns the values into a JsonPropertyInfo bound to these options,
            // so the converter lookup for long? happens against them.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info0);
            // MatchedIdentifier is a nullable string, but its reflection lookup asks for
            // typeof(string). A nullable reference annotation does not change the runtime type,
            // unlike long? above.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                // The AttributeProviderFactory runs only when the property's attribute provider is
                // requested. It searches public and non-public instance properties by name and
                // exact return type, so renaming or retyping the property makes GetProperty return
                // null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).MatchedIdentifier,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MatchedIdentifier",
                JsonPropertyName = "matchedIdentifier",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("MatchedIdentifier", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            // SolleViaCallId is written and read under the JSON name "callId", not a camel-cased
            // form of its CLR name, so payloads must use callId. Its constructor parameter entry
            // still uses the CLR name.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).SolleViaCallId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SolleViaCallId",
                JsonPropertyName = "callId",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("SolleViaCallId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            // Like MatchedIdentifier, this entry gets no IsRequired or nullability flags after
            // creation, so a payload may omit callId or set it to null.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            // From is a non-nullable string, unlike the two strings before it, which is why flags
            // follow its creation.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).From,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "From",
                JsonPropertyName = "from",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("From", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            // Marking From as required makes reading throw a JsonException when the "from" key is
            // absent. An explicit null still counts as present; the next two flags deal with that
            // case.
            properties[3].IsRequired = true;
            // IsGetNullable false rejects a null From on write, and IsSetNullable false rejects a
            // JSON null on read. Both take effect only when the options enable respecting nullable
            // annotations; otherwise null passes through.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // To follows the same pattern as From: the "to" key is required, and nulls are
            // rejected in both directions under nullable-annotation checks.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).To,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "To",
                JsonPropertyName = "to",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("To", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            // For example, a payload that carries from and referenceCallId but has no "to" key
            // fails to read because of this flag, even if every other member is well formed.
            properties[4].IsRequired = true;
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            // ReferenceCallId is the third and last property in the request that is both required
            // and non-nullable; the other two are From and To.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).ReferenceCallId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReferenceCallId",
                JsonPropertyName = "referenceCallId",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("ReferenceCallId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            // ReferenceCallId is required and non-nullable even though the parameter list marks
            // SolleViaCallId as nullable. A request without "referenceCallId" fails to read.
            properties[5].IsRequired = true;
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            // StartTime is a non-nullable DateTime value type, so it needs no nullability flags,
            // and a JSON null cannot be read into it. The options' DateTime converter, ISO 8601
            // text by default, sets its format.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).StartTime,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StartTime",
                JsonPropertyName = "startTime",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("StartTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info6);
            // RingTime has the same shape and rules as StartTime. Nothing here orders the two
            // values or checks that one comes before the other.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).RingTime,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RingTime",
                JsonPropertyName = "ringTime",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("RingTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info7);
            // Participants is declared as IReadOnlyList<PlatformParticipant>. Element metadata
            // comes from the options, and on read the serializer fills the interface with a
            // concrete list, a List<T> by default.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformParticipant>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).Participants,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Participants",
                JsonPropertyName = "participants",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("Participants", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformParticipant>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformParticipant>>(options, info8);
            // Participants is non-nullable but not required. A payload may leave out
            // "participants" entirely, and an explicit null is rejected only under
            // nullable-annotation checks.
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;
            // Dialogs mirrors Participants: it is a read-only list of PlatformDialog, not
            // required, and flagged non-nullable in both directions.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformDialog>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).Dialogs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Dialogs",
                JsonPropertyName = "dialogs",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("Dialogs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformDialog>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformDialog>>(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;
            // MediaLayout is the only property with an explicit converter: a
            // JsonStringEnumConverter passed through ExpandConverter with the options and true.
            // This member is therefore read and written as enum name text, not through the
            // number-based default enum converter.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SolleVia.PlatformClient.PlatformMediaLayout>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<global::SolleVia.PlatformClient.PlatformMediaLayout>)ExpandConverter(typeof(global::SolleVia.PlatformClient.PlatformMediaLayout),new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SolleVia.PlatformClient.PlatformMediaLayout>(), options, true),
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).MediaLayout,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MediaLayout",
                JsonPropertyName = "mediaLayout",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("MediaLayout", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::SolleVia.PlatformClient.PlatformMediaLayout), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SolleVia.PlatformClient.PlatformMediaLayout>(options, info10);
            // Cdr is nullable and optional. Its reflection lookup uses PlatformCallDetailRecord
            // without Nullable<>, which shows the type is a reference type; a struct would appear
            // as Nullable<...>, as long? does for PositionId.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SolleVia.PlatformClient.PlatformCallDetailRecord?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest),
                Converter = null,
                Getter = static obj => ((global::SolleVia.PlatformClient.PlatformCallStartRequest)obj).Cdr,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Cdr",
                JsonPropertyName = "cdr",
                AttributeProviderFactory = new global::System.Func<global::System.Reflection.ICustomAttributeProvider?>(static () => typeof(global::SolleVia.PlatformClient.PlatformCallStartRequest).GetProperty("Cdr", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::SolleVia.PlatformClient.PlatformCallDetailRecord), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)),
            };
            // Cdr gets no extra flags: it is not required, and its nullable annotation lets null
            // through in both directions.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SolleVia.PlatformClient.PlatformCallDetailRecord?>(options, info11);
            // Slots 0 through 11 here line up one for one with Positions 0 through 11 in
            // PlatformCallStartRequestCtorParamInit.
            return properties;
        }

        /// <summary>
        /// Lists every PlatformCallStartRequest member as a member initializer. IsMemberInitializer
        /// true means the value is supplied as an object-initializer assignment rather than as a
        /// real constructor argument, so deserialization can set init-only properties whose setters
        /// throw. Names are CLR property names, so SolleViaCallId pairs with the property whose
        /// JSON name is callId.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PlatformCallStartRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Positions 0 through 11 follow the same order as the properties array. IsNullable
                // records whether null is an acceptable value, and it is true for PositionId,
                // MatchedIdentifier, SolleViaCallId and Cdr only.
                Name = "PositionId",
                ParameterType = typeof(long?),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MatchedIdentifier",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SolleViaCallId",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // From, To and ReferenceCallId are non-nullable here and required in the property
                // metadata, so on read both the missing-key check and, when enabled, the null
                // check apply to them.
                Name = "From",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "To",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ReferenceCallId",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // StartTime and RingTime are DateTime value types, so IsNullable false matches the
                // fact that these slots cannot hold null.
                Name = "StartTime",
                ParameterType = typeof(global::System.DateTime),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RingTime",
                ParameterType = typeof(global::System.DateTime),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Participants",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformParticipant>),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Dialogs",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SolleVia.PlatformClient.PlatformDialog>),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // MediaLayout is a non-nullable enum, so IsNullable is false here. These parameter
                // values carry no converter; its text form comes from the converter set on the
                // property metadata.
                Name = "MediaLayout",
                ParameterType = typeof(global::SolleVia.PlatformClient.PlatformMediaLayout),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Cdr closes the list at Position 11, and it is nullable, so a "cdr": null value
                // is accepted on read.
                Name = "Cdr",
                ParameterType = typeof(global::SolleVia.PlatformClient.PlatformCallDetailRecord),
                Position = 11,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Returns the PlatformCallStatus metadata, resolving it once through Options.GetTypeInfo
        /// and caching it in _PlatformCallStatus; later reads return the cached object. The ??= is
        /// not atomic, so two threads reading for the first time together may each resolve it, and
        /// the last write is kept.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus> PlatformCallStatus
        {
            // The cast holds because GetTypeInfo is asked for exactly this type. If the resolvers
            // cannot describe the type, GetTypeInfo throws rather than returning null.
            get => _PlatformCallStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus>)Options.GetTypeInfo(typeof(global::SolleVia.PlatformClient.PlatformCallStatus));
        }

        /// <summary>
        /// Builds PlatformCallStatus metadata for the given options. If
        /// TryGetTypeInfoForRuntimeCustomConverter returns false, a JsonTypeInfo over the default
        /// enum converter is built, which writes the enum as its underlying number.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus> Create_PlatformCallStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the helper returns true, its out value is kept as it is. On either branch, the
            // result continues to the resolver stamp below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleVia.PlatformClient.PlatformCallStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus> jsonTypeInfo))
            {
                // CreateValueInfo treats the enum as a single JSON value with no properties, so
                // the converter alone reads and writes it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SolleVia.PlatformClient.PlatformCallStatus>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::SolleVia.PlatformClient.PlatformCallStatus>(options));
            }

            // Records this context as the resolver that produced the metadata. It is set after
            // both branches, so every JsonTypeInfo returned here carries it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Uses the same caching pattern as PlatformCallStatus, for the nullable form. The two
        /// caches are separate, so resolving one does not fill the other.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus?> NullablePlatformCallStatus
        {
            get => _NullablePlatformCallStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus?>)Options.GetTypeInfo(typeof(global::SolleVia.PlatformClient.PlatformCallStatus?));
        }

        /// <summary>
        /// Builds metadata for PlatformCallStatus? by wrapping the converter of the underlying
        /// enum. For example, a JSON null reads as a value with HasValue false, while a number
        /// reads exactly as it would for PlatformCallStatus.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus?> Create_NullablePlatformCallStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleVia.PlatformClient.PlatformCallStatus?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallStatus?> jsonTypeInfo))
            {
                // GetNullableConverter looks up the PlatformCallStatus converter through the
                // options, so a converter configured for the plain enum also shapes the nullable
                // form.
                var nullableConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::SolleVia.PlatformClient.PlatformCallStatus>(options);
                // CreateValueInfo is used here too, because the nullable wrapper is also a single
                // JSON value.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SolleVia.PlatformClient.PlatformCallStatus?>(options, nullableConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the PlatformCallType metadata. It is cached in _PlatformCallType on first read
        /// and resolved through Options.GetTypeInfo, as for the status enum.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallType> PlatformCallType
        {
            get => _PlatformCallType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallType>)Options.GetTypeInfo(typeof(global::SolleVia.PlatformClient.PlatformCallType));
        }

        /// <summary>
        /// Builds PlatformCallType metadata with the same two branches as
        /// Create_PlatformCallStatus. It uses the helper's result when
        /// TryGetTypeInfoForRuntimeCustomConverter returns true; otherwise it builds a value info
        /// over the default enum converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallType> Create_PlatformCallType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SolleVia.PlatformClient.PlatformCallType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallType> jsonTypeInfo))
            {
                // Without a custom converter, a call type is written as its underlying integer,
                // and reading accepts that integer form.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SolleVia.PlatformClient.PlatformCallType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::SolleVia.PlatformClient.PlatformCallType>(options));
            }

            // The stamp comes after the branch, so metadata from the helper and metadata built
            // here both name this context as their origin.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the nullable PlatformCallType metadata, cached separately from the non-nullable
        /// form and resolved through Options.GetTypeInfo for typeof(PlatformCallType?).
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallType?> NullablePlatformCallType
        {
            get => _NullablePlatformCallType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SolleVia.PlatformClient.PlatformCallType?>)Options.GetTypeInfo(typeof(global::SolleVia.PlatformClient.PlatformCallType?));
        }
    }
}
