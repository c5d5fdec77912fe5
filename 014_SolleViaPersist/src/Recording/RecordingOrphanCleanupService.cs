using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SolleVia.Persist.Recording;

/// <summary>
/// Run never throws: per-file and overall failures are logged, and the scan carries on past a
/// failed file.
/// </summary>
public sealed class RecordingOrphanCleanupService(ILogger<RecordingOrphanCleanupService> logger)
{
    public const string RecoveredUnknownVendor = "recovered-unknown";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly ILogger<RecordingOrphanCleanupService> _logger = logger;

    public void Run(string outputDirectory)
    {
        try
        {
            if (string.IsNullOrEmpty(outputDirectory) || !Directory.Exists(outputDirectory))
            {
                return;
            }

            int tmpRemoved = 0;

            // The rebuild below writes to .tmp and then moves it, so a leftover .tmp is an
            // interrupted write.
            foreach (var tmpPath in Directory.EnumerateFiles(outputDirectory, "*.meta.json.tmp", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(tmpPath);
                    tmpRemoved++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to remove stale sidecar tmp: {Path}", tmpPath);
                }
            }

            int rebuilt = 0;
            int quarantined = 0;

            foreach (var codecPath in Directory.EnumerateFiles(outputDirectory, "*.codec", SearchOption.AllDirectories))
            {
                try
                {
                    // Files already quarantined are skipped, so they are not reprocessed each run.
                    if (Path.GetFileName(Path.GetDirectoryName(codecPath)) == "_orphaned")
                    {
                        continue;
                    }

                    var sidecarPath = Path.ChangeExtension(codecPath, ".meta.json");

                    // An existing sidecar means the recording needs no rebuild.
                    if (File.Exists(sidecarPath))
                    {
                        continue;
                    }

                    // Only an unreadable header quarantines; damaged frames still yield a sidecar
                    // with the frames before the damage.
                    if (TryRebuild(codecPath, sidecarPath))
                    {
                        rebuilt++;
                    }
                    else
                    {
                        Quarantine(codecPath);
                        quarantined++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to process orphan recording: {Path}", codecPath);
                }
            }

            _logger.LogWarning("Recording orphan cleanup: rebuilt {Rebuilt} sidecar(s), quarantined {Quarantined} unrebuildable audio file(s), removed {Tmp} stale sidecar tmp file(s)", rebuilt, quarantined, tmpRemoved);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Recording orphan cleanup failed");
        }
    }

    private bool TryRebuild(string codecPath, string sidecarPath)
    {
        RecordingFrameHeader header;
        RecordingFrameRecoveryResult recovery;

        using (var stream = File.OpenRead(codecPath))
        {
            try
            {
                header = RecordingFrameFormat.ValidateHeader(stream);
            }
            catch (InvalidDataException)
            {
                // Only format errors quarantine; I/O errors reach the per-file catch and leave the
                // file in place.
                return false;
            }

            recovery = RecordingFrameFormat.TryReadFramesForRecovery(stream);
        }

        var frames = recovery.Frames;
        // With no readable frames the end time falls back to the start time.
        var endUtc = frames.Count > 0 ? frames[^1].SourceTimestamp : header.StartUtc;

        long sizeBytes = 0;
        var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            foreach (var frame in frames)
            {
                // Hash and size cover payload bytes only, not the file, so SizeBytes is smaller
                // than the file. The hash is upper-case hex.
                sha.AppendData(frame.Payload.Span);
                sizeBytes += frame.Payload.Length;
            }

            var sha256 = Convert.ToHexString(sha.GetHashAndReset());

            var extensions = new Dictionary<string, object> { ["recoveredFromOrphan"] = true };

            if (recovery.CorruptedAtFrameIndex is { } corruptedIndex)
            {
                extensions["truncatedAtFrame"] = corruptedIndex;
            }

            var recordingId = Path.GetFileNameWithoutExtension(codecPath);
            var metadata = new RecordingMetadata
            {
                RecordingId = recordingId,
                Source = new RecordingSource { Vendor = RecoveredUnknownVendor, SourceId = "", ChannelId = "" },
                MediaType = MediaType.Radio,
                StartUtc = header.StartUtc,
                EndUtc = endUtc,
                Audio = new AudioFileInfo
                {
                    FileName = Path.GetFileName(codecPath),
                    Codec = header.Codec,
                    FrameDurationMs = header.FrameDurationMs,
                    FrameCount = frames.Count,
                    SizeBytes = sizeBytes,
                    Sha256 = sha256,
                },
                Extensions = extensions,
            };

            // A crash mid-write leaves only the .tmp for the next run to delete; Move throws if
            // the sidecar already exists.
            var tempPath = sidecarPath + ".tmp";
            var json = JsonSerializer.Serialize(metadata, JsonOptions);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, sidecarPath);
            return true;
        }
        finally
        {
            sha.Dispose();
        }
    }

    private void Quarantine(string codecPath)
    {
        var quarantineDir = Path.Combine(Path.GetDirectoryName(codecPath) ?? ".", "_orphaned");
        Directory.CreateDirectory(quarantineDir);

        var destination = Path.Combine(quarantineDir, Path.GetFileName(codecPath));
        // Overwrites an earlier quarantined file of the same name.
        File.Move(codecPath, destination, true);
        _logger.LogWarning("Orphaned recording has no recoverable header; quarantined instead of deleted: {Path} -> {Destination}", codecPath, destination);
    }
}
