using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Staging;

/// <summary>
/// What a release folder was staged as — recorded beside it so "is this previously reviewed
/// folder still intact?" is a compare, not a re-download.
/// </summary>
internal sealed record VersionManifest(
    int SchemaVersion,
    string Version,
    string ArchiveSha256,
    DateTimeOffset StagedAt,
    List<PayloadFile> Files);
