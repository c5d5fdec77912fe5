using System.Security.Cryptography;
using System.Text;

namespace CaptureService;

/// <summary>The recordings folder: one recording per file, plus the .acked and .archived lists.</summary>
public sealed class RecordingFolder(string directory, Guid instance)
{
    private readonly object gate = new();
    private readonly DateTimeOffset started = DateTimeOffset.UtcNow;

    public Guid Instance => instance;
    public DateTimeOffset Started => started;

    public IReadOnlyList<(string Id, FileInfo File)> All()
        => [.. new DirectoryInfo(directory).EnumerateFiles()
            .Where(file => !file.Name.StartsWith('.'))
            .OrderBy(file => file.Name, StringComparer.Ordinal)
            .Select(file => (IdFor(file.Name), file))];

    public FileInfo? Find(string id) => All().FirstOrDefault(r => r.Id == id).File;

    public bool Acked(string id) => Read(".acked").Contains(id);
    public void Ack(string id) => Append(".acked", id);
    public bool Archived(string id) => Read(".archived").Contains(id);
    public void Archive(string id) => Append(".archived", id);

    /// <summary>A stable id per file name, so restarts offer the same recording ids.</summary>
    public static string IdFor(string name) => new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(name))[..16]).ToString("D");

    private HashSet<string> Read(string list)
    {
        lock (gate)
        {
            var path = Path.Combine(directory, list);
            return File.Exists(path) ? [.. File.ReadAllLines(path)] : [];
        }
    }

    private void Append(string list, string id)
    {
        lock (gate) File.AppendAllLines(Path.Combine(directory, list), [id]);
    }
}
