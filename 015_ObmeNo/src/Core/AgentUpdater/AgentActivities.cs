/*
 * Builds one AgentActivity from media families, sorted ordinally by family name, with a combined
 * native-audio flag.
 */
using System.Linq;
using SolleVia.DataAgent.UpdaterPipe;

namespace ObmeNo.Core.AgentUpdater;

internal static class AgentActivities
{
    public static AgentActivity Summarize(IEnumerable<MediaFamilyActivity> families)
    {
        var values = families.OrderBy(
            family => family.Family,
            StringComparer.Ordinal).ToArray();
        // Null if any family's count is unknown; otherwise true only when every count is zero,
        // which includes having no families.
        bool? nativeAudioActive = values.Any(family => family.ActiveSessions is null)
            ? null
            : values.All(family => family.ActiveSessions == 0);
        return new AgentActivity(nativeAudioActive, values);
    }
}
