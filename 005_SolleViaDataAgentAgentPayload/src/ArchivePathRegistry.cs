namespace SolleVia.DataAgent.AgentPayload;

// Tracks every materialized path within one archive so the materializer can reject an
// entry that would silently overwrite an earlier one. Comparison is case-insensitive
// because the target filesystem is case-insensitive, so "Agent/app.dll" and
// "agent/app.dll" collide even though they are distinct zip names. Each path component is
// also registered with its exact case so a parent that differs only in case is rejected.
public sealed class ArchivePathRegistry
{
    private readonly Dictionary<string, MaterializedPath> _paths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Expects a path already normalized by NormalizePath, so no segment is empty.
    /// </summary>
    public void Register(string path, bool isDirectory)
    {
        var segments = path.Split('/');
        var prefix = string.Empty;
        for (var index = 0; index < segments.Length; index++)
        {
            // Every ancestor is registered too, so a file "a" followed by "a/b" collides because
            // "a" is then needed as a directory.
            prefix = prefix.Length == 0 ? segments[index] : $"{prefix}/{segments[index]}";
            var isFinal = index == segments.Length - 1;
            var isDirectoryPath = !isFinal || isDirectory;

            if (!_paths.TryGetValue(prefix, out var current))
            {
                _paths.Add(prefix, new MaterializedPath(prefix, isDirectoryPath, isFinal));
                continue;
            }

            // Revisiting a prefix is allowed only for the same exact case, when both uses are
            // directories and the final entry has not already been written explicitly.
            if (!string.Equals(current.ExactPath, prefix, StringComparison.Ordinal) ||
                !current.IsDirectory || !isDirectoryPath ||
                (isFinal && current.ExplicitEntry))
            {
                throw new ArchiveEntryException(ArchiveEntryException.PathCollision,
                    "Archive contains duplicate or case-colliding paths.");
            }

            if (isFinal)
            {
                // An implied parent becomes explicit once its own entry arrives; a second explicit
                // entry for it then fails.
                _paths[prefix] = current with { ExplicitEntry = true };
            }
        }
    }

    private sealed record MaterializedPath(string ExactPath, bool IsDirectory, bool ExplicitEntry);
}
