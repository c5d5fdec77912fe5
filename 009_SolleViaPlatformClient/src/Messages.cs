using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient
{
    /// <summary>
    /// Represents a SIP call lifecycle inside the SolleVia Platform.
    /// </summary>
    public sealed class PlatformCallStartRequest
    {
        /// <summary>Integration-owned opaque handle for this call leg.</summary>
        [JsonPropertyName("positionId")]
        public long? PositionId { get; init; }

        /// <summary>Free-text integration identifier, treated as an opaque string.</summary>
        [JsonPropertyName("matchedIdentifier")]
        public string? MatchedIdentifier { get; init; }

        /// <inheritdoc cref="PlatformCallResponse.Id">The short call identifier, created by the platform.</inheritdoc>
        [JsonPropertyName("callId")]
        public string? SolleViaCallId { get; init; }

        /// <summary>From SIP URI.</summary>
        [JsonPropertyName("from")]
        public required string From { get; init; }

        /// <summary>To SIP URI.</summary>
        [JsonPropertyName("to")]
        public required string To { get; init; }
        /// <summary>A unique identifier for this call, used when matching dialogs to the call.</summary>
        [JsonPropertyName("referenceCallId")]
        public required string ReferenceCallId { get; init; }

        /// <summary>SIP INVITE timestamp.</summary>
        [JsonPropertyName("startTime")]
        public DateTime StartTime { get; init; }

        /// <summary>First 180 timestamp.</summary>
        [JsonPropertyName("ringTime")]
        public DateTime RingTime { get; init; }

        /// <summary>Initial CDR.</summary>
        [JsonPropertyName("cdr")]
        public PlatformCallDetailRecord? Cdr { get; init; }

        /// <summary>
        /// Participants attached at call start.
        /// </summary>
        [JsonPropertyName("participants")]
        public IReadOnlyList<PlatformParticipant> Participants { get; init; } =
            Array.Empty<PlatformParticipant>();

        /// <summary>Dialogs attached at call start (optional).</summary>
        [JsonPropertyName("dialogs")]
        public IReadOnlyList<PlatformDialog> Dialogs { get; init; } = Array.Empty<PlatformDialog>();

        /// <summary>Audio routing layout.</summary>
        [JsonConverter(typeof(JsonStringEnumConverter<PlatformMediaLayout>))]
        [JsonPropertyName("mediaLayout")]
        public PlatformMediaLayout MediaLayout { get; init; } = PlatformMediaLayout.SeparateParticipantChannels;
    }

    /// <summary>
    /// Platform response to a call start.
    /// </summary>
    public sealed class PlatformCallResponse
    {
        /// <summary>The short call identifier, created by the platform.</summary>
        public string? Id { get; init; }

        /// <summary>Integration-owned opaque handle for this call leg, as stored by the platform.</summary>
        public long PositionId { get; init; }
    }
}
