using System.Net;
using System.Text;
using Google.Protobuf;
using Grpc.Core;
using ObmeNo.Capture;
using ObmeNo.Configuration;
using SolleVia.Capture.Delivery.Grpc;
using Xunit;

namespace ObmeNo.Tests.Capture;

public sealed class ArchiveJournalTests
{
    private static readonly byte[] Original = Encoding.ASCII.GetBytes("radio audio bytes");
    private static readonly byte[] Manifest = Encoding.ASCII.GetBytes("{\"manifest\":1}");

    private sealed class Capture : CaptureDelivery.CaptureDeliveryClient
    {
        public ArchiveBundleIdentityProto Identity { get; } = NewIdentity();

        private static ArchiveBundleIdentityProto NewIdentity()
        {
            var identity = new ArchiveBundleIdentityProto { IdentityVersion = 1, TenantId = "42", Environment = "test", CaptureInstanceId = Guid.Empty.ToString("D"),
                SourceInstallationId = "source", RecordingId = "rec-1", RecordingRevision = 1, ArchiveGeneration = 1 };
            identity.BundleId = ArchiveContract.BundleId(identity);
            return identity;
        }

        private static AsyncUnaryCall<T> Reply<T>(T value) => new(Task.FromResult(value), Task.FromResult(new Metadata()), () => Status.DefaultSuccess, () => [], () => { });

        public override AsyncUnaryCall<PrepareArchiveBundleResponse> PrepareArchiveBundleAsync(PrepareArchiveBundleRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
            => Reply(new PrepareArchiveBundleResponse { Identity = Identity, Manifest = ByteString.CopyFrom(Manifest), ManifestSha256 = ArchiveContract.Sha256Hex(Manifest),
                ManifestLength = Manifest.Length, WholeOriginalSha256 = ArchiveContract.Sha256Hex(Original), OriginalLength = Original.Length, RequiredRoles = { "original" } });

        public override AsyncUnaryCall<FetchArchiveOriginalResponse> FetchArchiveOriginalAsync(FetchArchiveOriginalRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            var data = Original.AsSpan((int)request.Offset, Math.Min(request.Length, Original.Length - (int)request.Offset)).ToArray();
            return Reply(new FetchArchiveOriginalResponse { BundleId = Identity.BundleId, Offset = request.Offset, Data = ByteString.CopyFrom(data), RangeSha256 = ArchiveContract.Sha256Hex(data) });
        }

        public override AsyncUnaryCall<ConfirmArchiveReceiptResponse> ConfirmArchiveReceiptAsync(ConfirmArchiveReceiptRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
            => Reply(new ConfirmArchiveReceiptResponse { Result = "confirmed", BundleId = request.Identity.BundleId });
    }

    private sealed class Connections(bool receiptSigned) : HttpMessageHandler, IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(this, false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            var (status, body) = path.Contains("/parts/") ? (200, $"{{\"role\":\"original\",\"receivedLength\":{Original.Length},\"complete\":true}}")
                : path.EndsWith("/receipt") ? receiptSigned ? (200, "aaa.bbb.ccc") : (202, "{\"code\":\"ARCHIVE_PENDING\"}")
                : (201, "{\"bundleId\":\"b\",\"state\":\"receiving\",\"archiveExpiresAt\":1,\"roles\":{\"original\":{\"length\":17,\"receivedLength\":0,\"complete\":false}},\"receiptReady\":false}");
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });
        }
    }

    private static (ArchiveDeliveryReconciler, FileArchiveDeliveryJournal, ArchiveDeliveryHealth) Start(string spool, bool receiptSigned, List<string> phases)
    {
        var connections = new Connections(receiptSigned);
        var journal = new FileArchiveDeliveryJournal(spool, "https://127.0.0.1:50443", entry => { phases.Add(entry.Phase); return null; });
        var health = new ArchiveDeliveryHealth(TimeProvider.System);
        var reconciler = new ArchiveDeliveryReconciler(new Capture(),
            new ArchiveConnectionsClient(connections, new Uri("https://127.0.0.1:5443/"), () => "delivery-token", TimeSpan.FromSeconds(10), TimeProvider.System),
            journal, new ArchiveByteCache(spool, "https://127.0.0.1:50443", 256L * 1024 * 1024), ArchiveDeliverySettings.From(new CaptureIngestionOptions()),
            new ArchiveBinding(Guid.NewGuid(), 42, Guid.Empty, "https://127.0.0.1:5443/"), health, Serilog.Core.Logger.None, TimeProvider.System, new ArchiveWakeSignal());
        return (reconciler, journal, health);
    }

    [Fact]
    public async Task Bundle_runs_through_the_phases_in_order_and_resumes_after_a_restart()
    {
        var spool = Directory.CreateTempSubdirectory().FullName;
        var phases = new List<string>();
        var (reconciler, journal, _) = Start(spool, receiptSigned: false, phases);
        await journal.SaveAsync(new ArchiveJournalEntry { SourceInstallationId = "source", RecordingId = "rec-1", TenantId = "42", CaptureInstanceId = Guid.Empty.ToString("D"),
            ConnectionsOrigin = "https://127.0.0.1:5443/", ManifestBase64 = "", ManifestSha256 = "", OriginalSha256 = "" }, default);
        await reconciler.AdvanceAsync((await journal.ListAsync(default)).Single(), default);
        Assert.Equal(["intent", "prepared", "created", "awaiting_receipt", "awaiting_receipt"], phases);
        var waiting = (await journal.ListAsync(default)).Single();
        Assert.Equal(Original.Length, waiting.ReceivedLength["original"]);
        Assert.Equal(1, waiting.Polls);

        // A new process reads the journal from disk and finishes the bundle.
        phases.Clear();
        var (restarted, reopened, health) = Start(spool, receiptSigned: true, phases);
        await restarted.AdvanceAsync((await reopened.ListAsync(default)).Single(), default);
        Assert.Equal(["receipt_stored", "retired"], phases);
        Assert.Empty(await reopened.ListAsync(default));
        Assert.Equal(1, health.Confirmed);
    }
}
