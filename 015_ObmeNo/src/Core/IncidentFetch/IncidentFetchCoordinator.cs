using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using ObmeNo.Core.Connections;
using ObmeNo.Controllers;

namespace ObmeNo.Core.IncidentFetch;

/// <summary>
/// Owns admitted CAD incident fetches and writes each one's terminal result to SolleVia
/// cloud. It remains independent of the realtime bridge so a reconnect race cannot orphan
/// an admitted operation.
/// </summary>
public sealed class IncidentFetchCoordinator : BackgroundService
{
    // Time kept after the connector's own limit for checking the file and reporting it.
    internal static readonly TimeSpan ReportReserve = TimeSpan.FromSeconds(30);

    // Time kept for uploading the file after the connector is finished.
    internal static readonly TimeSpan ReportWindow = TimeSpan.FromSeconds(10);

    // The longest time an admitted fetch may hold on to its operation.
    internal static readonly TimeSpan MaximumLease = TimeSpan.FromMinutes(8);

    // Every PDF starts with this, whatever version the writer used.
    private static readonly byte[] PdfMagic = "%PDF-"u8.ToArray();

    private readonly IIncidentFetchConnector[] _connectors;
    private readonly IFetchConnectorDirectory directory;
    private readonly ICadFetchCloud cloud;
    private readonly IncidentFetchStaging staging;
    private readonly TimeProvider clock;
    private readonly Channel<ActiveFetch> _queue;
    private readonly ConcurrentDictionary<string, ActiveFetch> _active;
    private readonly Serilog.ILogger _logger;
    private readonly int workers;

    /// <summary>
    /// <paramref name="maximumQueued"/> is what is admitted but not yet working.
    /// </summary>
    public IncidentFetchCoordinator(
        IEnumerable<IIncidentFetchConnector> connectors,
        IFetchConnectorDirectory directory,
        ICadFetchCloud cloud,
        IncidentFetchStaging staging,
        TimeProvider timeProvider,
        Serilog.ILogger logger,
        int maximumQueued = 32,
        int workers = 4)
    {
        this.directory = directory;
        this.cloud = cloud;
        this.staging = staging;
        clock = timeProvider;
        this.workers = workers;
        _connectors = connectors.ToArray();
        // TryWrite returns false when the channel holds maximumQueued unread items. Fetches taken
        // by workers no longer count, so up to maximumQueued plus workers operations can be in
        // _active at once.
        _queue = Channel.CreateBounded<ActiveFetch>(maximumQueued);
        _active = new(StringComparer.Ordinal);
        _logger = logger.ForContext<IncidentFetchCoordinator>();
    }

    /// <summary>
    /// Decides without waiting for the connector: a run can take minutes and the cloud is
    /// still waiting on us, so acceptance only says we will do the work, with the outcome
    /// arriving later as a result.
    /// </summary>
    public async Task<IncidentFetchAdmission> AdmitAsync(
        int connectorId,
        CadFetchBody command,
        CancellationToken cancellationToken)
    {
        // What the cloud sent is work we now do and a file we then read, so refuse anything
        // that is not the shape we produce.
        if (!IsSafeId(command.OperationId) || string.IsNullOrWhiteSpace(command.Attempt)
            || string.IsNullOrWhiteSpace(command.CadIncidentId) || command.Deadline is null
            || !string.Equals(command.ResultPath, ResultPathFor(command.OperationId), StringComparison.Ordinal))
        {
            // ResultPath must equal the path derived from the id, so the cloud cannot direct the
            // report anywhere else.
            return IncidentFetchAdmission.Invalid;
        }
        // A missing connector type is matched as an empty string. The first connector that serves
        // it wins, so order in the registration matters.
        var connector = _connectors.FirstOrDefault(c => c.Serves(command.ConnectorType ?? string.Empty));
        if (connector is null) return IncidentFetchAdmission.Unsupported;

        var now = clock.GetUtcNow();
        var deadline = command.Deadline!.Value;

        // Too much time left is our clock running fast.
        if (deadline - now > MaximumLease)
        {
            _logger.Warning(
                "CAD fetch {OperationId} deadline is {Seconds:F0} s away, past the longest lease; clamping. Check this machine's clock",
                LogSafe.Value(command.OperationId), (deadline - now).TotalSeconds);
            // The clamped deadline is the one stored on the fetch and used by every later timeout.
            deadline = now + MaximumLease;
        }

        // Too little time left is the day a refusal is more useful than a result. The limit
        // falls with whatever remains, so when that drops below what a real incident takes
        // three lookups would come back as failures that say nothing, under load, on the day
        // the operator needs the feature.
        if (deadline <= now + ReportReserve)
        {
            _logger.Warning(
                "CAD fetch {OperationId} refused: deadline is {Seconds:F0} s away, inside the {Reserve:F0} s report reserve. Check this machine's clock",
                LogSafe.Value(command.OperationId), (command.Deadline!.Value - now).TotalSeconds, ReportReserve.TotalSeconds);
            return IncidentFetchAdmission.Refused("deadline_exceeded");
        }

        // Read at admission: the connector must not start while configuration changes.
        var owner = await directory.FindAsync(connectorId, cancellationToken);
        if (owner is null) return IncidentFetchAdmission.Refused("connector_not_configured");
        // The connector receives only whether the grant is usable, not the grant itself, and
        // decides from its own settings whether that is enough.
        var refusal = connector.Refuse(owner.Settings, IsUsable(command.Upload, now));
        if (refusal is not null) return IncidentFetchAdmission.Refused(refusal);

        // The channel is the hard bound. Refusal while full is the intended answer: a
        // bounded queue is the backpressure signal that keeps the host alive.
        var fetch = new ActiveFetch(connectorId, command, connector, deadline, owner);
        // The operation id is claimed before the queue write so that a second admission for the
        // same id sees this one. A duplicate arriving between here and the write waits on Queued
        // and gets whichever answer the write produces.
        if (!_active.TryAdd(command.OperationId, fetch))
        {
            // The same attempt again gets the answer of the one we already admitted;
            // anything else is a second owner for the same operation.
            if (_active.TryGetValue(command.OperationId, out var current)
                && string.Equals(current.Command.Attempt, command.Attempt, StringComparison.Ordinal))
            {
                // Waits for the first admission to finish its queue write. Queued is only set once
                // that write has succeeded or failed, so this returns Accepted only if the work is
                // really queued.
                var started = await current.Queued.Task.WaitAsync(cancellationToken);
                return started
                    ? IncidentFetchAdmission.Accepted
                    : IncidentFetchAdmission.Refused("agent_busy");
            }
            return IncidentFetchAdmission.Refused("fetch_in_progress");
        }

        if (!_queue.Writer.TryWrite(fetch))
        {
            // Undoes the claim so the id can be admitted again once there is room. Setting Queued
            // to false after this lets any waiting duplicate answer agent_busy instead of waiting
            // forever.
            _active.TryRemove(command.OperationId, out _);
            fetch.Queued.TrySetResult(false);
            return IncidentFetchAdmission.Refused("agent_busy");
        }

        // Set only after the write succeeds. A duplicate that was waiting can then report
        // Accepted.
        fetch.Queued.TrySetResult(true);
        _logger.Information(
            "Accepted CAD fetch {OperationId} for incident {IncidentId} on connector {ConnectorId}",
            LogSafe.Value(command.OperationId), LogSafe.Value(command.CadIncidentId), connectorId);
        return IncidentFetchAdmission.Accepted;
    }

    /// <summary>The connector working on an admitted operation, once it is working on it.</summary>
    /// <remarks>
    /// A run that has been admitted but not yet started is not occupying the connector, so
    /// it is not reported here.
    /// </remarks>
    public bool TryGetActive(string operationId, out int connectorId)
    {
        connectorId = 0;
        // ConcurrentDictionary throws on a null key, so null is answered here as not active.
        if (operationId is null || !_active.TryGetValue(operationId, out var fetch) || !fetch.Started)
        {
            return false;
        }

        connectorId = fetch.ConnectorId;
        return true;
    }

    /// <summary>Admitted but not yet reported.</summary>
    internal int ActiveCount => _active.Count;

    /// <inheritdoc/>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Nothing to fetch into means every accepted operation fails, so say so now rather
        // than at the first incident. Startup carries on.
        try
        {
            // Failure here is logged and not rethrown, so the workers still start and each fetch
            // then fails in staging.
            staging.Prepare();
        }
        catch (Exception error)
        {
            _logger.Error("CAD fetch staging directory could not be prepared ({ErrorType})",
                error.GetType().Name);
        }

        // Each worker runs one fetch at a time, so workers is the limit on concurrent connector
        // runs.
        return Task.WhenAll(Enumerable.Range(0, workers).Select(_ => WorkAsync(stoppingToken)));
    }

    private async Task WorkAsync(CancellationToken stoppingToken)
    {
        try
        {
            // ReadAllAsync throws on shutdown, and that is swallowed below. Items still in the
            // channel are then never run or reported.
            await foreach (var fetch in _queue.Reader.ReadAllAsync(stoppingToken))
            {
                await RunAsync(fetch, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    internal async Task RunAsync(ActiveFetch fetch, CancellationToken stoppingToken)
    {
        var command = fetch.Command;
        var operationId = command.OperationId;
        try
        {
            // The connector is re-read now: something between admitting and working may have
            // changed it.
            FetchConnector? owner;
            try
            {
                owner = await directory.FindAsync(fetch.ConnectorId, stoppingToken);
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.Error("CAD fetch {OperationId} could not look up connector {ConnectorId} ({ErrorType})",
                    LogSafe.Value(operationId), fetch.ConnectorId, error.GetType().Name);
                await ReportAsync(operationId, fetch.Admitted.Token, command.ResultPath,
                    Manifest(command, IncidentFetchOutcome.Failed("fetch_failed"), null),
                    fetch.Deadline, stoppingToken);
                return;
            }

            if (owner is null)
            {
                _logger.Warning(
                    "CAD fetch {OperationId} failed: connector {ConnectorId} is no longer configured",
                    LogSafe.Value(operationId), fetch.ConnectorId);
                await ReportAsync(operationId, fetch.Admitted.Token, command.ResultPath,
                    Manifest(command, IncidentFetchOutcome.Failed("fetch_failed"), null),
                    fetch.Deadline, stoppingToken);
                return;
            }

            // Marked as running only once the connector is known, so a cancel that arrives
            // while the run is going is unambiguous.
            fetch.Started = true;

            List<CadFetchArtifact>? artifacts = null;
            IncidentFetchOutcome outcome;
            try
            {
                outcome = await FetchAsync(fetch, stoppingToken);
                var documents = outcome.Documents;
                // Released however the upload ends.
                try
                {
                    // Upload only runs for a completed outcome with at least one document. A
                    // completed outcome with no documents is reported with no artifacts.
                    if (outcome.Status == "completed" && documents.Count > 0)
                    {
                        (artifacts, var uploadFailure) = await UploadAsync(fetch, documents, stoppingToken);
                        // A failed upload replaces a completed outcome, so the incident data is
                        // dropped from the report.
                        if (artifacts is null) outcome = IncidentFetchOutcome.Failed(uploadFailure!);
                    }
                }
                finally
                {
                    // Only documents the connector marked Transient are deleted. This runs whether
                    // the upload succeeded, failed or threw.
                    foreach (var document in documents.Where(document => document.Transient))
                    {
                        staging.Delete(document.Path, operationId);
                    }
                }
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                // Types only: exception messages can echo staff search text or paths.
                _logger.Error("CAD fetch {OperationId} failed unexpectedly ({ErrorType})",
                    LogSafe.Value(operationId), error.GetType().Name);
                outcome = IncidentFetchOutcome.Failed("fetch_failed");
            }

            await ReportAsync(operationId, owner.Token, command.ResultPath,
                Manifest(command, outcome, artifacts), fetch.Deadline, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.Information("CAD fetch {OperationId} abandoned: agent stopping",
                LogSafe.Value(operationId));
        }
        catch (Exception error)
        {
            _logger.Error("CAD fetch {OperationId} failed unexpectedly ({ErrorType})",
                LogSafe.Value(operationId), error.GetType().Name);
        }
        finally
        {
            // Removes the entry only while it still maps to this exact fetch. A later admission
            // that reuses the operation id after this one finished is left in place.
            _active.TryRemove(new(operationId, fetch));
        }
    }

    private static CadFetchResultManifest Manifest(
        CadFetchBody command,
        IncidentFetchOutcome outcome,
        List<CadFetchArtifact>? artifacts) => new(
            Attempt: command.Attempt,
            Status: outcome.Status,
            CadIncidentId: command.CadIncidentId,
            Incident: outcome.Status == "completed" ? outcome.Incident : null,
            Artifacts: outcome.Status == "completed" ? artifacts ?? [] : [],
            Error: outcome.Status == "completed" ? null : outcome.Error);

    /// <summary>
    /// Leaves with enough <see cref="ReportReserve"/> to check and report what the connector
    /// returned, whether it reported an incident or gave up.
    /// </summary>
    private async Task<IncidentFetchOutcome> FetchAsync(ActiveFetch fetch, CancellationToken stoppingToken)
    {
        var command = fetch.Command;
        // The connector has to stop ReportReserve before the lease ends. For example, with a
        // deadline 120 s away it gets 90 s, and the last 30 s are left for staging, upload and
        // report.
        var remaining = fetch.Deadline - ReportReserve - clock.GetUtcNow();
        if (remaining <= TimeSpan.Zero) return IncidentFetchOutcome.Failed("deadline_exceeded");

        using var deadline = new CancellationTokenSource(remaining, clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, deadline.Token);
        try
        {
            return await fetch.Connector.FetchAsync(
                new(
                    command.OperationId,
                    command.CadIncidentId,
                    fetch.ConnectorId,
                    fetch.Admitted.Settings,
                    command.Upload?.MaximumBytes is > 0 ? command.Upload.MaximumBytes : long.MaxValue),
                linked.Token);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested
                                                 && !stoppingToken.IsCancellationRequested)
        {
            _logger.Warning("CAD fetch {OperationId} ran out of time", LogSafe.Value(command.OperationId));
            return IncidentFetchOutcome.Failed("deadline_exceeded");
        }
    }

    /// <summary>Copies the report off the host and uploads it, failing closed on any doubt.</summary>
    /// <remarks>
    /// Checks what the fetcher reported rather than trusting it.
    /// </remarks>
    private async Task<(List<CadFetchArtifact>? Artifacts, string? Failure)> UploadAsync(
        ActiveFetch fetch,
        IReadOnlyList<IncidentFetchDocument> documents,
        CancellationToken stoppingToken)
    {
        var operationId = fetch.Command.OperationId;
        var grant = fetch.Command.Upload;
        var now = clock.GetUtcNow();
        // Checked again because the grant may have expired while the connector ran.
        if (!IsUsable(grant, now) || documents.Count > 1)
        {
            // One grant is all there is: a second document would mean overwriting or
            // talking the cloud into naming more space than it asked for.
            _logger.Warning("CAD fetch {OperationId} cannot upload: no usable grant for {Count} document(s)",
                LogSafe.Value(operationId), documents.Count);
            return (null, "upload_failed");
        }

        // Bounded by what is left of the lease as well as the window: staging and checking
        // the file can use up time that was there for the upload.
        using var timeout = new CancellationTokenSource(Until(Min(
            grant!.ExpiresAt, fetch.Deadline - ReportWindow), now), clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, timeout.Token);

        var document = documents[0];
        var staged = staging.NewPath();
        try
        {
            var (bytes, sha256, refusal) = await StageAsync(document, staged, grant.MaximumBytes, linked.Token);
            if (refusal is not null)
            {
                _logger.Warning("CAD fetch {OperationId} document refused: {Reason}",
                    LogSafe.Value(operationId), refusal);
                return (null, "fetch_failed");
            }

            try
            {
                await cloud.UploadAsync(grant.UploadUrl!, staged, document.ContentType, linked.Token);
            }
            catch (Exception error)
                when ((error is HttpRequestException or IOException or OperationCanceledException)
                      && !stoppingToken.IsCancellationRequested)
            {
                _logger.Warning("CAD fetch {OperationId} upload failed ({ErrorType}{Late})",
                    LogSafe.Value(operationId), error.GetType().Name,
                    timeout.IsCancellationRequested ? ", ran past its cutoff" : "");
                return (null, "upload_failed");
            }

            // Type and size only: the body is CAD data.
            _logger.Information("CAD fetch {OperationId} uploaded its {Kind} ({Bytes} bytes)",
                LogSafe.Value(operationId), LogSafe.Value(document.Kind), bytes);
            // ObjectKey was checked non-empty by IsUsable above, so it is present here.
            return ([new CadFetchArtifact(document.Kind, grant.ObjectKey!, sha256, bytes, document.ContentType)], null);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested
                                                 && !stoppingToken.IsCancellationRequested)
        {
            _logger.Warning("CAD fetch {OperationId} upload ran past its cutoff while staging",
                LogSafe.Value(operationId));
            return (null, "upload_failed");
        }
        catch (Exception error)
            when ((error is IOException or UnauthorizedAccessException or OperationCanceledException)
                  && !stoppingToken.IsCancellationRequested)
        {
            // Failed rather than stranded: whatever is wrong with it, the cloud is waiting.
            _logger.Warning("CAD fetch {OperationId} document unreadable ({ErrorType})",
                LogSafe.Value(operationId), error.GetType().Name);
            return (null, "fetch_failed");
        }
        finally
        {
            staging.Delete(staged, operationId);
        }
    }

    /// <summary>
    /// Copies the file into staging, hashing it in the same pass. It is not checked by
    /// parsing: the point is to catch a file that is the wrong thing rather than one that is
    /// unreadable.
    /// </summary>
    internal static async Task<(long Bytes, string Sha256, string? Reason)> StageAsync(
        IncidentFetchDocument document,
        string staged,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[80 * 1024];
        var header = new byte[PdfMagic.Length];
        long total = 0;
        await using var source = new FileStream(
            document.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The file reported may be a link somewhere it should not be followed.
        if (document.ContainedIn is not null)
        {
            // The path is taken from the open handle rather than from document.Path, so the
            // containment check applies to the file actually being read, wherever a link led.
            var openedAt = OpenedFile.FinalPath(source.SafeFileHandle, document.Path);
            if (openedAt is null || !OpenedFile.IsUnder(openedAt, document.ContainedIn))
            {
                return (0, string.Empty, "opened outside its directory");
            }
        }

        // CreateNew fails with IOException if the staged path already exists. UploadAsync turns
        // that into fetch_failed rather than writing into an existing file.
        await using var destination = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        while (await source.ReadAsync(buffer, cancellationToken) is var read and > 0)
        {
            if (total < header.Length)
            {
                // The read size can be smaller than the header. For example, a first read of 3
                // bytes copies 3, and a second read copies the remaining 2 from its start, so the
                // check below sees the first five bytes of the file.
                Array.Copy(buffer, 0, header, total, Math.Min(read, header.Length - total));
            }
            total += read;
            // Checked before hashing or writing the chunk. The staged copy never holds more than
            // one buffer past the limit, and UploadAsync deletes it.
            if (total > maximumBytes) return (total, string.Empty, "larger than the grant allows");

            digest.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }

        // Lowercase hex. The comparison with the producer's hash below ignores case, so either
        // case from the producer matches.
        var sha256 = Convert.ToHexStringLower(digest.GetHashAndReset());
        // The hash is still computed for an empty file, but the file is refused.
        if (total < 1) return (0, sha256, "empty");
        // Only files declared as PDF are checked for the header; other content types pass on size
        // and hash alone.
        if (document.ContentType == "application/pdf"
            && (total < header.Length || !((ReadOnlySpan<byte>)header).SequenceEqual(PdfMagic)))
        {
            return (total, sha256, "not a PDF");
        }
        if (document.ExpectedSha256 is not null
            && !string.Equals(document.ExpectedSha256, sha256, StringComparison.OrdinalIgnoreCase))
        {
            return (total, sha256, "hash does not match the producer's");
        }
        return (total, sha256, null);
    }

    private async Task ReportAsync(
        string operationId,
        string token,
        string resultPath,
        CadFetchResultManifest manifest,
        DateTimeOffset deadline,
        CancellationToken stoppingToken)
    {
        // A lease that has already ended gives a zero timeout. The first attempt is then
        // cancelled, logged as failed, and the loop returns on the lease check.
        using var lease = new CancellationTokenSource(Until(deadline, clock.GetUtcNow()), clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, lease.Token);
        for (var attempt = 1; ; attempt++)
        {
            int? status = null;
            try
            {
                status = await cloud.ReportAsync(token, resultPath, manifest, linked.Token);
            }
            catch (Exception error)
                when ((error is HttpRequestException or OperationCanceledException)
                      && !stoppingToken.IsCancellationRequested)
            {
                _logger.Warning("CAD fetch {OperationId} result report attempt {Attempt} failed ({ErrorType})",
                    LogSafe.Value(operationId), attempt, error.GetType().Name);
            }
            catch (InvalidOperationException error)
            {
                // The address we were handed is not one we may send the token to.
                _logger.Error("CAD fetch {OperationId} result cannot be reported ({ErrorType})",
                    LogSafe.Value(operationId), error.GetType().Name);
                return;
            }

            // Any 2xx counts as accepted. The result is sent once and not repeated.
            if (status is >= 200 and < 300)
            {
                _logger.Information("CAD fetch {OperationId} reported {Status} ({Error})",
                    LogSafe.Value(operationId), manifest.Status, manifest.Error);
                return;
            }

            // A 4xx response stops at once. A 5xx response or a thrown attempt (status stays null)
            // is retried, up to three attempts in all, unless the lease has ended.
            if (status is >= 400 and < 500 || attempt >= 3 || lease.IsCancellationRequested)
            {
                // A refusal will not change on a retry, and nor will running out of time.
                _logger.Warning("CAD fetch {OperationId} result was not accepted ({StatusCode}{Late})",
                    LogSafe.Value(operationId), status, lease.IsCancellationRequested ? ", lease ended" : "");
                return;
            }

            try
            {
                // Backs off 2 s after the first attempt and 4 s after the second, so three
                // attempts take at least 6 s of waiting. The wait itself ends early if the lease
                // does.
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), clock, linked.Token);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.Warning("CAD fetch {OperationId} result was not accepted before the lease ended",
                    LogSafe.Value(operationId));
                return;
            }
        }
    }

    /// <summary>Whether the grant can be used.</summary>
    /// <remarks>
    /// Plain http is allowed only to loopback; anything else is a grant we must not use.
    /// </remarks>
    internal static bool IsUsable(CadFetchUploadGrant? grant, DateTimeOffset now) =>
        grant is not null
        && !string.IsNullOrEmpty(grant.UploadUrl)
        && !string.IsNullOrEmpty(grant.ObjectKey)
        && grant.MaximumArtifacts >= 1
        && grant.MaximumBytes > 0
        && grant.ExpiresAt > now
        && Uri.TryCreate(grant.UploadUrl, UriKind.Absolute, out var uploadUri)
        && (uploadUri.Scheme == Uri.UriSchemeHttps
            || (uploadUri.Scheme == Uri.UriSchemeHttp && uploadUri.IsLoopback));

    /// <summary>
    /// Never negative: a time that has already passed gives zero, which cancels a timeout source
    /// immediately.
    /// </summary>
    private static TimeSpan Until(DateTimeOffset when, DateTimeOffset now)
        => when > now ? when - now : TimeSpan.Zero;

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    internal static string ResultPathFor(string operationId) =>
        "/cad/v1/incident-fetches/" + operationId + "/result";

    /// <summary>
    /// The id is concatenated into the result path and echoed into logs. Limiting it to ASCII
    /// letters, digits, '-' and '_' and to 100 characters keeps it a single path segment.
    /// </summary>
    internal static bool IsSafeId(string? value) =>
        value is { Length: > 0 and <= 100 }
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    internal sealed class ActiveFetch
    {
        public ActiveFetch(int connectorId, CadFetchBody command, IIncidentFetchConnector connector,
            DateTimeOffset deadline, FetchConnector admitted)
        {
            ConnectorId = connectorId;
            Command = command;
            Connector = connector;
            Deadline = deadline;
            Admitted = admitted;
            // Continuations run asynchronously, so duplicate admissions waiting on this do not run
            // inline on the thread that sets the result.
            Queued = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public int ConnectorId { get; }
        public CadFetchBody Command { get; }

        /// <summary>
        /// The connector chosen at admission; the running fetch uses the same one.
        /// </summary>
        public IIncidentFetchConnector Connector { get; }
        public DateTimeOffset Deadline { get; }

        /// <summary>
        /// Settings validated at admission; <see cref="FetchAsync"/> runs with these.
        /// </summary>
        public FetchConnector Admitted { get; }
        public TaskCompletionSource<bool> Queued { get; }

        /// <summary>Whether the connector has started working on this fetch.</summary>
        public volatile bool Started;
    }
}
