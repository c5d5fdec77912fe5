using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SolleVia.Persist;
using SolleVia.Persist.Recording;
using Xunit;

namespace ObmeNo.Tests.Persist;

public class PersistTests
{
    private static string TempDir() => Directory.CreateTempSubdirectory("persist-").FullName;

    private static BufferedFrame Frame(ushort seq) =>
        new(BufferedParticipantRole.Caller, "PCMU", seq, seq * 160u, [(byte)seq, 0x7f, 0xff]);

    [Fact]
    public async Task FramesOfAnEndedAndOfAnInterruptedCallAreReadBackAfterARestart()
    {
        var dir = TempDir();
        var options = new AudioBufferOptions { Enabled = true, Directory = dir, FlushEveryNFrames = 1 };

        var sink = new FileSystemAudioBufferSink(dir, options, NullLogger<FileSystemAudioBufferSink>.Instance);
        sink.BeginCall("ended/1", new CallBufferMetadata { StartUtc = DateTimeOffset.UtcNow });
        for (ushort i = 1; i <= 3; i++) sink.WriteFrame("ended/1", Frame(i));
        sink.SetAssistCallId("ended/1", "assist-1");
        sink.EndCall("ended/1", "Bye");
        await sink.DisposeAsync();

        // A process that stopped mid-call leaves an "Active" sidecar behind.
        var meta = new CallBufferMetadata { CallId = "cut", StartUtc = DateTimeOffset.UtcNow };
        var writer = new CallBufferWriter("cut", dir, options, meta.StartUtc, NullLogger.Instance);
        writer.WriteActiveSidecar(meta);
        writer.AppendFrame(Frame(7));
        writer.AppendFrame(Frame(8));
        writer.Dispose();

        var restarted = new FileSystemAudioBufferSink(dir, options, NullLogger<FileSystemAudioBufferSink>.Instance);
        restarted.PerformStartupReconciliation();
        var reader = new AudioBufferReader(dir, NullLogger<AudioBufferReader>.Instance);

        var ended = reader.OpenCall("assist-1");
        Assert.NotNull(ended);
        Assert.Equal(("ended/1", "Finalized", "Bye", 3L), (ended!.Metadata.CallId, ended.Metadata.State, ended.Metadata.EndReason, ended.Metadata.FrameCount));
        Assert.Equal([1, 2, 3], ended.Frames.Select(f => (int)f.Sequence));
        Assert.Equal(Frame(2).Payload, ended.Frames.ElementAt(1).Payload);

        var cut = reader.OpenCall("cut");
        Assert.NotNull(cut);
        Assert.Equal(("Finalized", 2L), (cut!.Metadata.State, cut.Metadata.FrameCount));
        Assert.Equal([7, 8], cut.Frames.Select(f => (int)f.Sequence));
        Assert.Null(reader.OpenCall("unknown"));

        // A day and more later, telephony retention removes both finalized buffers.
        await using var retention = new TelephonyBufferRetentionService(NullLogger<TelephonyBufferRetentionService>.Instance, dir, options, () => DateTimeOffset.UtcNow.AddHours(25));
        retention.RunCleanup();
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
    }

    [Fact]
    public async Task OrphanCleanupRebuildsTheSidecarFromTheFramesBeforeADamagedOne()
    {
        var dir = TempDir();
        var codec = Path.Combine(dir, "rec1.codec");
        await using (var file = File.Create(codec))
        {
            await RecordingFrameFormat.WriteHeaderAsync(file, DateTimeOffset.UtcNow, "PCMU", 20, CancellationToken.None);
            for (long seq = 1; seq <= 3; seq++)
                await RecordingFrameFormat.WriteFrameAsync(file, new RecordingFrame(seq, DateTimeOffset.UtcNow, new byte[] { 1, 2, 3 }), CancellationToken.None);
        }
        // The last frame's timestamp bytes are damaged (frame = 4 length + 8 sequence + 8 timestamp + 4 length + 3 payload + 4 CRC bytes).
        var bytes = File.ReadAllBytes(codec);
        bytes.AsSpan(bytes.Length - 31 + 12, 8).Fill(0x7f);
        File.WriteAllBytes(codec, bytes);

        new RecordingOrphanCleanupService(NullLogger<RecordingOrphanCleanupService>.Instance).Run(dir);

        var metadata = JsonSerializer.Deserialize<RecordingMetadata>(File.ReadAllText(Path.Combine(dir, "rec1.meta.json")))!;
        Assert.Equal(2, metadata.Audio.FrameCount);
    }

    [Fact]
    public async Task RetentionRemovesAnExpiredUploadedRecordingAndKeepsAPendingOne()
    {
        var dir = TempDir();
        var ended = DateTimeOffset.UtcNow.AddHours(-30);
        foreach (var id in new[] { "uploaded", "pending" })
        {
            File.WriteAllBytes(Path.Combine(dir, id + ".codec"), [1, 2, 3]);
            File.WriteAllText(Path.Combine(dir, id + ".meta.json"), JsonSerializer.Serialize(new RecordingMetadata
            {
                RecordingId = id,
                Source = new RecordingSource { Vendor = "v", SourceId = "s", ChannelId = "c" },
                MediaType = MediaType.Telephony,
                StartUtc = ended.AddMinutes(-1),
                EndUtc = ended,
                Audio = new AudioFileInfo { FileName = id + ".codec", Codec = "PCMU", FrameDurationMs = 20, FrameCount = 1, SizeBytes = 3, Sha256 = "" },
                SyncStatus = SyncStatus.Pending,
            }));
        }

        var index = new FileSystemRecordingIndex(dir, NullLogger<FileSystemRecordingIndex>.Instance);
        await index.StartAsync(CancellationToken.None);
        Assert.Equal(2, index.GetRecordings(SyncStatus.Pending).Count);
        await index.UpdateSyncStatusAsync("uploaded", SyncStatus.Uploaded);

        var options = new RecordingBufferOptions { OutputDirectory = dir, RetentionHours = 24 };
        await using var retention = new RecordingRetentionService(NullLogger<RecordingRetentionService>.Instance, dir, options);
        await retention.RunCleanupAsync();

        Assert.False(File.Exists(Path.Combine(dir, "uploaded.codec")));
        Assert.False(File.Exists(Path.Combine(dir, "uploaded.meta.json")));
        Assert.True(File.Exists(Path.Combine(dir, "pending.codec")));
        Assert.True(File.Exists(Path.Combine(dir, "pending.meta.json")));
    }
}
