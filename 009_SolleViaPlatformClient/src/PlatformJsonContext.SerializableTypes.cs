using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient;

// ===========================================================================
// AOT-SAFE SERIALIZATION CONTEXT
// ===========================================================================
// The `JsonSerializable` attributes here cause the source generator to emit
// `JsonTypeInfo` metadata for every listed type, so serialization works
// without runtime reflection.
// ===========================================================================
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(PlatformCallRegistration))]
[JsonSerializable(typeof(PlatformCallStartRequest))]
[JsonSerializable(typeof(PlatformCallResponse))]
[JsonSerializable(typeof(PlatformCallDetailRecord))]
[JsonSerializable(typeof(PlatformPosition[]))]
[JsonSerializable(typeof(PlatformLocationRecord))]
[JsonSerializable(typeof(WebSocketPlatformMediaSession.PlatformMediaMetadata))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(Dictionary<string, object?>))]
[JsonSerializable(typeof(List<object?>))]
[JsonSerializable(typeof(object[]))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(DateTimeOffset))]
[JsonSerializable(typeof(Guid))]
[JsonSerializable(typeof(sbyte))]
[JsonSerializable(typeof(short))]
[JsonSerializable(typeof(ushort))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(uint))]
[JsonSerializable(typeof(long))]
[JsonSerializable(typeof(ulong))]
[JsonSerializable(typeof(float))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(decimal))]
internal partial class PlatformJsonContext : JsonSerializerContext;
