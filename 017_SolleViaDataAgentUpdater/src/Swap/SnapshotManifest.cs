namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>One file a database snapshot holds, with its size and SHA-256 as taken.</summary>
internal sealed record SnapshotFile(string Name, long Size, string Sha256);

/// <summary>The list of the files that make a snapshot complete; written last.</summary>
internal sealed record SnapshotManifest(int SchemaVersion, IReadOnlyList<SnapshotFile> Files);

/// <summary>A snapshot is incomplete, or does not hold what was taken.</summary>
internal sealed class SnapshotException(string message) : Exception(message);
