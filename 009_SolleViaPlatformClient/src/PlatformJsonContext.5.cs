#pragma warning disable CS0618 // Type or member is obsolete

namespace SolleVia.PlatformClient
{
    internal partial class PlatformJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext
        , global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns a new array on each call describing the five parameters of
        /// PlatformMediaMetadata's constructor, so the deserializer can pass JSON values as
        /// constructor arguments instead of setting properties. Position is the argument index, so
        /// the order here must match the constructor's signature. Three entries share type string,
        /// so swapping, say, the ParticipantId and DialogId positions would still look valid and
        /// would silently pass each value into the other's slot.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PlatformMediaMetadataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Name is the parameter name that incoming JSON properties are matched against. No
                // entry declares a default, so HasDefaultValue false and DefaultValue default say
                // the same thing for every parameter. Sequence is a ushort (0 to 65535) and
                // Timestamp a uint (0 to 4294967295), so a JSON Sequence of 70000 does not fit its
                // parameter and reading fails instead of wrapping the number around.
                Name = "ParticipantId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "DialogId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Encoding",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Sequence",
                ParameterType = typeof(ushort),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Timestamp",
                ParameterType = typeof(uint),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>> DictionaryStringObject
        {
            // Returns the cached metadata from the property's backing field, or on first read asks
            // Options for the Dictionary<string, object> metadata, casts it to the generic form
            // and stores it. The null check takes no lock, so two threads reading at once may both
            // call GetTypeInfo and the later assignment overwrites the earlier one. The cast
            // throws InvalidCastException if Options returns metadata for a different type.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, object>)));
        }

        /// <summary>
        /// Works on the options passed in rather than on Options, so the same builder can serve any
        /// options instance. The helper is consulted first, and the dictionary contract is built
        /// from scratch only when the helper yields nothing.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>> Create_DictionaryStringObject(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the helper returns true, its out value is used as is, and the creator, factory
            // and number-handling steps below are all skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, object>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>> jsonTypeInfo))
            {
                // SerializeHandler is null, so there is no generated fast path for writing and
                // serialization goes through the dictionary converter that the factory picks.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, object>>
                {
                    // Gives the deserializer an empty dictionary to fill one key at a time as it
                    // reads the JSON object.
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, object>(),
                    SerializeHandler = null,
                };

                // CreateDictionaryInfo fixes string as the key type and object as the value type.
                // Each value is therefore read and written the way a standalone object is handled
                // in Create_Object.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, object>, string, object>(options, objectInfo);
                // Null sets no number handling on the type itself, so the number handling of the
                // options in use applies to this contract.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches so that metadata from the helper also reports this context as
            // its originating resolver, not just the metadata built here.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>> IReadOnlyDictionaryStringObject
        {
            // Requests metadata for the IReadOnlyDictionary<string, object> interface type itself,
            // so the cached entry is keyed by the interface and not by Dictionary.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, object>)));
        }

        /// <summary>
        /// Follows the same steps as Create_DictionaryStringObject. Only the declared type, the
        /// creator's target and the factory differ.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>> Create_IReadOnlyDictionaryStringObject(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, object>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, object>>
                {
                    // An interface cannot be constructed, so the creator returns a concrete
                    // Dictionary<string, object>. A JSON object {"a":1} therefore reaches the
                    // caller as a Dictionary holding one entry under "a", seen through the
                    // interface.
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, object>(),
                    SerializeHandler = null,
                };

                // CreateIReadOnlyDictionaryInfo is the interface counterpart of
                // CreateDictionaryInfo. The latter's generic constraint requires a type deriving
                // from Dictionary, so it cannot be used for this declared type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>, string, object>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformCdrParticipant>> IReadOnlyListPlatformCdrParticipant
        {
            // Requests metadata for a read-only list of PlatformCdrParticipant. The element
            // metadata for PlatformCdrParticipant is resolved through the same options whenever
            // the list is read or written.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformCdrParticipant>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<PlatformCdrParticipant>)));
        }

        /// <summary>
        /// Builds the contract for IReadOnlyList&lt;PlatformCdrParticipant&gt;. The four list
        /// builders after it repeat these steps and change only the element type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformCdrParticipant>> Create_IReadOnlyListPlatformCdrParticipant(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<PlatformCdrParticipant>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformCdrParticipant>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<PlatformCdrParticipant>>
                {
                    // No creator is supplied for the interface type, so how a list instance is
                    // built on read is left to the enumerable converter chosen by
                    // CreateIEnumerableInfo.
                    ObjectCreator = null,
                    SerializeHandler = null,
                };

                // CreateIEnumerableInfo treats the type as a plain sequence of
                // PlatformCdrParticipant. A JSON array of three objects maps to three elements in
                // the same order, each read through the element's own metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<PlatformCdrParticipant>, PlatformCdrParticipant>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformDialog>> IReadOnlyListPlatformDialog
        {
            // Caches the metadata for IReadOnlyList<PlatformDialog> on first read, with the same
            // unlocked null check as the other properties.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformDialog>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<PlatformDialog>)));
        }

        /// <summary>
        /// Same contract shape as the participant lists, with PlatformDialog as the element type.
        /// Each array item is bound through PlatformDialog's own metadata, so an item that fails to
        /// bind fails the whole list.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformDialog>> Create_IReadOnlyListPlatformDialog(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<PlatformDialog>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformDialog>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<PlatformDialog>>
                {
                    ObjectCreator = null,
                    SerializeHandler = null,
                };

                // Uses the sequence factory here as well, so the declared type stays the interface
                // and the concrete instance comes from the converter, not from this code.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<PlatformDialog>, PlatformDialog>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformParticipant>> IReadOnlyListPlatformParticipant
        {
            // Caches the metadata for IReadOnlyList<PlatformParticipant>. This is a separate entry
            // from the PlatformCdrParticipant list, because the element types differ.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformParticipant>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<PlatformParticipant>)));
        }

        /// <summary>
        /// Same steps as the other read-only list builders, for PlatformParticipant elements.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformParticipant>> Create_IReadOnlyListPlatformParticipant(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<PlatformParticipant>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformParticipant>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<PlatformParticipant>>
                {
                    ObjectCreator = null,
                    SerializeHandler = null,
                };

                // An empty JSON array yields a list with zero elements. Each non-empty array is
                // read item by item through PlatformParticipant's metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<PlatformParticipant>, PlatformParticipant>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformRtpSource>> IReadOnlyListPlatformRtpSource
        {
            // Caches the metadata for IReadOnlyList<PlatformRtpSource>. The cast on first read
            // assumes Options returns metadata for exactly that list type.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformRtpSource>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<PlatformRtpSource>)));
        }

        /// <summary>
        /// Same steps as the other read-only list builders, for PlatformRtpSource elements.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformRtpSource>> Create_IReadOnlyListPlatformRtpSource(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<PlatformRtpSource>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PlatformRtpSource>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<PlatformRtpSource>>
                {
                    ObjectCreator = null,
                    SerializeHandler = null,
                };

                // The order of items in the JSON array is kept in the list, so index 0 of the
                // result is the first source in the input.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<PlatformRtpSource>, PlatformRtpSource>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
        {
            // Caches the metadata for a read-only list of strings.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>)));
        }

        /// <summary>
        /// Same steps as the other read-only list builders, with string elements, so no nested
        /// object metadata is involved.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
                {
                    ObjectCreator = null,
                    SerializeHandler = null,
                };

                // Each element goes through the string converter. ["a","b"] becomes two strings,
                // while a number element such as 5 is not turned into text and makes the read
                // fail.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<object>> ListObject
        {
            // Caches the metadata for the concrete List<object> type, separate from the object[]
            // entry at the end of the class.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<object>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<object>)));
        }

        /// <summary>
        /// Unlike the read-only list builders, this one names the concrete List type and supplies
        /// its own creator, so the list factory can be used.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<object>> Create_ListObject(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<object>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<object>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<object>>
                {
                    // Gives the deserializer an empty list, and each array item is added to it in
                    // order.
                    ObjectCreator = static () => new global::System.Collections.Generic.List<object>(),
                    SerializeHandler = null,
                };

                // CreateListInfo requires a type deriving from List of the element type. Elements
                // are typed object, so [1,"x"] yields two elements whose runtime form is whatever
                // the object converter produces.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<object>, object>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> DateTime
        {
            // Caches the DateTime metadata. DateTime is a value type, but the cache holds the
            // metadata object, not a DateTime value.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime)));
        }

        /// <summary>
        /// Scalar types need no collection settings, so the contract is only a converter wrapped as
        /// metadata. The number-handling step of the collection builders is also absent here.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> Create_DateTime(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> jsonTypeInfo))
            {
                // DateTimeConverter is the library's built-in DateTime converter, which reads and
                // writes ISO 8601 text. A JSON number is not accepted in place of a date.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTime>> NullableDateTime
        {
            // Caches the metadata for DateTime?, which is a different entry from the plain
            // DateTime one above.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTime>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.DateTime>)));
        }

        /// <summary>
        /// Builds the DateTime? contract. The converter comes from the options instead of being a
        /// fixed built-in one.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTime>> Create_NullableDateTime(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.DateTime>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTime>> jsonTypeInfo))
            {
                // GetNullableConverter wraps a DateTime converter obtained through the options. A
                // JSON null becomes null, and any other token is read as a DateTime.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTime>(options);
                // The wrapped converter is registered against DateTime?, so the nullable type, not
                // DateTime, is what this metadata describes.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.DateTime>>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            // Caches the DateTimeOffset metadata on first read.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset)));
        }

        /// <summary>
        /// Same scalar pattern as Create_DateTime, with the DateTimeOffset converter in its place.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                // The built-in DateTimeOffset converter keeps the UTC offset written in the text
                // as part of the value, so the local offset of a timestamp is not lost on reading.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Guid
        {
            // Caches the Guid metadata on first read.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid)));
        }

        /// <summary>
        /// Builds the Guid contract from the built-in Guid converter unless the helper supplies
        /// metadata first.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Create_Guid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> jsonTypeInfo))
            {
                // Guids are read from and written as JSON strings, so a bare number or an unquoted
                // token is rejected.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GuidConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement
        {
            // Caches the JsonElement metadata on first read.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement)));
        }

        /// <summary>
        /// Builds the JsonElement contract, used where a value is kept as raw JSON instead of being
        /// bound to a type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> Create_JsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonElement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> jsonTypeInfo))
            {
                // The JsonElement converter accepts any JSON token (object, array, string, number,
                // literal) and keeps it without mapping it to a .NET type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.JsonElementConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
        {
            // Caches the int metadata on first read.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
        }

        /// <summary>
        /// Builds the int contract. No number handling is set on it here, so any number handling in
        /// effect comes from the options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                // The Int32 converter reads JSON numbers in the int range. A value such as
                // 3000000000 is beyond 2147483647 and fails instead of being truncated.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
        {
            // Caches the long metadata on first read.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long)));
        }

        /// <summary>
        /// Builds the long contract in the same way as the int one, with a wider range.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
            {
                // The Int64 converter covers -9223372036854775808 to 9223372036854775807. The
                // 3000000000 rejected for int fits here.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> NullableInt64
        {
            // Caches the long? metadata, separate from the plain long entry.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>>)Options.GetTypeInfo(typeof(global::System.Nullable<long>)));
        }

        /// <summary>
        /// Builds the long? contract by wrapping the long converter instead of using a fixed one.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<long>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> jsonTypeInfo))
            {
                // The wrapper maps JSON null to null and reads any other token through the long
                // converter obtained from the options.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<long>>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> Object
        {
            // Caches the metadata for object, which the object-valued dictionaries and
            // List<object> above use for their values.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object>)Options.GetTypeInfo(typeof(object)));
        }

        /// <summary>
        /// Builds the contract for values declared as object.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> Create_Object(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<object>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> jsonTypeInfo))
            {
                // On read, the built-in object converter produces a JsonElement for the value by
                // default rather than a typed object. On write, the value's runtime type decides
                // how it is written.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<object>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.ObjectConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object[]> ObjectArray
        {
            // Caches the metadata for object[] on first read, through the same unlocked lookup on
            // Options and a cast to the generic form.
            get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object[]>)Options.GetTypeInfo(typeof(object[])));
        }
    }
}
#pragma warning restore CS0618
