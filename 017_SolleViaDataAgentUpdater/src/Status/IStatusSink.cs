using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Status;

/// <summary>The stage-by-stage record an upgrade leaves behind.</summary>
internal interface IStatusSink
{
    /// <param name="liveMedia">
    /// What is live *now* — <c>null</c> means this report carries no claim about it.
    /// </param>
    void Record(
        string commandId,
        string stage,
        string? version = null,
        string? reason = null,
        bool? forced = null,
        IReadOnlyList<MediaFamilyActivity>? liveMedia = null);
}
