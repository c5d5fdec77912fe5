using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using Grpc.Core;
using SolleVia.Capture.Delivery.Grpc;

namespace CaptureService;

/// <summary>The CaptureDelivery RPCs the agent calls, answered from the recordings folder.</summary>
public sealed class CaptureDeliveryService(RecordingFolder folder, ILogger<CaptureDeliveryService> log) : CaptureDelivery.CaptureDeliveryBase
{
    private const string SourceInstallation = "stub-source";

    public override Task<CaptureInfo> GetCaptureInfo(GetCaptureInfoRequest request, ServerCallContext context)
        => Task.FromResult(new CaptureInfo
        {
            CaptureInstanceId = folder.Instance.ToString("D"), Version = "1.0.0", DecryptionAvailable = true,
            Capabilities = { "archive.receipts.v1" }, ArchiveProtocolVersion = 1, ReleaseVersion = "1.0.0",
        });

    public override Task<SourceDiagnosticsResponse> GetSourceDiagnostics(GetSourceDiagnosticsRequest request, ServerCallContext context)
        => Task.FromResult(new SourceDiagnosticsResponse
        {
            Sources = { new SourceDiagnostic { DiagnosticKey = "stub/folder/1", EvidenceScope = "audio_input", Vendor = "stub", SourceId = "folder", ChannelId = "1", State = "healthy", ObservedAtUnixMs = Now() } },
            ReadAtUnixMs = Now(),
        });

    public override async Task ListPendingRecordings(ListPendingRecordingsRequest request, IServerStreamWriter<RecordingMetadataProto> responseStream, ServerCallContext context)
    {
        foreach (var (id, file) in folder.All().Where(r => !folder.Acked(r.Id)))
        {
            log.LogInformation("pending {RecordingId} {File} for {Consumer}", id, file.Name, request.ConsumerId);
            await responseStream.WriteAsync(Metadata(id, file));
        }
        // The stream stays open until the consumer ends its discovery generation.
        try { await Task.Delay(Timeout.Infinite, context.CancellationToken); }
        catch (OperationCanceledException) { }
    }

    public override async Task FetchRecording(FetchRecordingRequest request, IServerStreamWriter<RecordingChunk> responseStream, ServerCallContext context)
    {
        var file = folder.Find(request.RecordingId) ?? throw new RpcException(new Status(StatusCode.NotFound, "recording not found"));
        log.LogInformation("fetch {RecordingId}", request.RecordingId);
        await responseStream.WriteAsync(new RecordingChunk { Header = new DeliveryHeader { Metadata = Metadata(request.RecordingId, file) } });
        var bytes = await File.ReadAllBytesAsync(file.FullName, context.CancellationToken);
        for (var offset = 0; offset < bytes.Length; offset += 64 * 1024)
            await responseStream.WriteAsync(new RecordingChunk { Data = ByteString.CopyFrom(bytes, offset, Math.Min(64 * 1024, bytes.Length - offset)) });
        await responseStream.WriteAsync(new RecordingChunk { Trailer = new DeliveryTrailer { DeliveredCrc32C = Crc32C(bytes), DeliveredLen = bytes.Length } });
    }

    public override Task<AckRecordingResponse> AckRecording(AckRecordingRequest request, ServerCallContext context)
    {
        log.LogInformation("ack {RecordingId} uploaded={Uploaded}", request.RecordingId, request.Uploaded);
        if (!folder.Acked(request.RecordingId)) folder.Ack(request.RecordingId);
        return Task.FromResult(new AckRecordingResponse { RecordingId = request.RecordingId, SyncStatus = request.Uploaded ? "Uploaded" : "Rejected" });
    }

    public override Task<ReportLiveDeliveryConsumerStateResponse> ReportLiveDeliveryConsumerState(ReportLiveDeliveryConsumerStateRequest request, ServerCallContext context)
        => Task.FromResult(new ReportLiveDeliveryConsumerStateResponse { Supported = true });

    public override Task<ResolveLiveDeliveryResponse> ResolveLiveDelivery(ResolveLiveDeliveryRequest request, ServerCallContext context)
    {
        log.LogInformation("resolve {RecordingId} {Disposition} {Reason}", request.RecordingId, request.Disposition, request.Reason);
        return Task.FromResult(new ResolveLiveDeliveryResponse
        {
            RecordingId = request.RecordingId, ConsumerId = request.ConsumerId, Disposition = request.Disposition,
            ResolvedAtUnixMs = Now(), RedriveGeneration = request.RedriveGeneration,
        });
    }

    public override async Task SubscribeLive(SubscribeLiveRequest request, IServerStreamWriter<LiveFrame> responseStream, ServerCallContext context)
    {
        try { await Task.Delay(Timeout.Infinite, context.CancellationToken); }
        catch (OperationCanceledException) { }
    }

    public override Task<ListUnconfirmedArchiveBundlesResponse> ListUnconfirmedArchiveBundles(ListUnconfirmedArchiveBundlesRequest request, ServerCallContext context)
    {
        var response = new ListUnconfirmedArchiveBundlesResponse { Complete = true };
        foreach (var (id, file) in folder.All().Where(r => !folder.Archived(r.Id)))
            response.Bundles.Add(new UnconfirmedArchiveBundle { SourceInstallationId = SourceInstallation, RecordingId = id, State = "unconfirmed", OriginalLength = file.Length });
        return Task.FromResult(response);
    }

    public override async Task<PrepareArchiveBundleResponse> PrepareArchiveBundle(PrepareArchiveBundleRequest request, ServerCallContext context)
    {
        var file = folder.Find(request.RecordingId) ?? throw new RpcException(new Status(StatusCode.NotFound, "recording not found"));
        var bytes = await File.ReadAllBytesAsync(file.FullName, context.CancellationToken);
        var identity = Identity(request.TenantId, request.Environment, request.RecordingId);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { recordingId = request.RecordingId, file = file.Name, length = bytes.Length, sha256 = Hex(SHA256.HashData(bytes)) });
        log.LogInformation("archive prepare {RecordingId} bundle {BundleId}", request.RecordingId, identity.BundleId);
        return new PrepareArchiveBundleResponse
        {
            Identity = identity, Manifest = ByteString.CopyFrom(manifest), ManifestSha256 = Hex(SHA256.HashData(manifest)), ManifestLength = manifest.Length,
            WholeOriginalSha256 = Hex(SHA256.HashData(bytes)), OriginalLength = bytes.Length, RequiredRoles = { "original" }, State = "prepared",
            RecommendedRangeBytes = 256 * 1024,
        };
    }

    public override async Task<FetchArchiveOriginalResponse> FetchArchiveOriginal(FetchArchiveOriginalRequest request, ServerCallContext context)
    {
        var file = folder.Find(request.Identity.RecordingId) ?? throw new RpcException(new Status(StatusCode.NotFound, "recording not found"));
        var bytes = await File.ReadAllBytesAsync(file.FullName, context.CancellationToken);
        var offset = (int)Math.Min(request.Offset, bytes.Length);
        var data = bytes.AsSpan(offset, Math.Min(request.Length, bytes.Length - offset)).ToArray();
        return new FetchArchiveOriginalResponse
        {
            BundleId = request.Identity.BundleId, Offset = offset, Data = ByteString.CopyFrom(data), OriginalLength = bytes.Length,
            WholeOriginalSha256 = Hex(SHA256.HashData(bytes)), RangeSha256 = Hex(SHA256.HashData(data)), Final = offset + data.Length == bytes.Length,
        };
    }

    public override Task<ConfirmArchiveReceiptResponse> ConfirmArchiveReceipt(ConfirmArchiveReceiptRequest request, ServerCallContext context)
    {
        log.LogInformation("archive receipt {RecordingId} bundle {BundleId}", request.Identity.RecordingId, request.Identity.BundleId);
        if (!folder.Archived(request.Identity.RecordingId)) folder.Archive(request.Identity.RecordingId);
        return Task.FromResult(new ConfirmArchiveReceiptResponse { Result = "confirmed", BundleId = request.Identity.BundleId, ConfirmedAtUnixMs = Now(), SyncStatus = "Archived" });
    }

    public override Task<ApplyArchiveTrustRegistryResponse> ApplyArchiveTrustRegistry(ApplyArchiveTrustRegistryRequest request, ServerCallContext context)
        => Task.FromResult(new ApplyArchiveTrustRegistryResponse { Result = "applied", CurrentVersion = 1 });

    public override Task<ArchiveTrustStatus> GetArchiveTrustStatus(GetArchiveTrustStatusRequest request, ServerCallContext context)
        => Task.FromResult(new ArchiveTrustStatus { CurrentVersion = 1, Environment = "stub" });

    private RecordingMetadataProto Metadata(string id, FileInfo file) => new()
    {
        SchemaVersion = 1, RecordingId = id, MediaType = "Radio",
        Source = new RecordingSourceProto { Vendor = "stub", SourceId = "folder", ChannelId = "1" },
        StartUtcUnixMs = folder.Started.AddMinutes(-1).ToUnixTimeMilliseconds(), EndUtcUnixMs = folder.Started.ToUnixTimeMilliseconds(),
        Audio = new AudioFileInfoProto { FileName = file.Name, Codec = "PCM", IsRawAudio = true, SizeBytes = file.Length },
        SyncStatus = "Pending",
    };

    /// <summary>The bundle id is the SHA-256 of the identity's canonical JSON (sorted keys, no bundle id).</summary>
    private ArchiveBundleIdentityProto Identity(string tenant, string environment, string recordingId)
    {
        var identity = new ArchiveBundleIdentityProto
        {
            IdentityVersion = 1, TenantId = tenant, Environment = environment, CaptureInstanceId = folder.Instance.ToString("D"),
            SourceInstallationId = SourceInstallation, RecordingId = recordingId, RecordingRevision = 1, ArchiveGeneration = 1,
        };
        string S(string value) => JsonSerializer.Serialize(value);
        var canonical = $"{{\"archiveGeneration\":1,\"captureInstanceId\":{S(identity.CaptureInstanceId)},\"environment\":{S(environment)},\"identityVersion\":1,\"recordingId\":{S(recordingId)},\"recordingRevision\":1,\"sourceInstallationId\":{S(SourceInstallation)},\"tenantId\":{S(tenant)}}}";
        identity.BundleId = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        return identity;
    }

    private static string Hex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static uint Crc32C(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78u : crc >> 1;
        }
        return crc ^ 0xFFFFFFFFu;
    }
}
