using Google.Protobuf;
using Grpc.Core;
using SolleVia.Capture.Delivery.Grpc;

namespace ObmeNo.Capture;

/// <summary>
/// Moves every unconfirmed archive bundle of one Capture endpoint to Connections and back:
/// each recording gets a journal entry (intent), Capture prepares its bundle (prepared), the
/// bundle is created at Connections (created), the original is uploaded in parts read from
/// Capture (awaiting_receipt), the signed receipt is fetched and stored (receipt_stored), and
/// once Capture confirms the receipt the entry is retired. Failures back off per entry; archive
/// work is never abandoned, only blocked.
/// </summary>
internal sealed class ArchiveDeliveryReconciler(
    CaptureDelivery.CaptureDeliveryClient client,
    ArchiveConnectionsClient connections,
    FileArchiveDeliveryJournal journal,
    ArchiveByteCache cache,
    ArchiveDeliverySettings settings,
    ArchiveBinding binding,
    ArchiveDeliveryHealth health,
    ILogger logger,
    TimeProvider clock,
    ArchiveWakeSignal wake)
{
    private readonly ILogger _logger = logger.ForContext<ArchiveDeliveryReconciler>();
    private DateTimeOffset _trustRefreshDue = DateTimeOffset.MinValue;
    private string _environment = "";

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var info = await client.GetCaptureInfoAsync(new GetCaptureInfoRequest(), deadline: Deadline(), cancellationToken: ct).ConfigureAwait(false);
                if (!ArchiveContract.Supports(info))
                {
                    health.SetState("unsupported", "capture_without_archive_receipts");
                }
                else
                {
                    health.SetState("running");
                    await RefreshTrustAsync(ct).ConfigureAwait(false);
                    await InventoryAsync(ct).ConfigureAwait(false);
                    await AdvanceDueAsync(ct).ConfigureAwait(false);
                    health.Swept(await journal.ListAsync(ct).ConfigureAwait(false));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is RpcException or IOException or HttpRequestException or OperationCanceledException)
            {
                health.SetState("capture_unavailable", ex.GetType().Name);
                _logger.Warning(ex, "Archive reconciliation pass failed; retrying at the next sweep");
            }
            try { await wake.WaitAsync(TimeSpan.FromSeconds(settings.SweepIntervalSeconds), clock, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }

    /// <summary>Relays the signed key registry from Connections to Capture and reads Capture's trust status.</summary>
    private async Task RefreshTrustAsync(CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        if (now < _trustRefreshDue) return;
        _trustRefreshDue = now.AddSeconds(settings.TrustRefreshSeconds);
        var registry = await connections.GetTrustRegistryAsync(ct).ConfigureAwait(false);
        if (registry is { Outcome: ArchiveHttpOutcome.Accepted, ReceiptJws: { } jws })
        {
            var applied = await client.ApplyArchiveTrustRegistryAsync(new ApplyArchiveTrustRegistryRequest { RegistryJws = jws },
                deadline: Deadline(), cancellationToken: ct).ConfigureAwait(false);
            health.Trust(applied.CurrentVersion);
        }
        else if (registry.Outcome != ArchiveHttpOutcome.Unsupported) health.Error(registry.Code ?? "trust_registry_unavailable");
        var status = await client.GetArchiveTrustStatusAsync(new GetArchiveTrustStatusRequest(), deadline: Deadline(), cancellationToken: ct).ConfigureAwait(false);
        _environment = status.Environment;
        health.Trust(status.CurrentVersion);
    }

    /// <summary>Pages through Capture's unconfirmed bundles and opens a journal entry for each new one.</summary>
    private async Task InventoryAsync(CancellationToken ct)
    {
        var cursor = "";
        var seen = 0;
        while (seen < settings.WorkPerSweep)
        {
            var page = await client.ListUnconfirmedArchiveBundlesAsync(new ListUnconfirmedArchiveBundlesRequest
            { Cursor = cursor, PageSize = settings.ListPageSize }, deadline: Deadline(), cancellationToken: ct).ConfigureAwait(false);
            foreach (var bundle in page.Bundles)
            {
                seen++;
                if (await journal.GetAsync(bundle.SourceInstallationId, bundle.RecordingId, ct).ConfigureAwait(false) is not null) continue;
                var now = clock.GetUtcNow();
                await journal.SaveAsync(new ArchiveJournalEntry
                {
                    SourceInstallationId = bundle.SourceInstallationId,
                    RecordingId = bundle.RecordingId,
                    ManagedConnectionId = binding.ManagedConnectionId,
                    TenantId = binding.TenantId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    CaptureInstanceId = binding.CaptureInstanceId.ToString("D"),
                    ConnectionsOrigin = binding.ConnectionsOrigin,
                    ManifestBase64 = "", ManifestSha256 = "", OriginalSha256 = "",
                    CreatedUtc = now, UpdatedUtc = now,
                }, ct).ConfigureAwait(false);
            }
            health.Inventory(page.Sources.Count == 0 ? "complete" : string.Join(",", page.Sources.Select(s => $"{s.Kind}:{s.Status}")));
            if (page.Complete || string.IsNullOrEmpty(page.NextCursor)) break;
            cursor = page.NextCursor;
        }
    }

    private async Task AdvanceDueAsync(CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var due = (await journal.ListAsync(ct).ConfigureAwait(false))
            .Where(entry => entry.Blocked is null && entry.NextAttemptUtc <= now)
            .OrderBy(entry => entry.CreatedUtc).Take(settings.WorkPerSweep).ToArray();
        using var limit = new SemaphoreSlim(settings.ParallelBundles);
        await Task.WhenAll(due.Select(async entry =>
        {
            await limit.WaitAsync(ct).ConfigureAwait(false);
            try { await AdvanceAsync(entry, ct).ConfigureAwait(false); }
            finally { limit.Release(); }
        })).ConfigureAwait(false);
    }

    /// <summary>Runs one entry through as many phases as it can go now, saving after each.</summary>
    internal async Task AdvanceAsync(ArchiveJournalEntry entry, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var next = entry.Phase switch
                {
                    ArchivePhase.Intent => await PrepareAsync(entry, ct).ConfigureAwait(false),
                    ArchivePhase.Prepared => await CreateAsync(entry, ct).ConfigureAwait(false),
                    ArchivePhase.Created => await UploadAsync(entry, ct).ConfigureAwait(false),
                    ArchivePhase.AwaitingReceipt => await ReceiptAsync(entry, ct).ConfigureAwait(false),
                    ArchivePhase.ReceiptStored => await ConfirmAsync(entry, ct).ConfigureAwait(false),
                    _ => throw new ArchiveException("unknown_phase", block: true),
                };
                if (next is null) return;
                next = next with { Failures = 0, LastError = null, UpdatedUtc = clock.GetUtcNow() };
                await journal.SaveAsync(next, ct).ConfigureAwait(false);
                if (next.Phase == entry.Phase && next.NextAttemptUtc > clock.GetUtcNow()) return;
                entry = next;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (ArchiveRetireException retire)
        {
            await journal.RetireAsync(entry, ct).ConfigureAwait(false);
            if (entry.Identity is { } identity) cache.Discard(identity.BundleId);
            health.Retired(retire.Reason);
        }
        catch (Exception ex) when (ex is ArchiveException or RpcException or IOException or HttpRequestException or OperationCanceledException or InvalidDataException)
        {
            var code = ex switch
            {
                ArchiveException archive => archive.Code,
                RpcException rpc => ArchiveContract.ErrorCode(rpc) ?? rpc.StatusCode.ToString(),
                _ => ex.GetType().Name,
            };
            health.Error(code);
            var failures = entry.Failures + 1;
            await journal.SaveAsync(entry with
            {
                Failures = failures, LastError = code,
                Blocked = ex is ArchiveException { Block: true } ? code : null,
                NextAttemptUtc = clock.GetUtcNow() + settings.Backoff(failures, Random.Shared),
                UpdatedUtc = clock.GetUtcNow(),
            }, ct).ConfigureAwait(false);
            _logger.Warning("Archive recording {RecordingId}: {Phase} failed ({Code}); retrying later", entry.RecordingId, entry.Phase, code);
        }
    }

    private async Task<ArchiveJournalEntry?> PrepareAsync(ArchiveJournalEntry entry, CancellationToken ct)
    {
        var prepared = await client.PrepareArchiveBundleAsync(new PrepareArchiveBundleRequest
        {
            SourceInstallationId = entry.SourceInstallationId, RecordingId = entry.RecordingId,
            TenantId = entry.TenantId, Environment = _environment, ConsumerId = ArchiveContract.ConsumerId,
        }, deadline: Deadline(), cancellationToken: ct).ConfigureAwait(false);
        var manifest = prepared.Manifest.ToByteArray();
        if (prepared.Identity is not { } identity || ArchiveContract.BundleId(identity) != identity.BundleId
            || identity.RecordingId != entry.RecordingId || identity.SourceInstallationId != entry.SourceInstallationId
            || manifest.Length > ArchiveContract.MaxManifestBytes || ArchiveContract.Sha256Hex(manifest) != prepared.ManifestSha256
            || !ArchiveContract.IsHex64(prepared.WholeOriginalSha256)
            || prepared.OriginalLength is < 0 or > ArchiveContract.MaxOriginalBytes)
            throw new ArchiveException("ARCHIVE_PREPARE_INVALID", block: true);
        return entry with
        {
            Phase = ArchivePhase.Prepared, Identity = ArchiveJournalIdentity.From(identity),
            ManifestBase64 = Convert.ToBase64String(manifest), ManifestSha256 = prepared.ManifestSha256,
            ManifestLength = manifest.Length, OriginalSha256 = prepared.WholeOriginalSha256,
            OriginalLength = prepared.OriginalLength, OriginalEncrypted = prepared.OriginalEncrypted,
            RequiredRoles = [.. prepared.RequiredRoles],
        };
    }

    private async Task<ArchiveJournalEntry?> CreateAsync(ArchiveJournalEntry entry, CancellationToken ct)
    {
        var result = await connections.CreateOrResumeAsync(entry.Identity!.ToProto(), Convert.FromBase64String(entry.ManifestBase64),
            entry.OriginalSha256, entry.OriginalLength, entry.ProcessingSha256, entry.ProcessingLength, ct).ConfigureAwait(false);
        return result.Outcome switch
        {
            ArchiveHttpOutcome.Created or ArchiveHttpOutcome.Replay => entry with
            {
                Phase = ArchivePhase.Created, RemoteState = result.Bundle!.State, CommitRevision = result.Bundle.CommitRevision,
                ArchiveExpiresAt = result.Bundle.ArchiveExpiresAt,
                ReceivedLength = result.Bundle.Roles.ToDictionary(role => role.Key, role => role.Value.ReceivedLength, StringComparer.Ordinal),
            },
            ArchiveHttpOutcome.Expired => entry.ForNewBundle() with { BlockedExpiries = entry.BlockedExpiries + 1 },
            _ => throw Failure(result),
        };
    }

    /// <summary>
    /// Uploads the original from where Connections says it stopped, one part of at most
    /// UploadPartBytes at a time, each part read from Capture in RangeBytes ranges.
    /// </summary>
    private async Task<ArchiveJournalEntry?> UploadAsync(ArchiveJournalEntry entry, CancellationToken ct)
    {
        var identity = entry.Identity!;
        using var use = cache.Use(identity.BundleId);
        var offset = entry.ReceivedLength.GetValueOrDefault(ArchiveContract.RoleOriginal);
        if (offset >= entry.OriginalLength)
            return entry with { Phase = ArchivePhase.AwaitingReceipt };
        var length = (int)Math.Min(settings.UploadPartBytes, entry.OriginalLength - offset);
        using var reservation = cache.TryReserve(length) ?? throw new ArchiveException("disk_pressure");
        var part = new byte[length];
        var filled = 0;
        while (filled < length)
        {
            var range = await client.FetchArchiveOriginalAsync(new FetchArchiveOriginalRequest
            {
                Identity = identity.ToProto(), Offset = offset + filled, Length = Math.Min(settings.RangeBytes, length - filled),
            }, deadline: Deadline(), cancellationToken: ct).ConfigureAwait(false);
            if (range.BundleId != identity.BundleId || range.Offset != offset + filled || range.Data.Length == 0
                || range.Data.Length > length - filled || ArchiveContract.Sha256Hex(range.Data.Span) != range.RangeSha256)
                throw new ArchiveException("ARCHIVE_RANGE_INVALID");
            range.Data.Span.CopyTo(part.AsSpan(filled));
            filled += range.Data.Length;
        }
        var sha256 = ArchiveContract.Sha256Hex(part);
        var result = await connections.PutPartAsync(identity.BundleId, ArchiveContract.RoleOriginal, offset, part, sha256, ct).ConfigureAwait(false);
        if (result.Outcome != ArchiveHttpOutcome.Accepted || result.PartResult is not { } accepted) throw Failure(result);
        var received = new Dictionary<string, long>(entry.ReceivedLength, StringComparer.Ordinal) { [ArchiveContract.RoleOriginal] = accepted.ReceivedLength };
        return entry with
        {
            ReceivedLength = received,
            Parts = [.. entry.Parts, new ArchiveJournalPart(ArchiveContract.RoleOriginal, offset, length, sha256)],
            Phase = accepted.Complete || accepted.ReceivedLength >= entry.OriginalLength ? ArchivePhase.AwaitingReceipt : ArchivePhase.Created,
        };
    }

    private async Task<ArchiveJournalEntry?> ReceiptAsync(ArchiveJournalEntry entry, CancellationToken ct)
    {
        var result = await connections.GetReceiptAsync(entry.Identity!.BundleId, ct).ConfigureAwait(false);
        return result.Outcome switch
        {
            ArchiveHttpOutcome.ReceiptReady => entry with { Phase = ArchivePhase.ReceiptStored, ReceiptJws = result.ReceiptJws },
            ArchiveHttpOutcome.Pending => entry with
            {
                Polls = entry.Polls + 1, RemoteState = result.Bundle?.State ?? entry.RemoteState,
                NextAttemptUtc = clock.GetUtcNow() + settings.Backoff(entry.Polls, Random.Shared),
            },
            _ => throw Failure(result),
        };
    }

    private async Task<ArchiveJournalEntry?> ConfirmAsync(ArchiveJournalEntry entry, CancellationToken ct)
    {
        var confirmed = await client.ConfirmArchiveReceiptAsync(new ConfirmArchiveReceiptRequest
        { Identity = entry.Identity!.ToProto(), ReceiptJws = entry.ReceiptJws ?? "" }, deadline: Deadline(), cancellationToken: ct).ConfigureAwait(false);
        if (confirmed.BundleId != entry.Identity.BundleId) throw new ArchiveException("RECEIPT_BUNDLE_MISMATCH", block: true);
        health.ConfirmedOne();
        _logger.Information("Archive recording {RecordingId}: receipt confirmed by Capture ({Result})", entry.RecordingId, confirmed.Result);
        throw new ArchiveRetireException("confirmed");
    }

    private static ArchiveException Failure(ArchiveHttpResult result)
        => new(result.Code ?? result.Outcome.ToString(), block: result.Outcome is ArchiveHttpOutcome.Conflict or ArchiveHttpOutcome.HashMismatch or ArchiveHttpOutcome.Unsupported);

    private DateTime Deadline() => DateTime.UtcNow.AddSeconds(settings.RpcTimeoutSeconds);
}
