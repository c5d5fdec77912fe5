using System.Runtime.Serialization;

namespace ObmeNo.Models.Realtime
{
    /// <summary>
    /// Direction of a CDR-bearing call. UNKNOWN is the pre-resolution sentinel:
    /// a freshly constructed row carries it until the correct value is known.
    /// </summary>
    public enum CallType
    {
        /// <summary>
        /// Values are written as their EnumMember strings, so renaming a member alone keeps stored
        /// text stable, but changing a Value string breaks rows already persisted.
        /// </summary>
        [EnumMember(Value = "UNKNOWN")]
        UNKNOWN,
        [EnumMember(Value = "INCOMING")]
        INCOMING,
        [EnumMember(Value = "OUTGOING")]
        OUTGOING,
        [EnumMember(Value = "INTERNAL")]
        INTERNAL,

        /// <summary>
        /// Transfer directions sit beside the plain directions, so one call leg carries either a
        /// direction or a transfer role, never both.
        /// </summary>
        [EnumMember(Value = "TRANSFERRED_OUT")]
        TRANSFERRED_OUT,

        [EnumMember(Value = "TRANSFERRED_IN")]
        TRANSFERRED_IN,

        [EnumMember(Value = "ADMIN")]
        ADMIN,

        [EnumMember(Value = "ALARM")]
        ALARM
    }

    /// <summary>
    /// Names why a call record came from another one; PARK pairs with the CdrParkOutcome values
    /// below.
    /// </summary>
    public enum CdrTransferredFromReason
    {
        [EnumMember(Value = "NEAL_HANDOFF")]
        NEAL_HANDOFF,

        [EnumMember(Value = "PBX_TRANSFER")]
        PBX_TRANSFER,

        [EnumMember(Value = "PARK")]
        PARK
    }

    public enum CdrParkOutcome
    {
        /// <summary>
        /// PENDING holds while a call is parked; the other three values end that park.
        /// </summary>
        [EnumMember(Value = "PENDING")]
        PENDING,

        [EnumMember(Value = "UNPARKED")]
        UNPARKED,

        [EnumMember(Value = "ABANDONED")]
        ABANDONED,

        [EnumMember(Value = "EXPIRED")]
        EXPIRED
    }

    /// <summary>
    /// MISSED and CANCELLED differ only by direction, so code picking between them must check the
    /// call type first.
    /// </summary>
    public enum CallCdrStatus
    {
        [EnumMember(Value = "INITIATED")]
        INITIATED,

        [EnumMember(Value = "RINGING")]
        RINGING,

        [EnumMember(Value = "CONNECTED")]
        CONNECTED,

        /// <summary>
        /// Incoming call that terminated without ever sending media the capture relay observed.
        /// </summary>
        [EnumMember(Value = "MISSED")]
        MISSED,

        /// <summary>
        /// Outgoing call that terminated without ever sending media the capture relay observed.
        /// </summary>
        [EnumMember(Value = "CANCELLED")]
        CANCELLED,

        /// <summary>
        /// COMPLETED and FAILED close a record; later status changes should not reopen it.
        /// </summary>
        [EnumMember(Value = "COMPLETED")]
        COMPLETED,

        [EnumMember(Value = "FAILED")]
        FAILED
    }
}
