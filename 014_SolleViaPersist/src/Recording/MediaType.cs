/*
 * Enum distinguishing radio from telephony media for recordings.
 */
namespace SolleVia.Persist.Recording;

public enum MediaType
{
    Radio,
    Telephony,
}
