using System.Text.Json;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>
/// Small JSON files that must survive a crash or power loss whole: a file is written beside
/// its destination, flushed to the disk and only then moved over it, so a reader sees either
/// the old document or the new one, never a torn one.
/// </summary>
public static class DurableFile
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Reads a document, or null when there is none. A document that cannot be read is copied
    /// aside to <c>.unreadable</c> and reported through <paramref name="onUnreadable"/>, and
    /// also reads as null.
    /// </summary>
    public static T? ReadJson<T>(string path, Action<Exception>? onUnreadable = null)
        where T : class
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(bytes, Json)
                ?? throw new JsonException($"'{path}' holds a null document.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
        {
            try
            {
                File.Copy(path, path + ".unreadable", overwrite: true);
            }
            catch (Exception copy) when (copy is IOException or UnauthorizedAccessException)
            {
                // Keeping the copy is a courtesy to whoever looks at it later; the read is
                // already reported below.
            }

            onUnreadable?.Invoke(exception);
            return null;
        }
    }

    /// <summary>Writes a document in place of whatever was there, atomically.</summary>
    public static void WriteJson<T>(string path, T value)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);

        var temporary = path + ".writing";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, Json);
            stream.Flush(flushToDisk: true);
        }

        Replace(temporary, path);
    }

    /// <summary>Moves a finished file over its destination in one step.</summary>
    public static void Replace(string source, string destination) =>
        File.Move(source, destination, overwrite: true);

    /// <summary>A JSON number that is a whole 32-bit integer, or null for anything else.</summary>
    public static int? ReadInt32(JsonElement element) =>
        element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value) ? value : null;
}
