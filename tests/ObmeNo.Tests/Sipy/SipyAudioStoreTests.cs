using ObmeNo.Connectors.TelephonyBuffer;
using SolleVia.DataAgent.SipyStorage;
using SolleVia.Persist;
using Xunit;

namespace ObmeNo.Tests.Sipy;

public class SipyAudioStoreTests
{
    [Fact]
    public async Task TelephonyBufferPersistsQueuedCaptureAndReplaysIt()
        => await RunCall(partialReason: null);

    [Fact]
    public async Task PartialCaptureIsNotFinalized()
        => await RunCall(partialReason: "CAPTURE_STOPPED");

    private static async Task RunCall(string? partialReason)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var store = new SipyAudioStore(dir, new AudioBufferOptions { Directory = dir }, new SipyStoragePolicy(), Serilog.Core.Logger.None);
            var buffer = new RecoveryAudioBuffer(Serilog.Core.Logger.None, store, store, bufferDirectory: dir);
            buffer.BeginCall("call-1", new CallBufferMetadata());
            for (ushort i = 0; i < 3; i++)
                buffer.WriteFrame("call-1", new BufferedFrame(BufferedParticipantRole.Caller, "PCMU", i, i * 160u, new byte[] { 1, 2, (byte)i }));
            if (partialReason is not null) buffer.MarkCapturePartial("call-1", partialReason);
            buffer.EndCall("call-1", "BYE");

            var finalization = await buffer.WaitForFinalizationAsync("call-1");
            if (partialReason is not null)
            {
                Assert.False(finalization!.IsFinalized);
                Assert.Equal(CaptureCompleteness.Partial, finalization.Completeness);
                Assert.Contains(partialReason, finalization.LossReasons);
                return;
            }
            Assert.True(finalization!.IsFinalized, finalization.ErrorCode);
            Assert.Equal(3, finalization.FrameCount);
            Assert.Equal(CaptureCompleteness.Complete, finalization.Completeness);
            var replay = store.OpenCall("call-1");
            Assert.Equal(new ushort[] { 0, 1, 2 }, replay.Frames.Select(f => f.Sequence).ToArray());
            await buffer.DisposeAsync();
            await store.DisposeAsync();
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
