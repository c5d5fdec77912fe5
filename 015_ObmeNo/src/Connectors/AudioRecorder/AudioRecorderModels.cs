using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeNo.Connectors.AudioRecorder
{
    /// <summary>
    /// Request model for DynamicQuery API call
    /// </summary>
    public class DynamicQueryRequest
    {
        /// <summary>
        /// User ID for authentication - MUST be an integer for Syravex API
        /// </summary>
        public int UserID { get; set; }

        /// <summary>
        /// Conditions as a raw string
        /// </summary>
        public string ConditionsString { get; set; }

        /// <summary>
        /// Time period for query
        /// </summary>
        [JsonPropertyName("period")]
        public QueryPeriod Period { get; set; }

        /// <summary>
        /// List of groups to retrieve in the response
        /// </summary>
        public List<string> RequestedGroups { get; set; }

        /// <summary>
        /// List of columns to retrieve in the response
        /// </summary>
        public List<string> RequestedColumns { get; set; }

        /// <summary>
        /// Command timeout in seconds
        /// </summary>
        public int? CommandTimoutSeconds { get; set; } = 30;
    }

    /// <summary>
    /// Time period for a query
    /// </summary>
    public class QueryPeriod
    {
        /// <summary>
        /// With the request options, null period strings are left out of the JSON instead of being
        /// written as null.
        /// </summary>
        public string BeginPeriod { get; set; }
        public string EndPeriod { get; set; }
        public string TimeOfDateBegin { get; set; }
        public string TimeOfDateEnd { get; set; }
        /// <summary>
        /// Days is a non-nullable int, so it is always serialized, as 0 when unset, even with the
        /// request options that skip nulls.
        /// </summary>
        public int Days { get; set; }
        /// <summary>
        /// Type defaults to "Absolute", so a new period is absolute unless the caller changes it.
        /// </summary>
        public string Type { get; set; } = "Absolute";
    }

    /// <summary>
    /// Raw DataSet response
    /// </summary>
    public class DataSetResponse
    {
        /// <summary>
        /// Both lists stay null when the response lacks them, so readers must check for null before
        /// iterating.
        /// </summary>
        public List<SessionData> Sessions { get; set; }
        public List<QDIData> QDI { get; set; }
    }

    /// <summary>
    /// Individual session data from Syravex (flattened structure)
    /// </summary>
    public class SessionData
    {
        /// <summary>
        /// This is the first source GetStartTime tries; it is read as text and parsed there with
        /// the current culture.
        /// </summary>
        [JsonPropertyName("AUDIO_START_TIME")]
        public string? AudioStartTimeString { get; set; }

        /// <summary>
        /// The flexible converter lets these time fields deserialize from the response into
        /// DateTimeOffset values; missing fields stay null.
        /// </summary>
        [JsonPropertyName("audio_start_time_gmt")]
        [JsonConverter(typeof(FlexibleDateTimeOffsetConverter))]
        public DateTimeOffset? audio_start_time_gmt { get; set; }

        [JsonPropertyName("audio_start_time1")]
        [JsonConverter(typeof(FlexibleDateTimeOffsetConverter))]
        public DateTimeOffset? audio_start_time1 { get; set; }

        // End time
        [JsonPropertyName("audio_end_time")]
        [JsonConverter(typeof(FlexibleDateTimeOffsetConverter))]
        public DateTimeOffset? audio_end_time { get; set; }

        // Database source
        public string source_db { get; set; }

        // Session ID
        public long? sid { get; set; }

        // Office/Site ID
        public int? site_id { get; set; }

        // Channel number
        public long? audio_ch_num { get; set; }

        /// <summary>
        /// Nullable numeric fields stay null when the field is absent from the response, and a zero
        /// means the value was actually sent.
        /// </summary>
        public int? audio_module_num { get; set; }

        // Transaction ID
        public string transaction_id { get; set; }

        public long? personal_id { get; set; }

        public string personal_name { get; set; }

        public int? personal_tag { get; set; }

        public long? call_id { get; set; }

        public string switch_call_id { get; set; }

        public string switch_name { get; set; }

        public long? switch_id { get; set; }

        public int? interaction_type_id { get; set; }

        public string interaction_type { get; set; }

        public int? media_type_bit_mask { get; set; }

        public int? direction { get; set; }

        // Dialed number
        public string dnis { get; set; }

        public string ani { get; set; }

        public int? extension { get; set; }

        public string string_extension { get; set; }

        public string pbx_login_id { get; set; }

        // Duration
        public int? duration_seconds { get; set; }

        public int? wrapup_time_in_seconds { get; set; }

        public string wrapup_time { get; set; }

        public string total_hold_time { get; set; }

        public int? session_total_hold_time_in_seconds { get; set; }

        public int? session_number_of_holds { get; set; }

        public int? eval_count { get; set; }

        public int? evaluated_by_me { get; set; }

        public int? num_of_ccq_evals { get; set; }

        public int? screens_exists { get; set; }

        public int? screens_module { get; set; }

        // Tenant ID
        public int? tenant_id { get; set; }

        // Organization ID
        public long? org_id { get; set; }

        public string n2_sibling_transaction_id { get; set; }

        public bool? is_no_cti { get; set; }

        public bool? is_mute { get; set; }

        // ALI/E911 fields
        public string ali_latitude { get; set; }
        public string ali_longitude { get; set; }
        public string ali_street_address { get; set; }
        public string ali_caller_name { get; set; }
        public string ali_caller_number { get; set; }
        public string ali_state { get; set; }
        public string ali_zip_code { get; set; }
        public string ali_callback_number { get; set; }

        /// <summary>
        /// Get structured start time - parses the string if available
        /// </summary>
        public DateTime GetStartTime()
        {
            // Try multiple sources for the start time
            if (!string.IsNullOrEmpty(AudioStartTimeString) && 
                DateTime.TryParse(AudioStartTimeString, out DateTime parsedTime))
            {
                // Only the local-time string loses its kind; the result is always Unspecified, so
                // callers must not treat it as local or UTC.
                return DateTime.SpecifyKind(parsedTime, DateTimeKind.Unspecified);
            }
            
            // Try audio_start_time1
            if (audio_start_time1.HasValue)
            {
                // DateTime of a DateTimeOffset keeps the clock time of its own offset and drops
                // the offset, so the result also has kind Unspecified.
                return audio_start_time1.Value.DateTime;
            }
            
            // Try audio_start_time_gmt
            if (audio_start_time_gmt.HasValue)
            {
                // Reached only when both the local string and audio_start_time1 are missing or the
                // string fails to parse; the clock time here is that of the gmt value's offset, so
                // it can differ from the other two sources by the zone gap.
                return audio_start_time_gmt.Value.DateTime;
            }
            
            // DateTime.MinValue marks "no start time found"; GetEndTime checks for it before
            // adding the duration.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Get calculated end time
        /// </summary>
        public DateTime GetEndTime()
        {
            // An explicit end time wins even if it disagrees with start plus duration_seconds.
            if (audio_end_time.HasValue)
            {
                return audio_end_time.Value.DateTime;
            }
            
            // Example: start 10:00:00 with duration_seconds 125 gives an end of 10:02:05.
            if (duration_seconds.HasValue)
            {
                var start = GetStartTime();
                // Skipping the addition here keeps the "no start time" marker intact and avoids
                // adding to DateTime.MinValue.
                if (start != DateTime.MinValue)
                {
                    return start.AddSeconds(duration_seconds.Value);
                }
            }
            
            // With no end time and no usable duration, the end equals the start, which means a
            // zero-length session or DateTime.MinValue.
            return GetStartTime();
        }
    }

    /// <summary>
    /// QDI (Query Data Info) metadata
    /// </summary>
    public class QDIData
    {
        /// <summary>
        /// Times are kept as raw strings; nothing in this type parses them.
        /// </summary>
        public string? TIME_FROM { get; set; }
        public string? TIME_TO { get; set; }
        public string? REL_TIME_FROM { get; set; }
        public string? REL_TIME_TO { get; set; }
    }

    /// <summary>
    /// Request model for Syravex file download
    /// </summary>
    public class RecordingDownloadRequest
    {
        /// <summary>
        /// Whether the response should be encrypted
        /// </summary>
        [JsonPropertyName("encrypted")]
        public bool Encrypted { get; set; }

        /// <summary>
        /// A new request asks for audio only; replacing the list changes which media types are
        /// requested.
        /// </summary>
        [JsonPropertyName("types")]
        public List<string> Types { get; set; } = new List<string> { "Audio" };

        /// <summary>
        /// With these defaults the request body carries "as-recorded" and "wav" unless a caller
        /// overrides them.
        /// </summary>
        [JsonPropertyName("audio_format")]
        public string AudioFormat { get; set; } = "as-recorded";

        [JsonPropertyName("container_format")]
        public string ContainerFormat { get; set; } = "wav";
    }

    // <summary>
    // Response holding an array of INUM data objects
    // </summary>
    public class InumResponse
    {
        /// <summary>
        /// Array of INUM data objects
        /// </summary>
        [JsonPropertyName("data")]
        public List<InumData>? Data { get; set; }
    }

    /// <summary>
    /// One INUM data object; its fields are kept as they arrive
    /// </summary>
    public class InumData
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Fields { get; set; }
    }

    /// <summary>
    /// JSON options configuration for consistent serialization
    /// </summary>
    public static class SyravexJsonOptions
    {
        /// <summary>
        /// Standard options for request serialization
        /// </summary>
        public static readonly JsonSerializerOptions RequestOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Standard options for response deserialization
        /// </summary>
        public static readonly JsonSerializerOptions ResponseOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        /// <summary>
        /// Options for logging/debugging
        /// </summary>
        public static readonly JsonSerializerOptions LoggingOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
