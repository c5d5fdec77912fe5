/*
 * Supervises an external CAD worker process and forwards incident writes to it. Start reads the
 * service account and install path from configuration and runs a supervisor loop on the thread
 * pool. Each pass of the loop launches the process, sends an initialize call, publishes a Ready
 * record holding the connection once login succeeds, waits for the process to exit, and then picks
 * a delay before the next launch. The four write methods check their input, send through
 * WriteAsync using whatever Ready record is current, and turn unsuccessful replies into outcomes
 * through Failure. The supervisor task and write callers share the state, failure count,
 * lost-reply streak and readiness timestamp through Volatile and Interlocked operations, and a
 * lost reply kills the current process so that the next pass replaces it.
 */
using SolleVia.DataAgent.Workers.CST.Core;
using SolleVia.DataAgent.Workers.CST.Core.Protocol;
using ObmeNo.Core;
using ObmeNo.Core.Connections;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Serilog;
using System.Globalization;

namespace ObmeNo.Connectors.CAD.CentralSquareEnterprise;

/// <summary>
/// Runs the CentralSquare Enterprise CST worker as a separate process and supervises it.
///
/// <para>The worker starts when a CAD configuration is delivered and stops when it is
/// removed. A crashed worker restarts with exponential backoff; a worker that cannot
/// start because of a configuration error is retried on a slower schedule.</para>
/// </summary>
[Connector("1.2.0", "CENTRAL_SQUARE_ENTERPRISE")]
[ConnectorVariable("cad_service_account", false, typeof(string), "CAD Service Account", DefaultValue = DefaultServiceAccount, Scope = VariableScope.Both)]
[ConnectorVariable("cad_install_path", false, typeof(string), "CAD Install Path", DefaultValue = DefaultInstallPath, Scope = VariableScope.Both)]
public class CentralSquareEnterpriseConnector : IServiceConnector, ICadIncidentWriteCapability
{
    /// <summary>
    /// Configuration variables are matched to these keys ignoring case; a missing, empty or
    /// whitespace value falls back to the defaults below.
    /// </summary>
    internal const string ServiceAccountKey = "cad_service_account";
    internal const string InstallPathKey = "cad_install_path";
    internal const string DefaultServiceAccount = "CAD Connector Service";
    internal const string DefaultInstallPath = @"C:\TriTech\VisiCAD\NET\";

    /// <summary>Restart delays never exceed this.</summary>
    internal static readonly TimeSpan MaxRestartDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A configuration error does not heal by itself, so it is retried on this interval;
    /// and <see cref="StableUptime"/> resets the failure count when a worker that was
    /// running properly exits.
    /// </summary>
    internal static readonly TimeSpan ConfigurationRetryDelay = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan StableUptime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Worker failures, or outcome-unknown replies in a row, after which the connector
    /// reports a worker fault.
    /// </summary>
    internal const int FailuresBeforeFault = 3;
    private readonly ILogger _logger;
    private readonly ICstWorkerLauncher _launcher;
    private readonly TimeProvider _time;
    private readonly CstConnectorTimings _timings;
    private readonly CadAttachmentDownloader? _attachments;
    /// <summary>
    /// Serializes Start and Stop so that only one stop-and-launch sequence runs at a time; write
    /// calls never take this lock.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// A new source is created by each Start and cancelled by StopCoreAsync; its token ends the
    /// supervisor loop and is also captured in every Ready record.
    /// </summary>
    private CancellationTokenSource? _stopping;
    private Task? _supervisor;
    /// <summary>
    /// Non-null only while a logged-in worker's connection is published; writers read it with
    /// Volatile, and Retire clears it by compare-exchange.
    /// </summary>
    private Ready? _ready;
    /// <summary>
    /// Holds a CstWorkerState as an int so that SetState can swap it atomically.
    /// </summary>
    private int _state;
    /// <summary>
    /// Counts worker exits and supervision exceptions since the last reset; it drives RestartDelay
    /// and HasWorkerFault.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Counts Lost replies in a row; any Succeeded or Failed reply resets it, and so does Start.
    /// </summary>
    private int _consecutiveLost;
    /// <summary>
    /// TimeProvider timestamp of the last successful login, or 0 when no worker is ready; IsStable
    /// treats 0 as not stable.
    /// </summary>
    private long _readySince;

    /// <summary>
    /// Without an attachment downloader, AddAttachmentAsync always answers NotSupported.
    /// </summary>
    internal CentralSquareEnterpriseConnector(ILogger logger)
        : this(logger, new CstWorkerLauncher(), TimeProvider.System, CstConnectorTimings.Default)
    {
    }

    /// <summary>Create-only connector that stages CAD attachments for the worker.</summary>
    public CentralSquareEnterpriseConnector(ILogger logger, CadAttachmentDownloader attachments)
        : this(logger, new CstWorkerLauncher(attachmentDropRoot: attachments.StagingDirectory),
            TimeProvider.System, CstConnectorTimings.Default, attachments)
    {
    }

    /// <summary>
    /// Every other constructor ends here; every delay, timestamp and stop timeout in this class
    /// goes through the injected TimeProvider.
    /// </summary>
    internal CentralSquareEnterpriseConnector(
        ILogger logger,
        ICstWorkerLauncher launcher,
        TimeProvider time,
        CstConnectorTimings timings,
        CadAttachmentDownloader? attachments = null)
    {
        _logger = logger.ForContext<CentralSquareEnterpriseConnector>();
        _launcher = launcher;
        _time = time;
        _timings = timings;
        _attachments = attachments;
    }

    /// <summary>
    /// Read once per Start, so a new configuration has no effect on a running worker until Start is
    /// called again.
    /// </summary>
    public ConnectorDto? Configuration { get; private set; }

    /// <summary>True once the worker has logged in; writes before then are not sent.</summary>
    public bool IsReadyForWrites => Volatile.Read(ref _ready) is not null;

    internal CstWorkerState State => (CstWorkerState)Volatile.Read(ref _state);

    /// <summary>
    /// Whether the worker is not accomplishing calls: its login failed, it is
    /// misconfigured, it keeps failing without running stably, or it keeps losing replies.
    /// </summary>
    internal bool HasWorkerFault
    {
        get
        {
            var state = State;
            if (state is CstWorkerState.LoginFailed or CstWorkerState.ConfigurationError)
            {
                return true;
            }

            // Repeated failures count as a fault only while no worker has stayed ready for
            // StableUptime. For example, 3 failures with a worker ready for six minutes is no
            // fault, while the same count with no ready worker is.
            return (Volatile.Read(ref _failures) >= FailuresBeforeFault && !IsStable())
                || Volatile.Read(ref _consecutiveLost) >= FailuresBeforeFault;
        }
    }

    public void UpdateConfiguration(ConnectorDto configuration)
    {
        Configuration = configuration;
    }

    /// <summary>
    /// Returns as soon as the supervisor loop is scheduled, not once the worker has logged in.
    /// </summary>
    public async Task Start()
    {
        var configuration = Configuration;
        // Returns without stopping a running worker when no configuration is set.
        if (configuration is null)
        {
            _logger.Warning("CentralSquare Enterprise connector configuration is not set");
            return;
        }

        await _lifecycle.WaitAsync();
        try
        {
            // Stopping first makes a repeated Start replace the previous supervisor instead of
            // running a second one.
            await StopCoreAsync();
            var settings = new Settings(
                Variable(configuration, ServiceAccountKey) ?? DefaultServiceAccount,
                Variable(configuration, InstallPathKey) ?? DefaultInstallPath);

            // The counters are reset so that a new configuration starts at the shortest restart
            // delay and carries over no fault.
            Volatile.Write(ref _failures, 0);
            Volatile.Write(ref _consecutiveLost, 0);
            _stopping = new CancellationTokenSource();
            // The token is copied to a local so the supervisor keeps its own token after _stopping
            // is replaced or set to null.
            var stopping = _stopping.Token;
            _supervisor = Task.Run(() => SuperviseAsync(settings, stopping));
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// When nothing is running this returns at once, because StopCoreAsync finds no token source.
    /// </summary>
    public async Task Stop()
    {
        await _lifecycle.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The wait for a reply is bounded by the reply timeout and the supervisor's token;
    /// cancellationToken is not passed to the worker call.
    /// </summary>
    public async ValueTask<ConnectorCadCreateIncidentResult> CreateIncidentAsync(
        ConnectorCadCreateIncidentRequest request,
        CancellationToken cancellationToken = default)
    {
        // A missing latitude is only logged; the request still goes out with null coordinates.
        if (request.Latitude is null)
        {
            _logger.Information("CentralSquare Enterprise create {OperationId} has no coordinates; CAD will locate it from the address", LogSafe.Value(request.OperationId));
        }

        // Location is sent under the name Address. TimeOccurred is converted to UTC with a
        // trailing Z and with trailing fraction zeros dropped, so 12:05:30.2500000 is sent as
        // 12:05:30.25Z and a whole second is sent with no fraction.
        var reply = await WriteAsync("createIncident", request.OperationId, new
        {
            request.ReferenceId,
            request.AgencyName,
            request.DefaultAgencyName,
            request.ProblemNatureName,
            Address = request.Location,
            request.Latitude,
            request.Longitude,
            request.CallerLocation,
            request.CallerName,
            request.CallbackPhone,
            request.MethodOfCallReceived,
            TimeOccurred = request.TimeOccurred?.ToUniversalTime().ToString(
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture),
            request.Narrative
        });

        // A create addresses no existing incident, so a not_found error here always becomes a
        // name_not_found rejection.
        if (reply.Delivery != CstWorkerDelivery.Succeeded)
        {
            var (outcome, code, message) = Failure(reply, _ => false);
            return new ConnectorCadCreateIncidentResult { Outcome = outcome, ErrorCode = code, Message = message };
        }

        // A zero or negative id from the worker is reported as no id; IncidentNumber is passed on
        // as the worker gave it.
        var result = reply.Result?.ToObject<CreateIncidentResult>();
        return new ConnectorCadCreateIncidentResult
        {
            Outcome = ConnectorCadWriteOutcome.Succeeded,
            CadIncidentId = result is { CadIncidentId: > 0 } ? result.CadIncidentId.ToString(CultureInfo.InvariantCulture) : null,
            IncidentNumber = result?.IncidentNumber
        };
    }

    public async ValueTask<ConnectorCadUpdateIncidentResult> UpdateIncidentAsync(
        ConnectorCadUpdateIncidentRequest request,
        CancellationToken cancellationToken = default)
    {
        // An id that is not a plain positive decimal is reported as NotFound without contacting
        // the worker. For example, "42" passes, but "-42", " 42" and "0" do not.
        if (!TryParseIncidentId(request.CadIncidentId, out var incidentId))
        {
            return new ConnectorCadUpdateIncidentResult { Outcome = ConnectorCadWriteOutcome.NotFound, Message = IncidentIdMessage };
        }

        // Problem nature is the only field this method updates, so a request without it is
        // rejected locally.
        if (request.ProblemNatureName is null)
        {
            return new ConnectorCadUpdateIncidentResult { Outcome = ConnectorCadWriteOutcome.Rejected, ErrorCode = "nothing_to_update" };
        }

        var reply = await WriteAsync("updateIncident", request.OperationId, new
        {
            CadIncidentId = incidentId,
            Fields = new
            {
                ProblemNatureName = request.ProblemNatureName
            }
        });

        if (reply.Delivery != CstWorkerDelivery.Succeeded)
        {
            var id = incidentId.ToString(CultureInfo.InvariantCulture);
            // not_found counts as the incident missing only when the error value equals the id as
            // sent, e.g. value "42" for incident 42; any other not_found becomes a rejection.
            var (outcome, code, message) = Failure(reply, error => error.Value == id);
            return new ConnectorCadUpdateIncidentResult { Outcome = outcome, ErrorCode = code, Message = message };
        }

        var result = reply.Result?.ToObject<UpdateIncidentResult>();
        // The returned id echoes the request's string, and UpdatedFields is empty when the worker
        // returns none.
        return new ConnectorCadUpdateIncidentResult
        {
            Outcome = ConnectorCadWriteOutcome.Succeeded,
            CadIncidentId = request.CadIncidentId,
            UpdatedFields = result?.UpdatedFields ?? []
        };
    }

    public async ValueTask<ConnectorCadNarrativeResult> AddNarrativeAsync(
        ConnectorCadNarrativeRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null id is allowed here; only an id that is present but malformed is refused.
        int? incidentId = null;
        if (request.CadIncidentId is not null)
        {
            if (!TryParseIncidentId(request.CadIncidentId, out var parsed))
            {
                return new ConnectorCadNarrativeResult { Outcome = ConnectorCadWriteOutcome.NotFound, Message = IncidentIdMessage };
            }

            incidentId = parsed;
        }

        var reply = await WriteAsync("addNarrative", request.OperationId, new
        {
            CadIncidentId = incidentId,
            // Without an incident id the narrative is addressed by its incident number.
            IncidentNumber = incidentId is null ? request.IncidentNumber : null,
            Text = request.Text
        });

        if (reply.Delivery != CstWorkerDelivery.Succeeded)
        {
            // A narrative call names nothing but its incident, so every not_found is treated as
            // the incident missing.
            var (outcome, code, message) = Failure(reply, _ => true);
            return new ConnectorCadNarrativeResult { Outcome = outcome, ErrorCode = code, Message = message };
        }

        var result = reply.Result?.ToObject<IncidentResult>();
        // A positive id returned by the worker wins, which fills in the id for narratives
        // addressed by incident number; otherwise the requested id, possibly null, is returned.
        return new ConnectorCadNarrativeResult
        {
            Outcome = ConnectorCadWriteOutcome.Succeeded,
            CadIncidentId = result is { CadIncidentId: > 0 } ? result.CadIncidentId.ToString(CultureInfo.InvariantCulture) : request.CadIncidentId
        };
    }

    public async ValueTask<ConnectorCadAttachmentResult> AddAttachmentAsync(
        ConnectorCadAttachmentRequest request,
        CancellationToken cancellationToken = default)
    {
        // The NotSupported result carries the downloader's disabled reason when it has one, and no
        // message otherwise.
        if (_attachments is null || !_attachments.Enabled)
        {
            return new ConnectorCadAttachmentResult
            {
                Outcome = ConnectorCadWriteOutcome.NotSupported,
                Message = _attachments?.DisabledReason is { } r
                    ? $"Attachments are disabled on this agent: {r}"
                    : null
            };
        }

        if (!TryParseIncidentId(request.CadIncidentId, out var incidentId))
        {
            return new ConnectorCadAttachmentResult { Outcome = ConnectorCadWriteOutcome.NotFound, Message = IncidentIdMessage };
        }

        // The worker must be ready before anything is downloaded (unlike create),
        // so no bytes are staged for a write that could not be sent.
        if (!IsReadyForWrites)
        {
            return new ConnectorCadAttachmentResult { Outcome = ConnectorCadWriteOutcome.Unavailable, Message = "The CentralSquare Enterprise worker is not ready." };
        }

        // When nothing was staged, the downloader's own failure result is returned as it is.
        var download = await _attachments.DownloadAsync(request, IncidentAttachments.Policy, cancellationToken);
        if (download.Staged is not { } staged)
        {
            return download.Failure!;
        }

        // The staged file is disposed in the finally block after the write on every path,
        // including failed replies and exceptions.
        try
        {
            // The worker receives the path of the staged file rather than its bytes, together with
            // the content type of the staged file's detected type.
            var reply = await WriteAsync("addAttachment", request.OperationId, new
            {
                CadIncidentId = incidentId,
                FilePath = staged.Path,
                staged.Type.ContentType
            });

            if (reply.Delivery != CstWorkerDelivery.Succeeded)
            {
                var id = incidentId.ToString(CultureInfo.InvariantCulture);
                var (outcome, code, message) = Failure(reply, error => error.Value == id);
                return new ConnectorCadAttachmentResult { Outcome = outcome, ErrorCode = code, Message = message };
            }

            var result = reply.Result?.ToObject<AttachmentResult>();
            // As with incident ids, a zero or negative document id is reported as no id.
            var documentId = result is { DocumentId: > 0 } ? result.DocumentId.ToString(CultureInfo.InvariantCulture) : null;
            _logger.Information(
                "CentralSquare Enterprise attachment {AttachmentId} for operation {OperationId} stored as document {DocumentId}, incident attachment {IncidentAttachmentId}, on incident {CadIncidentId}",
                LogSafe.Value(request.AttachmentId), LogSafe.Value(request.OperationId),
                documentId, result?.IncidentAttachmentId, incidentId);
            return new ConnectorCadAttachmentResult
            {
                Outcome = ConnectorCadWriteOutcome.Succeeded,
                CadIncidentId = request.CadIncidentId,
                DocumentId = documentId
            };
        }
        finally
        {
            await staged.DisposeAsync();
        }
    }

    private const string IncidentIdMessage = "CentralSquare Enterprise incident IDs are positive whole numbers.";

    /// <summary>
    /// Returns a NotSent reply instead of sending when no worker is ready; Failure maps NotSent to
    /// Unavailable.
    /// </summary>
    private async Task<CstWorkerReply> WriteAsync(string operation, string operationId, object payload)
    {
        // The Ready record is read once, so the send and any Retire use the same connection even
        // if the supervisor replaces _ready in between.
        var ready = Volatile.Read(ref _ready);
        if (ready is null)
        {
            return new CstWorkerReply(CstWorkerDelivery.NotSent);
        }

        // Cancellation comes from the supervisor token stored in the Ready record, so Stop cuts a
        // pending write short.
        var reply = await ready.Connection.SendAsync(
            operation, payload, _timings.Reply, ready.Stopping, CancellationToken.None);

        // A reply in either form proves the worker is answering calls, so the
        // outcome-unknown streak is broken.
        if (reply.Delivery is CstWorkerDelivery.Succeeded or CstWorkerDelivery.Failed)
        {
            Volatile.Write(ref _consecutiveLost, 0);
        }

        if (reply.Delivery == CstWorkerDelivery.Lost)
        {
            // The worker may still apply the write, so its process is ended and a
            // fresh worker takes over.
            Interlocked.Increment(ref _consecutiveLost);
            _logger.Warning(
                "CentralSquare Enterprise {Operation} {OperationId} has no reply from the worker; its outcome is unknown and the worker restarts",
                operation, LogSafe.Value(operationId));
            Retire(ready);
        }
        else if (reply.Delivery == CstWorkerDelivery.Failed && reply.Error?.Code == "busy")
        {
            // Busy is logged as an error here, but Failure still maps it to Unavailable so that
            // the caller retries.
            _logger.Error(
                "CentralSquare Enterprise worker was busy for {Operation} {OperationId}",
                operation, LogSafe.Value(operationId));
        }

        return reply;
    }

    private void Retire(Ready ready)
    {
        // Only the current worker is retired; a write to a worker that was already
        // replaced must not clear its successor.
        Interlocked.CompareExchange(ref _ready, null, ready);
        // Killing the process completes the supervisor's wait on Exited, which counts a failure
        // and restarts the worker after a backoff delay.
        ready.Connection.Process.Kill();
    }

    /// <summary>
    /// The predicate decides, for each operation, whether a not_found error refers to the addressed
    /// incident or to some other name.
    /// </summary>
    private static (ConnectorCadWriteOutcome Outcome, string? ErrorCode, string? Message) Failure(
        CstWorkerReply reply,
        Func<WorkerError, bool> missingIncident)
    {
        switch (reply.Delivery)
        {
            case CstWorkerDelivery.NotSent:
                return (ConnectorCadWriteOutcome.Unavailable, null, "The CentralSquare Enterprise worker is not ready.");
            case CstWorkerDelivery.TooLarge:
                return (ConnectorCadWriteOutcome.Rejected, "request_too_large", "The request is larger than the worker accepts.");
            case CstWorkerDelivery.Lost:
                return (ConnectorCadWriteOutcome.Unknown, null, null);
        }

        // A Failed reply with no error is treated as sdk_failure, so its outcome is Unknown.
        var error = reply.Error ?? new WorkerError { Code = "sdk_failure" };
        // A non-empty error value is appended in parentheses, e.g. message "Name not found" with
        // value "X" gives "Name not found (X)".
        var message = string.IsNullOrEmpty(error.Value) ? error.Message : $"{error.Message} ({error.Value})";
        return error.Code switch
        {
            // The addressed incident itself was not found.
            "not_found" when missingIncident(error) =>
                (ConnectorCadWriteOutcome.NotFound, null, message),
            // Unknown CAD names and CAD rejections stay operator repairs.
            "not_found" =>
                (ConnectorCadWriteOutcome.Rejected, "name_not_found", message),
            "invalid_request" =>
                (ConnectorCadWriteOutcome.Rejected, "worker_invalid_request", message),
            "rejected" or "location_not_validated" or "agency_ambiguous" =>
                (ConnectorCadWriteOutcome.Rejected, error.Code, message),
            "unknown_operation" =>
                (ConnectorCadWriteOutcome.NotSupported, null, null),
            // Not logged in / worker busy: nothing was sent to CAD, so the run retries.
            "not_initialized" or "busy" =>
                (ConnectorCadWriteOutcome.Unavailable, null, message),
            // 'sdk_failure' and anything unclassified may have partially written.
            _ => (ConnectorCadWriteOutcome.Unknown, null, message),
        };
    }

    private async Task StopCoreAsync()
    {
        if (_stopping is null)
        {
            return;
        }

        // Clearing _ready before cancelling makes new writes return NotSent at once, while the
        // supervisor is still shutting down.
        Volatile.Write(ref _ready, null);
        await _stopping.CancelAsync();
        if (_supervisor is not null)
        {
            // Stop returns only after the supervisor loop has finished, including the graceful
            // worker stop in RunWorkerAsync.
            await _supervisor;
        }

        _stopping.Dispose();
        _stopping = null;
        _supervisor = null;
        // Stopped is set last, overwriting any Restarting or Ready state the loop left behind.
        SetState(CstWorkerState.Stopped);
    }

    /// <summary>
    /// Repeats launch, wait and delay until cancelled; each delay comes from RunWorkerAsync, or
    /// from the failure backoff when the pass throws.
    /// </summary>
    private async Task SuperviseAsync(Settings settings, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            TimeSpan delay;
            try
            {
                delay = await RunWorkerAsync(settings, stopping);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                _logger.Error(
                    "CentralSquare Enterprise worker supervision failed. Exception type: {ExceptionType} HResult: {HResult} Native error: {NativeErrorCode} {StackTrace}",
                    exception.GetType().FullName,
                    exception.HResult,
                    (exception as System.ComponentModel.Win32Exception)?.NativeErrorCode,
                    exception.StackTrace);
                // An unexpected exception counts as a failure; for example, the third failure in a
                // row waits 4 seconds.
                delay = RestartDelay(Interlocked.Increment(ref _failures));
            }

            if (stopping.IsCancellationRequested)
            {
                return;
            }

            // LoginFailed and ConfigurationError stay visible during the slower retry wait, which
            // keeps HasWorkerFault true; any other state shows Restarting.
            if (State is not (CstWorkerState.LoginFailed or CstWorkerState.ConfigurationError))
            {
                SetState(CstWorkerState.Restarting);
            }

            try
            {
                await Task.Delay(delay, _time, stopping);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Covers one worker lifetime and returns the delay before the next launch; launch exceptions
    /// other than configuration errors propagate to SuperviseAsync.
    /// </summary>
    private async Task<TimeSpan> RunWorkerAsync(Settings settings, CancellationToken stopping)
    {
        SetState(CstWorkerState.Starting);
        ICstWorkerProcess process;
        try
        {
            process = _launcher.Start(settings.InstallPath);
        }
        catch (CstWorkerConfigurationException exception)
        {
            SetState(CstWorkerState.ConfigurationError);
            _logger.Error("CentralSquare Enterprise worker cannot start: {Reason} {Detail}", exception.Reason, exception.Detail);
            // A configuration error at launch adds no failure count; the retry simply waits
            // ConfigurationRetryDelay.
            return ConfigurationRetryDelay;
        }

        _logger.Information("CentralSquare Enterprise worker started as process {ProcessId}", process.Id);
        // The connection is disposed when this method returns, after the finally below has already
        // cleared _ready.
        await using var connection = new CstWorkerConnection(process, _logger, _timings.Connection, _time);

        var reply = await connection.SendAsync(
            "initialize", new { ServiceAccountName = settings.ServiceAccount }, _timings.Initialize, stopping, stopping);
        if (reply.Delivery == CstWorkerDelivery.Succeeded)
        {
            var result = reply.Result?.ToObject<InitializeResult>();
            _logger.Information("CentralSquare Enterprise worker logged in: {ProcessBitness}-bit worker, SDK {SdkVersion}", result?.ProcessBitness, result?.SdkVersion);
            Volatile.Write(ref _readySince, _time.GetTimestamp());
            SetState(CstWorkerState.Ready);
            // _ready is published after the timestamp and state, so a writer that sees it also
            // sees the Ready state.
            Volatile.Write(ref _ready, new Ready(connection, stopping));
        }
        else if (!stopping.IsCancellationRequested)
        {
            if (reply is { Delivery: CstWorkerDelivery.Failed, Error.Code: "rejected" })
            {
                SetState(CstWorkerState.LoginFailed);
                _logger.Error("CAD rejected the CentralSquare Enterprise service account login");
            }
            else if (reply is { Delivery: CstWorkerDelivery.Failed, Error.Code: "invalid_request" })
            {
                SetState(CstWorkerState.ConfigurationError);
                _logger.Error("CentralSquare Enterprise worker refused the service account setting");
            }
            else
            {
                // Timeouts, lost replies and other failures leave the state at Starting, and the
                // exit then follows the normal backoff.
                _logger.Error("CentralSquare Enterprise worker did not initialize: {Delivery} {ErrorCode}", reply.Delivery, reply.Error?.Code);
            }

            // A worker that did not log in is killed, so the wait on Exited below returns and the
            // exit is counted as a failure.
            process.Kill();
        }

        int exitCode;
        try
        {
            // While this wait runs, the connection stays published for writes.
            exitCode = await process.Exited.WaitAsync(stopping);
        }
        catch (OperationCanceledException)
        {
            // On Stop, the worker's input is closed and the process gets StopDeadline to exit; the
            // cancellation is then rethrown so SuperviseAsync ends the loop.
            Volatile.Write(ref _ready, null);
            await StopWorkerAsync(connection);
            throw;
        }
        finally
        {
            // Also clears _ready after a normal exit, so writes stop reaching the dead connection.
            Volatile.Write(ref _ready, null);
        }

        return Exited(exitCode);
    }

    /// <summary>
    /// For example, a worker that was ready for six minutes and then exits resets the count and
    /// becomes failure 1, waiting 1 second; a worker that dies at once for the fourth time waits 8
    /// seconds.
    /// </summary>
    private TimeSpan Exited(int exitCode)
    {
        // A worker that had been running properly starts counting failures afresh.
        if (IsStable())
        {
            Volatile.Write(ref _failures, 0);
        }

        // Clearing the timestamp keeps IsStable false until the next successful login.
        Volatile.Write(ref _readySince, 0);
        var failures = Interlocked.Increment(ref _failures);

        switch (exitCode)
        {
            // Codes 2 and 3 switch to the slower configuration retry; codes 5 and 6 get their own
            // log messages but restart on the normal backoff.
            case 2 or 3:
                SetState(CstWorkerState.ConfigurationError);
                _logger.Error("CentralSquare Enterprise worker exited with configuration error {ExitCode}", exitCode);
                break;
            case 5:
                _logger.Error("CentralSquare Enterprise worker exited after a host protocol error ({ExitCode})", exitCode);
                break;
            case 6:
                _logger.Error("CentralSquare Enterprise worker exited after an invariant violation ({ExitCode})", exitCode);
                break;
            default:
                _logger.Warning("CentralSquare Enterprise worker exited with code {ExitCode}; restarting", exitCode);
                break;
        }

        // A LoginFailed state set during this worker's initialize also selects the slower retry.
        return State is CstWorkerState.LoginFailed or CstWorkerState.ConfigurationError
            ? ConfigurationRetryDelay
            : RestartDelay(failures);
    }

    private bool IsStable()
    {
        var since = Volatile.Read(ref _readySince);
        return since != 0 && _time.GetElapsedTime(since) >= StableUptime;
    }

    private static TimeSpan RestartDelay(int failures)
    {
        // Waits 2^(failures-1) seconds capped at MaxRestartDelay: 1, 2, 4, 8, 16 and 32 seconds,
        // then 60 seconds from the seventh failure on. A count of zero or less gives 1 second.
        return TimeSpan.FromSeconds(Math.Min(MaxRestartDelay.TotalSeconds, Math.Pow(2, Math.Max(0, failures - 1))));
    }

    /// <summary>
    /// Closes the worker's input, then waits up to StopDeadline on the TimeProvider for the process
    /// to exit, and kills it on timeout.
    /// </summary>
    private async Task StopWorkerAsync(CstWorkerConnection connection)
    {
        await connection.CloseInputAsync();
        try
        {
            await connection.Process.Exited.WaitAsync(_timings.StopDeadline, _time);
        }
        catch (TimeoutException)
        {
            _logger.Warning("CentralSquare Enterprise worker did not stop within {StopDeadline}; ending it", _timings.StopDeadline);
            connection.Process.Kill();
        }
    }

    private void SetState(CstWorkerState state)
    {
        // Exchange returns the previous value, so only real changes are logged.
        var previous = (CstWorkerState)Interlocked.Exchange(ref _state, (int)state);
        if (previous != state)
        {
            _logger.Information("CentralSquare Enterprise worker state: {WorkerState}", state);
        }
    }

    private static string? Variable(ConnectorDto configuration, string key)
    {
        // The first variable whose key matches ignoring case wins. A null variable list, a missing
        // key or a blank value all yield null so the caller's default applies; any other value is
        // trimmed.
        var value = configuration.Variables?.FirstOrDefault(variable => string.Equals(variable.AttributeKey, key, StringComparison.OrdinalIgnoreCase))?.Value;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Values beyond Int32 range fail to parse, so "3000000000" is also reported as NotFound.
    /// </summary>
    private static bool TryParseIncidentId(string? value, out int incidentId) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out incidentId) && incidentId > 0;

    private sealed record Settings(string ServiceAccount, string InstallPath);

    /// <summary>
    /// Pairs a connection with the supervisor token that governs it, so writes through it are
    /// cancelled when that supervisor stops.
    /// </summary>
    private sealed record Ready(CstWorkerConnection Connection, CancellationToken Stopping);
}
