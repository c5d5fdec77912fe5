/*
 * Defines the JSON shapes for agent activity, grouped by media family, and for service upgrade
 * commands. The JsonPropertyName attributes fix the camelCase wire names that System.Text.Json
 * uses. UpgradeCommand replaces the record's generated ToString, so logging a command never prints
 * its download URL.
 */
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>A transport-classified media family.</summary>
public sealed record MediaFamilyActivity(
    [property: JsonPropertyName("family")] string Family,
    [property: JsonPropertyName("activeConnectors")] int ActiveConnectors,
    [property: JsonPropertyName("activeSessions")] int? ActiveSessions,
    [property: JsonPropertyName("lastMediaAt")] DateTimeOffset? LastMediaAt);

/// <summary>Agent activity view, grouped by media family.</summary>
public sealed record AgentActivity(
    [property: JsonPropertyName("idle")] bool? Idle,
    [property: JsonPropertyName("families")] IReadOnlyList<MediaFamilyActivity> Families);

/// <summary>One service upgrade command.</summary>
public sealed record UpgradeCommand(
    [property: JsonPropertyName("commandId")] string CommandId,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("targetVersion")] string? TargetVersion = null,
    [property: JsonPropertyName("downloadUrl")] string? DownloadUrl = null,
    [property: JsonPropertyName("sha256")] string? Sha256 = null,
    [property: JsonPropertyName("size")] long? Size = null,
    [property: JsonPropertyName("requiresInstaller")] bool RequiresInstaller = false,
    [property: JsonPropertyName("force")] bool Force = false)
{
    /// <summary>Keeps the download URL out of logs.</summary>
    public override string ToString()
    {
        // The text only says whether a URL exists: a missing one shows as "null" and a present one
        // as "[redacted]", so logs can tell the two apart.
        var url = DownloadUrl == null ? "null" : "[redacted]";
        // Doubled braces print literal braces to match the default record layout. A property added
        // to the record must also be added here, or it won't show in logs.
        return $"UpgradeCommand {{ CommandId = {CommandId}, Action = {Action}, TargetVersion = {TargetVersion}, "
            + $"DownloadUrl = {url}, Sha256 = {Sha256}, Size = {Size}, "
            + $"RequiresInstaller = {RequiresInstaller}, Force = {Force} }}";
    }
}
