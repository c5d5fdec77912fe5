/*
 * JSON wire names for media layout and position type; User is written as TELEPHONY,
 * SharedCallChannel as MONO.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient;

public enum PlatformMediaLayout
{
    [JsonStringEnumMemberName("MONO")]
    SharedCallChannel,
    [JsonStringEnumMemberName("DUAL")]
    SeparateParticipantChannels
}

public enum PlatformPositionType
{
    [JsonStringEnumMemberName("TELEPHONY")]
    User,
    SIMULATION,
    RADIO
}
