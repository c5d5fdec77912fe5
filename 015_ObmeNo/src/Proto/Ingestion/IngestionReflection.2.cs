#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ObmeNo.Proto.Ingestion {

  /// <summary>Holder for reflection information generated from proto/ingestion.proto</summary>
  public static partial class IngestionReflection {
    #region Descriptor
    /// <summary>File descriptor for proto/ingestion.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property triggers the static constructor first, so callers never see the
      // field unset unless that constructor threw.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and never reassigned, so every caller shares one
    /// descriptor for the whole process.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this type initializer once per application domain, before the first member
    /// access, and does not let other threads see the class half-built. If any step here throws,
    /// the runtime wraps it in a TypeInitializationException, and every later use of this class
    /// fails the same way for the life of the process.
    /// </summary>
    static IngestionReflection() {
      // The pieces are joined and Base64-decoded into the serialized descriptor of the whole proto
      // file. A single wrong character makes Convert.FromBase64String throw a FormatException,
      // which leaves this class unusable.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChVwcm90by9pbmdlc3Rpb24ucHJvdG8SFW5ldC5nb3Z3b3J4LmluZ2VzdGlv",
            "biKkAgoNSW5nZXN0UmVxdWVzdBI2CgpzdGFydF9jYWxsGAEgASgLMiAubmV0",
            "LmdvdndvcnguaW5nZXN0aW9uLlN0YXJ0Q2FsbEgAEjIKBWF1ZGlvGAIgASgL",
            "MiEubmV0LmdvdndvcnguaW5nZXN0aW9uLkF1ZGlvRnJhbWVIABI0CgZzaWdu",
            "YWwYAyABKAsyIi5uZXQuZ292d29yeC5pbmdlc3Rpb24uU2lnbmFsRnJhbWVI",
            "ABIuCgNhcHAYBCABKAsyHy5uZXQuZ292d29yeC5pbmdlc3Rpb24uQXBwRnJh",
            "bWVIABI4Cgdjb250cm9sGAUgASgLMiUubmV0LmdvdndvcnguaW5nZXN0aW9u",
            "LkNvbnRyb2xDb21tYW5kSABCBwoFZnJhbWUi1AEKDkluZ2VzdFJlc3BvbnNl",
            "EhMKC3NlcXVlbmNlX2lkGAEgASgJEhAKCGFjY2VwdGVkGAIgASgIEhMKC2Fj",
            "a19zdWJqZWN0GAMgASgJEg4KBmVycm9ycxgEIAMoCRJFCghtZXRhZGF0YRgF",
            "IAMoCzIzLm5ldC5nb3Z3b3J4LmluZ2VzdGlvbi5Jbmdlc3RSZXNwb25zZS5N",
            "ZXRhZGF0YUVudHJ5Gi8KDU1ldGFkYXRhRW50cnkSCwoDa2V5GAEgASgJEg0K",
            "BXZhbHVlGAIgASgJOgI4ASJWCglJbmdlc3RBY2sSEwoLc2VxdWVuY2VfaWQY",
            "ASABKAkSEAoIYWNjZXB0ZWQYAiABKAgSEwoLYWNrX3N1YmplY3QYAyABKAkS",
            "DQoFZXJyb3IYBCABKAki1gEKCVN0YXJ0Q2FsbBIPCgdjYWxsX2lkGAEgASgJ",
            "EhEKCXRlbmFudF9pZBgCIAEoCRITCgtwb3NpdGlvbl9pZBgDIAEoCRISCgpz",
            "ZXNzaW9uX2lkGAQgASgJEjgKBHRhZ3MYBSADKAsyKi5uZXQuZ292d29yeC5p",
            "bmdlc3Rpb24uU3RhcnRDYWxsLlRhZ3NFbnRyeRIVCg1zdGFydGVkX2F0X21z",
            "GAYgASgDGisKCVRhZ3NFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiAB",
            "KAk6AjgBIrMDCgpBdWRpb0ZyYW1lEjYKBWNvZGVjGAEgASgOMicubmV0Lmdv",
            "dndvcnguaW5nZXN0aW9uLkF1ZGlvRnJhbWUuQ29kZWMSEgoKYXVkaW9fZGF0",
            "YRgCIAEoDBIWCg5zYW1wbGVfcmF0ZV9oehgDIAEoBRIVCg1jaGFubmVsX2Nv",
            "dW50GAQgASgFEhQKDHRpbWVzdGFtcF9tcxgFIAEoAxITCgtlbmRfb2ZfY2Fs",
            "bBgGIAEoCBJFCgphdHRyaWJ1dGVzGAcgAygLMjEubmV0LmdvdndvcnguaW5n",
            "ZXN0aW9uLkF1ZGlvRnJhbWUuQXR0cmlidXRlc0VudHJ5EhMKC3NlcXVlbmNl",
            "X2lkGAggASgJEhsKE2NsaWVudF90aW1lc3RhbXBfbXMYCSABKAMaMQoPQXR0",
            "cmlidXRlc0VudHJ5EgsKA2tleRgBIAEoCRINCgV2YWx1ZRgCIAEoCToCOAEi",
            "UwoFQ29kZWMSEQoNQ09ERUNfVU5LTk9XThAAEhAKDFBDTV9MSU5FQVIxNhAB",
            "Eg0KCVBDTV9NVUxBVxACEgwKCFBDTV9BTEFXEAMSCAoET1BVUxAEIpkDCgtT",
            "aWduYWxGcmFtZRI9Cghwcm90b2NvbBgBIAEoDjIrLm5ldC5nb3Z3b3J4Lmlu",
            "Z2VzdGlvbi5TaWduYWxGcmFtZS5Qcm90b2NvbBISCgpldmVudF90eXBlGAIg",
            "ASgJEhYKDnBheWxvYWRfZm9ybWF0GAMgASgJEg8KB3BheWxvYWQYBCABKAwS",
            "RgoKYXR0cmlidXRlcxgFIAMoCzIyLm5ldC5nb3Z3b3J4LmluZ2VzdGlvbi5T",
            "aWduYWxGcmFtZS5BdHRyaWJ1dGVzRW50cnkSFAoMdGltZXN0YW1wX21zGAYg",
            "ASgDEhMKC3NlcXVlbmNlX2lkGAcgASgJEhsKE2NsaWVudF90aW1lc3RhbXBf",
            "bXMYCCABKAMaMQoPQXR0cmlidXRlc0VudHJ5EgsKA2tleRgBIAEoCRINCgV2",
            "YWx1ZRgCIAEoCToCOAEiSwoIUHJvdG9jb2wSFAoQUFJPVE9DT0xfVU5LTk9X",
            "ThAAEgcKA1NJUBABEgoKBldFQlJUQxACEggKBFBTVE4QAxIKCgZDVVNUT00Q",
            "ZCKJAgoIQXBwRnJhbWUSFAoMbWVzc2FnZV90eXBlGAEgASgJEhYKDnBheWxv",
            "YWRfZm9ybWF0GAIgASgJEg8KB3BheWxvYWQYAyABKAwSQwoKYXR0cmlidXRl",
            "cxgEIAMoCzIvLm5ldC5nb3Z3b3J4LmluZ2VzdGlvbi5BcHBGcmFtZS5BdHRy",
            "aWJ1dGVzRW50cnkSFAoMdGltZXN0YW1wX21zGAUgASgDEhMKC3NlcXVlbmNl",
            "X2lkGAYgASgJEhsKE2NsaWVudF90aW1lc3RhbXBfbXMYByABKAMaMQoPQXR0",
            "cmlidXRlc0VudHJ5EgsKA2tleRgBIAEoCRINCgV2YWx1ZRgCIAEoCToCOAEi",
            "qQEKDkNvbnRyb2xDb21tYW5kEg8KB2NvbW1hbmQYASABKAkSQQoGcGFyYW1z",
            "GAIgAygLMjEubmV0LmdvdndvcnguaW5nZXN0aW9uLkNvbnRyb2xDb21tYW5k",
            "LlBhcmFtc0VudHJ5EhQKDHRpbWVzdGFtcF9tcxgDIAEoAxotCgtQYXJhbXNF",
            "bnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6AjgBIiUKEkhlYWx0",
            "aENoZWNrUmVxdWVzdBIPCgdzZXJ2aWNlGAEgASgJIqMCChNIZWFsdGhDaGVj",
            "a1Jlc3BvbnNlEkgKBnN0YXR1cxgBIAEoDjI4Lm5ldC5nb3Z3b3J4LmluZ2Vz",
            "dGlvbi5IZWFsdGhDaGVja1Jlc3BvbnNlLlNlcnZpbmdTdGF0dXMSSAoHZGV0",
            "YWlscxgCIAMoCzI3Lm5ldC5nb3Z3b3J4LmluZ2VzdGlvbi5IZWFsdGhDaGVj",
            "a1Jlc3BvbnNlLkRldGFpbHNFbnRyeRouCgxEZXRhaWxzRW50cnkSCwoDa2V5",
            "GAEgASgJEg0KBXZhbHVlGAIgASgJOgI4ASJICg1TZXJ2aW5nU3RhdHVzEgsK",
            "B1VOS05PV04QABILCgdTRVJWSU5HEAESDwoLTk9UX1NFUlZJTkcQAhIMCghE",
            "RUdSQURFRBADMtMDChBJbmdlc3Rpb25HYXRld2F5ElkKBkluZ2VzdBIkLm5l",
            "dC5nb3Z3b3J4LmluZ2VzdGlvbi5Jbmdlc3RSZXF1ZXN0GiUubmV0Lmdvdndv",
            "cnguaW5nZXN0aW9uLkluZ2VzdFJlc3BvbnNlKAEwARJVCg5TZW5kQXVkaW9G",
            "cmFtZRIhLm5ldC5nb3Z3b3J4LmluZ2VzdGlvbi5BdWRpb0ZyYW1lGiAubmV0",
            "LmdvdndvcnguaW5nZXN0aW9uLkluZ2VzdEFjaxJXCg9TZW5kU2lnbmFsRXZl",
            "bnQSIi5uZXQuZ292d29yeC5pbmdlc3Rpb24uU2lnbmFsRnJhbWUaIC5uZXQu",
            "Z292d29yeC5pbmdlc3Rpb24uSW5nZXN0QWNrElMKDlNlbmRBcHBNZXNzYWdl",
            "Eh8ubmV0LmdvdndvcnguaW5nZXN0aW9uLkFwcEZyYW1lGiAubmV0Lmdvdndv",
            "cnguaW5nZXN0aW9uLkluZ2VzdEFjaxJfCgZIZWFsdGgSKS5uZXQuZ292d29y",
            "eC5pbmdlc3Rpb24uSGVhbHRoQ2hlY2tSZXF1ZXN0GioubmV0Lmdvdndvcngu",
            "aW5nZXN0aW9uLkhlYWx0aENoZWNrUmVzcG9uc2VCSgokbmV0Lmdvdndvcngu",
            "aW5nZXN0aW9uLmdycGMuZ2VuZXJhdGVkUAGqAh9HV1dvcmtlclNlcnZpY2Uu",
            "UHJvdG8uSW5nZXN0aW9uYgZwcm90bzM="));
      // The empty dependency array means this descriptor is built without linking to any other
      // file descriptor. The entries in the type-info list must follow the order of the messages
      // in the decoded data. In each entry, the property-name array must follow that message's
      // field order, or reflection would bind fields to the wrong properties. "Frame" is
      // IngestRequest's single oneof, which holds its five frame kinds. The single null nested
      // entry in the map-bearing messages stands for their map entry type, which has no generated
      // class. The enum arrays link Codec, Protocol and ServingStatus by type.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.IngestRequest), global::ObmeNo.Proto.Ingestion.IngestRequest.Parser, new[]{ "StartCall", "Audio", "Signal", "App", "Control" }, new[]{ "Frame" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.IngestResponse), global::ObmeNo.Proto.Ingestion.IngestResponse.Parser, new[]{ "SequenceId", "Accepted", "AckSubject", "Errors", "Metadata" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.IngestAck), global::ObmeNo.Proto.Ingestion.IngestAck.Parser, new[]{ "SequenceId", "Accepted", "AckSubject", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.StartCall), global::ObmeNo.Proto.Ingestion.StartCall.Parser, new[]{ "CallId", "TenantId", "PositionId", "SessionId", "Tags", "StartedAtMs" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.AudioFrame), global::ObmeNo.Proto.Ingestion.AudioFrame.Parser, new[]{ "Codec", "AudioData", "SampleRateHz", "ChannelCount", "TimestampMs", "EndOfCall", "Attributes", "SequenceId", "ClientTimestampMs" }, null, new[]{ typeof(global::ObmeNo.Proto.Ingestion.AudioFrame.Types.Codec) }, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.SignalFrame), global::ObmeNo.Proto.Ingestion.SignalFrame.Parser, new[]{ "Protocol", "EventType", "PayloadFormat", "Payload", "Attributes", "TimestampMs", "SequenceId", "ClientTimestampMs" }, null, new[]{ typeof(global::ObmeNo.Proto.Ingestion.SignalFrame.Types.Protocol) }, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.AppFrame), global::ObmeNo.Proto.Ingestion.AppFrame.Parser, new[]{ "MessageType", "PayloadFormat", "Payload", "Attributes", "TimestampMs", "SequenceId", "ClientTimestampMs" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.ControlCommand), global::ObmeNo.Proto.Ingestion.ControlCommand.Parser, new[]{ "Command", "Params", "TimestampMs" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.HealthCheckRequest), global::ObmeNo.Proto.Ingestion.HealthCheckRequest.Parser, new[]{ "Service" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObmeNo.Proto.Ingestion.HealthCheckResponse), global::ObmeNo.Proto.Ingestion.HealthCheckResponse.Parser, new[]{ "Status", "Details" }, null, new[]{ typeof(global::ObmeNo.Proto.Ingestion.HealthCheckResponse.Types.ServingStatus) }, null, new pbr::GeneratedClrTypeInfo[] { null, })
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
#pragma warning restore 1591, 0612, 3021, 8981
