using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Carries the operator's updater settings from the running install to the one a swap is about to
/// make active, so <c>GWAgentUpdater.exe config</c> settings survive an agent update.
/// </summary>
/// <remarks>
/// Only the running Updater keys the staged settings do not already name change hands; the staged
/// file's own values stand for every key it names.
/// </remarks>
internal static class UpdaterSettingsCarryOver
{
    private const string Section = "Updater";

    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Copies the running install's Updater settings into the staged file, returning the keys
    /// carried. Empty when the running file is missing or has no Updater settings.
    /// </summary>
    public static IReadOnlyList<string> Apply(string runningSettingsFile, string stagedSettingsFile)
    {
        if (File.Exists(runningSettingsFile) is false)
        {
            return [];
        }

        JsonObject running = Read(runningSettingsFile);
        JsonObject? runningSection = SectionOf(running);
        if (runningSection is null || runningSection.Count == 0)
        {
            return [];
        }

        JsonObject staged = Read(stagedSettingsFile);
        JsonObject? stagedSection = SectionOf(staged);
        if (stagedSection is null)
        {
            stagedSection = new JsonObject();
            staged[Section] = stagedSection;
        }

        var carried = new List<string>();
        foreach (KeyValuePair<string, JsonNode?> setting in runningSection)
        {
            // Keys are compared case-insensitively, as .NET configuration does, so "Foo" and "foo"
            // never both end up in the staged section.
            if (stagedSection.Any(existing => string.Equals(existing.Key, setting.Key, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A deep clone is needed because a JsonNode may have only one parent; a JSON null
            // value is carried over as null.
            stagedSection[setting.Key] = setting.Value?.DeepClone();
            carried.Add(setting.Key);
        }

        // The staged file is left untouched when nothing was carried, so its comments and
        // formatting survive; a rewrite drops its comments.
        if (carried.Count > 0)
        {
            using var stream = new FileStream(stagedSettingsFile, FileMode.Create, FileAccess.Write, FileShare.None);
            stream.Write(System.Text.Encoding.UTF8.GetBytes(staged.ToJsonString(WriteOptions)));
            // Flushed to disk so the carried settings survive a power loss before the swap makes
            // this install active.
            stream.Flush(flushToDisk: true);
        }

        return carried;
    }

    private static JsonObject Read(string file)
    {
        try
        {
            var text = File.ReadAllText(file);
            // Comments and trailing commas are allowed because operators edit these files by hand;
            // any other parse error becomes InvalidDataException.
            var options = ReadOptions;
            return JsonNode.Parse(text, documentOptions: options) as JsonObject
                   ?? throw new InvalidDataException(file + " does not hold a JSON object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Could not parse " + file + ".", exception);
        }
    }

    private static JsonObject? SectionOf(JsonObject root)
        => root.FirstOrDefault(setting => string.Equals(setting.Key, Section, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
}
