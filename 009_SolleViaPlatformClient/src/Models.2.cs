using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient;

public enum PlatformMediaLayout
{
    MONO,
    DUAL
}

public enum PlatformPositionType
{
    TELEPHONY,
    SIMULATION,
    RADIO
}
