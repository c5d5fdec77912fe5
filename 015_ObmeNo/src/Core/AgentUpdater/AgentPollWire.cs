using System.Globalization;

using ObmeNo.Models.Data;

using SolleVia.DataAgent.UpdaterPipe;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Bridges the two shapes: the exchange's <see cref="UpdaterContact"/> + <see cref="UpgradeStatusReport"/> become
/// the wire's <see cref="AgentPollRequest"/>, the <see cref="AgentPollCommand"/> becomes
/// the <see cref="UpgradeCommand"/> the exchange adopts, and timestamps travel as
/// round-trip ISO-8601.
/// </summary>
internal static class AgentPollWire
{
    /// <summary>
    /// Timestamps travel in the ISO-8601 round-trip form, invariant culture.
    /// </summary>
    public static string FormatTime(DateTimeOffset value) => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lenient parse for acknowledgement times: the round-trip form first, then any invariant
    /// text, assuming UTC when no offset is present.
    /// </summary>
    public static bool TryParseTime(string? value, out DateTimeOffset time)
    {
        // Start from default so callers see a zero time whenever parsing fails, including on null
        // or empty input.
        time = default;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // The exact "O" pattern is tried first so that offsets written by FormatTime round-trip
        // unchanged. The fallback takes any invariant text and reads it as UTC when it carries no
        // offset.
        return DateTimeOffset.TryParseExact(
                   value,
                   "O",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out time)
               || DateTimeOffset.TryParse(
                   value,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal,
                   out time);
    }

    /// <summary>Assembles one poll request from the local sides.</summary>
    /// <param name="agentVersion">The agent version reported on the poll.</param>
    /// <param name="updater">The updater-pipe machine's last contact; null when none has been seen.</param>
    /// <param name="statuses">Probe and command reports to send with this poll.</param>
    /// <param name="updaterRollbackVersion">The updater's rollback version; null when none on record.</param>
    public static AgentPollRequest CreateRequest(
        string agentVersion,
        UpdaterContact? updater,
        IReadOnlyList<UpgradeStatusReport> statuses,
        string? updaterRollbackVersion = null) =>
        new(
            agentVersion,
            updater is not null
                ? new AgentPollUpdater(
                    FormatTime(updater.LastRequestAt),
                    updater.ProtocolVersion,
                    updater.Version,
                    updaterRollbackVersion)
                : updaterRollbackVersion is not null
                    ? new AgentPollUpdater(null, null, null, updaterRollbackVersion)
                    : null,
            statuses.Select(ToWire).ToArray());

    /// <summary>Converts one wire poll answer for the exchange's next answer.</summary>
    public static UpgradeCommand? ToRelayCommand(AgentPollCommand command) =>
        command.CommandId is not null && command.Action is not null
            ? new UpgradeCommand(
                command.CommandId,
                command.Action,
                command.TargetVersion,
                command.DownloadUrl,
                command.Sha256,
                command.Size,
                command.RequiresInstaller,
                command.Force)
            : null;

    /// <summary>
    /// Each status keeps its own timestamp in the round-trip form. Live media is only present when
    /// the report has it, so a null list stays null and is dropped from the JSON instead of being
    /// sent as an empty array.
    /// </summary>
    private static AgentPollStatus ToWire(UpgradeStatusReport report) =>
        new(
            report.CommandId,
            report.Stage,
            FormatTime(report.At),
            report.Version,
            report.Reason,
            report.Forced,
            report.LiveMedia?.Select(family => new AgentPollLiveMedia(
                family.Family,
                family.ActiveConnectors,
                family.ActiveSessions,
                family.LastMediaAt.HasValue ? FormatTime(family.LastMediaAt.Value) : null)).ToArray());

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads. Nulls are left out on write, so
    /// an updater with no contact sends only its rollback version.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
