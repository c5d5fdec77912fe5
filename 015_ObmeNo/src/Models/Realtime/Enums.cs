/*
 * Enumerations for the realtime surface: audio codecs, participant and SIP dialog states, media
 * layout and position kinds. Only MediaLayout and PositionType carry EnumMember names, for
 * serializers that honor them.
 */
using System.Runtime.Serialization;

namespace ObmeNo.Models.Realtime
{
    /// <summary>
    /// Semantic audio codecs used on the worker internal surface.
    /// </summary>
    public enum AudioEncodings
    {
        G711U,
        G711A,
        GSM,
        G729,
        /// <summary>
        /// UNKNOWN is last, so default(AudioEncodings) is G711U, not UNKNOWN.
        /// </summary>
        UNKNOWN
    }

    public enum ParticipantState
    {
        CONNECTING,
        RINGING,
        EARLY_MEDIA,
        ACTIVE,
        ON_HOLD,
        TRANSFERRED,
        MERGED,
        LEFT,
        FAILED,
        CANCELLED
    }

    public enum DialogState
    {
        New, Early, Confirmed, Terminated,
        Failed        // last attempt for this call-id failed (4xx/5xx/6xx)
    }

    public enum MediaLayout
    {
        [EnumMember(Value = "MONO")]
        MONO,
        [EnumMember(Value = "DUAL")]
        DUAL
    }

    public enum PositionType
    {
        [EnumMember(Value = "TELEPHONY")]
        TELEPHONY,

        [EnumMember(Value = "SIMULATION")]
        SIMULATION,

        [EnumMember(Value = "RADIO")]
        RADIO
    }
}
