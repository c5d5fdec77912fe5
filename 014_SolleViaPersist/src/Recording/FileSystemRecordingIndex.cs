using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SolleVia.Persist.Recording;

/// <summary>
/// In-memory index of the recordings under one output directory. Start loads every
/// <c>*.meta.json</c> sidecar already on disk; a status change is written back to the sidecar,
/// which is what retention reads.
/// </summary>
public sealed class FileSystemRecordingIndex : IRecordingIndex
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string _outputDirectory;
    private readonly ILogger<FileSystemRecordingIndex> _logger;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public FileSystemRecordingIndex(string outputDirectory, ILogger<FileSystemRecordingIndex> logger)
    {
        _outputDirectory = outputDirectory;
        _logger = logger;
    }

    public event Action<RecordingMetadata>? RecordingAdded;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_outputDirectory) || !Directory.Exists(_outputDirectory))
        {
            return Task.CompletedTask;
        }

        foreach (var sidecarPath in Directory.EnumerateFiles(_outputDirectory, "*.meta.json", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var metadata = JsonSerializer.Deserialize<RecordingMetadata>(File.ReadAllText(sidecarPath), JsonOptions);
                if (metadata is not null)
                {
                    _entries[metadata.RecordingId] = new Entry(metadata, sidecarPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read recording sidecar {Path}; not indexed", sidecarPath);
            }
        }

        _logger.LogInformation("Recording index loaded {Count} recording(s) from {Dir}", _entries.Count, _outputDirectory);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    public void Add(RecordingMetadata metadata, string sidecarPath)
    {
        _entries[metadata.RecordingId] = new Entry(metadata, sidecarPath);
        RecordingAdded?.Invoke(metadata);
    }

    public IReadOnlyList<RecordingMetadata> GetRecordings(SyncStatus? status = null)
        => _entries.Values
            .Select(e => e.Metadata)
            .Where(m => status is null || m.SyncStatus == status)
            .OrderBy(m => m.StartUtc)
            .ToList();

    public async Task UpdateSyncStatusAsync(string recordingId, SyncStatus newStatus, CancellationToken ct = default)
    {
        if (!_entries.TryGetValue(recordingId, out var entry))
        {
            _logger.LogWarning("Cannot update sync status of unknown recording {RecordingId}", recordingId);
            return;
        }

        await entry.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            entry.Metadata.SyncStatus = newStatus;

            // Same tmp + rename as the writers, so retention never reads a half-written sidecar.
            var tempPath = entry.SidecarPath + ".tmp";
            await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(entry.Metadata, JsonOptions), ct).ConfigureAwait(false);
            File.Move(tempPath, entry.SidecarPath, overwrite: true);
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    private sealed record Entry(RecordingMetadata Metadata, string SidecarPath)
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
    }
}
