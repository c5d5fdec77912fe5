/*
 * Creates time-ordered version 7 GUID call IDs, hyphenated or 32-hex-digit compact.
 */
namespace ObmeNo.Core.Utils;

public static class AssistIds
{
    public static string NewCallId() => Guid.CreateVersion7().ToString();

    public static string NewCallIdCompact() => Guid.CreateVersion7().ToString("N");
}
