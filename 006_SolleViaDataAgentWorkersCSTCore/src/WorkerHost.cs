/*
 * Runs a framed request/response worker over two byte streams: a background reader moves frames
 * from input into a small bounded inbox, the RunAsync loop parses each frame as a JSON request and
 * executes it, and a single writer loop puts every response onto output in order. Each SDK call,
 * including creating and disposing the one session, goes through SdkThread.InvokeAsync. A worker
 * takes initialize once, then the incident operations, and ends on shutdown, end of input, an
 * oversized frame, overload or a failed initialize, returning that as a WorkerStopReason.
 * Malformed or invalid requests get failure responses while the loop keeps running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.Workers.CST.Core.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// Holds only configuration; each RunAsync call builds its own SdkThread, Inbox and
    /// ResponseWriter, so no per-run state is kept on the instance.
    /// </summary>
    public sealed class WorkerHost
    {
        /// <summary>
        /// Used when no timeout is passed, both for waiting on session disposal and for stopping
        /// the SDK thread at the end of a run.
        /// </summary>
        private static readonly TimeSpan DefaultDisposeTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Length limits handed to the PayloadReader checks: names and ids, ordinary text fields
        /// and paths, and long free text such as narratives.
        /// </summary>
        internal const int MaxNameLength = 256;
        internal const int MaxFieldLength = 2048;
        internal const int MaxTextLength = 100000;

        private readonly Func<ICstSdkSession> _sessionFactory;
        private readonly IWorkerLog _log;
        private readonly TimeSpan _disposeTimeout;
        /// <summary>
        /// Passed with every attachment path to IncidentAttachments.Read; stays null when the
        /// caller supplies no root.
        /// </summary>
        private readonly string _attachmentRoot;

        public WorkerHost(Func<ICstSdkSession> sessionFactory, IWorkerLog log, TimeSpan? disposeTimeout = null, string attachmentRoot = null)
        {
            _sessionFactory = sessionFactory;
            _log = log;
            _disposeTimeout = disposeTimeout ?? DefaultDisposeTimeout;
            _attachmentRoot = attachmentRoot;
        }

        /// <summary>
        /// With throwOnInvalidBytes set, GetString throws DecoderFallbackException on malformed
        /// bytes instead of substituting replacement characters, which Parse turns into an
        /// invalid_request response.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Request ids are logged only when they match this; for example "req-42" is logged as is,
        /// while "a b" or a 65-character id is logged as "invalid".
        /// </summary>
        private static readonly Regex LoggableId = new Regex("^[A-Za-z0-9._:-]{1,64}$", RegexOptions.CultureInvariant);

        // Fired by the reader actor once the input stream ends, however it ends.
        public event Action InputClosed;

        /// <summary>
        /// Returns why the worker stopped. An exception from the loop, such as cancellation while
        /// awaiting a write, is held until the session is disposed, the SDK thread stopped and the
        /// writer completed, then rethrown.
        /// </summary>
        public async Task<WorkerStopReason> RunAsync(Stream input, Stream output, CancellationToken cancellationToken)
        {
            var sdk = new SdkThread();
            var inbox = new Inbox();
            var writer = new ResponseWriter(output, cancellationToken);
            // Also run the reader on its own thread: it blocks on input, and the worker's
            // cancellation must still reach it.
            _ = Task.Run(() => ReadInputAsync(input, inbox, writer, cancellationToken));

            // Set at most once, by the first successful initialize, and disposed after the loop
            // ends.
            ICstSdkSession session = null;
            object failure = null;
            WorkerStopReason processExitReason = default(WorkerStopReason);
            try
            {
                while (true)
                {
                    var item = await inbox.TakeAsync(cancellationToken).ConfigureAwait(false);
                    // A null Frame marks the one terminal item the reader adds after it stops
                    // reading, so each branch below ends the loop.
                    if (item.Frame == null)
                    {
                        // A missing response would hang the host's pending future, so each one ends
                        // the worker with a specific diagnostic.
                        if (item.Overloaded)
                        {
                            _log.Write("error", "overloaded", null);
                            processExitReason = WorkerStopReason.Overloaded;
                            break;
                        }
                        // The oversized frame was never read, so no request id is known and the
                        // response goes out with a null id.
                        if (item.RejectedLength != null)
                        {
                            _log.Write("error", "frame_rejected", new Dictionary<string, string> { ["length"] = item.RejectedLength.Value.ToString() });
                            await writer.WriteAsync(
                                WorkerResponse.Failure(null, "frame_too_large", new FrameTooLargeException(item.RejectedLength.Value).Message),
                                cancellationToken).ConfigureAwait(false);
                            processExitReason = WorkerStopReason.FrameTooLarge;
                            break;
                        }

                        _log.Write("info", "input_closed", null);
                        processExitReason = WorkerStopReason.InputClosed;
                        break;
                    }

                    // A frame that fails parsing is answered with the error response, which
                    // carries the request id when one could be recovered, and the loop goes on to
                    // the next frame.
                    var request = Parse(item.Frame, out var error);
                    if (request == null)
                    {
                        await writer.WriteAsync(error, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Checked before initialize and dispatch, so shutdown is acknowledged even
                    // when no session exists; the session is disposed only after this
                    // acknowledgement is written.
                    if (request.Operation == "shutdown")
                    {
                        _log.Write("info", "shutdown", Fields(request));
                        await writer.WriteAsync(WorkerResponse.Success(request.Id, new EmptyResult()), cancellationToken).ConfigureAwait(false);
                        processExitReason = WorkerStopReason.Shutdown;
                        break;
                    }

                    if (request.Operation == "initialize")
                    {
                        // Exactly one session per worker. A second initialize for the same stdio
                        // worker would otherwise orphan an unreleased external session; close
                        // only a session this call created itself.
                        var (response, created) = await InitializeAsync(sdk, session, request).ConfigureAwait(false);
                        // On a repeated initialize InitializeAsync returns a null session, so this
                        // keeps the existing session rather than replacing it with null.
                        if (session == null)
                        {
                            session = created;
                        }

                        await writer.WriteAsync(response, cancellationToken).ConfigureAwait(false);
                        // A rejected repeat initialize, or any failure reported under
                        // invalid_request, leaves the worker running so the host can send a
                        // corrected request; any other failure with no session, such as the
                        // factory or Initialize throwing a non-CstSdkException reported as
                        // sdk_failure, ends the worker.
                        if (session == null && response.Error?.Code != "invalid_request")
                        {
                            // Bounded startup-failure state: once the SDK session cannot be created the
                            // immutable worker identity is unusable, so the fatal process exit stays
                            // distinct from the request's unsuccessful terminal result.
                            processExitReason = WorkerStopReason.InitializeFailed;
                            break;
                        }
                        continue;
                    }

                    // Everything else, including unknown operation names, goes to DispatchAsync,
                    // which turns exceptions from the operation into failure responses, so one
                    // failing request does not end the loop.
                    await writer.WriteAsync(await DispatchAsync(sdk, session, request).ConfigureAwait(false), cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Stored rather than rethrown at once so the session disposal, SDK thread stop and
                // writer completion below still run.
                failure = e;
            }

            if (session != null)
            {
                // Runs after the loop, so no request from this worker is still in flight on the
                // SDK thread.
                await DisposeAsync(sdk, session).ConfigureAwait(false);
            }

            // A false return is only logged; the run still completes and returns its stop reason.
            if (!sdk.Stop(_disposeTimeout))
            {
                _log.Write("warn", "sdk_thread_still_busy", null);
            }

            // Lets the writer loop finish the frames already queued and then exit; RunAsync does
            // not wait for that loop to end.
            writer.Complete();

            if (failure != null)
            {
                // Rethrows the captured exception with its original stack trace.
                ExceptionDispatchInfo.Capture((Exception)failure).Throw();
            }

            return processExitReason;
        }

        // Nothing ever reads stdin again after this returns, so everything left on it is dropped
        // here.
        private async Task ReadInputAsync(Stream input, Inbox inbox, ResponseWriter writer, CancellationToken cancellationToken)
        {
            // Only I/O, disposal and cancellation failures are recorded; they end input the same
            // way a clean end does, but are also logged.
            Exception failure = null;
            try
            {
                while (true)
                {
                    // A null frame means the input stream ended cleanly.
                    var frame = await FrameCodec.ReadFrameAsync(input, cancellationToken).ConfigureAwait(false);
                    if (frame == null)
                    {
                        break;
                    }

                    // TryAdd fails when all Inbox.Capacity slots hold frames the main loop has not
                    // taken yet; the frame is answered busy instead of waiting for space.
                    if (!inbox.TryAdd(InboxItem.ForFrame(frame)))
                    {
                        // The frame is parsed only to recover its id for the busy response; when
                        // parsing fails, the error response may still carry the id, for example
                        // when trailing data follows a valid object.
                        var request = Parse(frame, out var discarded);
                        var id = request?.Id ?? discarded?.Id;
                        var busy = WorkerResponse.Failure(id, "busy", "The worker already holds " + Inbox.Capacity + " queued requests.");
                        // False means MaxQueuedBusy busy responses are already waiting for the
                        // writer; the reader stops and the main loop ends the worker with
                        // Overloaded.
                        if (!writer.TryWriteBusy(busy))
                        {
                            EndInput(inbox, InboxItem.ForOverload());
                            return;
                        }

                        _log.Write("warn", "request_rejected_busy", Fields(id, request?.Operation));
                    }
                }
            }
            catch (FrameTooLargeException e)
            {
                // Reading stops here; the main loop answers frame_too_large with the declared
                // length and ends the worker.
                EndInput(inbox, InboxItem.ForRejectedFrame(e.Length));
                return;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is OperationCanceledException)
            {
                failure = e;
            }

            // Reached after a clean end or a recorded I/O, disposal or cancellation failure; both
            // queue the same end item, so the main loop reports InputClosed either way.
            EndInput(inbox, InboxItem.ForEnd());
            if (failure != null)
            {
                _log.Write("warn", "input_failed", ExceptionSummary.Describe(failure));
            }
        }

        /// <summary>
        /// AddFinal ignores the capacity limit, so the terminal item is queued even when every slot
        /// is full; InputClosed fires only after the item is in the inbox.
        /// </summary>
        private void EndInput(Inbox inbox, InboxItem final)
        {
            inbox.AddFinal(final);
            InputClosed?.Invoke();
        }

        /// <summary>
        /// Returns the response plus the session it created, which is non-null only on success; a
        /// session that exists already is never touched here.
        /// </summary>
        private async Task<(WorkerResponse response, ICstSdkSession session)> InitializeAsync(SdkThread sdk, ICstSdkSession session, Request request)
        {
            if (session != null)
            {
                return (WorkerResponse.Failure(request.Id, "invalid_request", "The session is already initialized."), null);
            }

            string serviceAccountName;
            try
            {
                // The name is validated before any SDK work, so a bad payload never creates a
                // session.
                serviceAccountName = PayloadReader.For(request.Payload, "serviceAccountName").RequiredName("serviceAccountName", MaxNameLength);
            }
            catch (CstSdkException e)
            {
                return (WorkerResponse.Failure(request.Id, e.Code, e.Message, e.Value), null);
            }

            ICstSdkSession created = null;
            try
            {
                // The factory runs inside the delegate, so both construction and Initialize go
                // through the SDK thread; created is captured outside so the catch can dispose a
                // session whose Initialize threw.
                var info = await sdk.InvokeAsync(() =>
                {
                    created = _sessionFactory();
                    return created.Initialize(serviceAccountName);
                }).ConfigureAwait(false);
                // ProcessBitness comes from the pointer size: 8 bytes gives 64, 4 bytes gives 32.
                var result = new InitializeResult
                {
                    ProcessBitness = IntPtr.Size * 8,
                    SdkVersion = info.SdkVersion
                };
                var fields = Fields(request);
                fields["processBitness"] = result.ProcessBitness.ToString();
                fields["sdkVersion"] = result.SdkVersion;
                // Null when there is no entry assembly or it has no version.
                fields["workerVersion"] = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
                _log.Write("info", "initialized", fields);
                return (WorkerResponse.Success(request.Id, result), created);
            }
            catch (Exception e)
            {
                // The failure response is built before disposal, and DisposeAsync only logs its
                // own errors, so a failed disposal does not change what the host receives.
                var response = Failure(request, e);
                if (created != null)
                {
                    await DisposeAsync(sdk, created).ConfigureAwait(false);
                }

                return (response, null);
            }
        }

        private async Task<WorkerResponse> DispatchAsync(SdkThread sdk, ICstSdkSession session, Request request)
        {
            // Checked before the session, so an unsupported name gets unknown_operation even
            // before initialize; these four names must match the switch below, whose default case
            // handles addNarrative.
            if (request.Operation != "createIncident" && request.Operation != "updateIncident" && request.Operation != "addNarrative" && request.Operation != "addAttachment")
            {
                _log.Write("warn", "unknown_operation", Fields(request));
                return WorkerResponse.Failure(request.Id, "unknown_operation", "The operation is not supported.");
            }

            if (session == null)
            {
                return WorkerResponse.Failure(request.Id, "not_initialized", "Initialize the session first.");
            }

            // Payload validation, attachment reading and SDK calls all throw into the catch below,
            // which turns them into failure responses through Failure.
            try
            {
                object result;
                int cadIncidentId;
                switch (request.Operation)
                {
                    case "createIncident":
                        {
                            // The payload is read and validated before the SDK call, so invalid
                            // input never reaches the SDK thread.
                            var command = ReadCreate(request.Payload);
                            var created = await sdk.InvokeAsync(() => session.CreateIncident(command)).ConfigureAwait(false);
                            result = new CreateIncidentResult { CadIncidentId = created.CadIncidentId, IncidentNumber = created.IncidentNumber };
                            cadIncidentId = created.CadIncidentId;
                            break;
                        }
                    case "updateIncident":
                        {
                            var payload = PayloadReader.For(request.Payload, "cadIncidentId", "fields");
                            var id = payload.RequiredPositiveInt("cadIncidentId");
                            var (update, updatedFields) = ReadUpdateFields(payload.RequiredObject("fields"));
                            // The lambda returns true only because InvokeAsync needs a result
                            // value.
                            await sdk.InvokeAsync(() => { session.UpdateIncident(id, update); return true; }).ConfigureAwait(false);
                            result = new UpdateIncidentResult { CadIncidentId = id, UpdatedFields = updatedFields };
                            cadIncidentId = id;
                            break;
                        }
                    case "addAttachment":
                        {
                            var payload = PayloadReader.For(request.Payload, "cadIncidentId", "filePath", "contentType");
                            var id = payload.RequiredPositiveInt("cadIncidentId");
                            var path = payload.RequiredName("filePath", MaxFieldLength);
                            // The content type must resolve through the attachment policy; an
                            // unknown type is rejected before the file is read.
                            var type = IncidentAttachments.Policy.Find(payload.RequiredName("contentType", MaxNameLength))
                                ?? throw new CstSdkException("invalid_request", "contentType is not a type the CAD takes.");
                            // The file is read with the configured root and resolved type before
                            // the SDK call is queued.
                            var content = IncidentAttachments.Read(path, _attachmentRoot, type);
                            var attached = await sdk.InvokeAsync(() => session.AddAttachment(id, content, type)).ConfigureAwait(false);
                            result = new AttachmentResult { CadIncidentId = id, DocumentId = attached.DocumentId, IncidentAttachmentId = attached.IncidentAttachmentId };
                            cadIncidentId = id;
                            break;
                        }
                    // Only addNarrative can reach this case, because the check at the top admits
                    // just four operations.
                    default:
                        {
                            var payload = PayloadReader.For(request.Payload, "cadIncidentId", "incidentNumber", "text");
                            var id = payload.OptionalPositiveInt("cadIncidentId");
                            string number = null;
                            // When cadIncidentId is given, incidentNumber is never read; for
                            // example cadIncidentId 5, incidentNumber "X" and text "t" call
                            // AddNarrative(5, null, "t").
                            if (id == null)
                            {
                                number = payload.RequiredName("incidentNumber", MaxFieldLength);
                            }

                            var text = payload.RequiredName("text", MaxTextLength);
                            // The id returned by the SDK fills the result and the log, so a
                            // narrative addressed by incident number reports the resolved incident
                            // id.
                            cadIncidentId = await sdk.InvokeAsync(() => session.AddNarrative(id, number, text)).ConfigureAwait(false);
                            result = new IncidentResult { CadIncidentId = cadIncidentId };
                            break;
                        }
                }

                // Success logs carry the sanitized request fields plus the incident id, and for
                // attachments the document and attachment ids too.
                var fields = Fields(request);
                fields["cadIncidentId"] = cadIncidentId.ToString();
                if (result is AttachmentResult attachment)
                {
                    fields["documentId"] = attachment.DocumentId.ToString();
                    fields["incidentAttachmentId"] = attachment.IncidentAttachmentId.ToString();
                }

                _log.Write("info", "operation_succeeded", fields);
                return WorkerResponse.Success(request.Id, result);
            }
            catch (Exception e)
            {
                return Failure(request, e);
            }
        }

        private static CreateIncidentCommand ReadCreate(JToken payload)
        {
            // Builds the create command from the listed payload names; the cross-field rules are
            // checked only after every single field has been read.
            var values = PayloadReader.For(
                payload,
                "referenceId",
                "agencyName",
                "defaultAgencyName",
                "problemNatureName",
                "address",
                "latitude",
                "longitude",
                "callerLocation",
                "callerName",
                "callbackPhone",
                "methodOfCallReceived",
                "timeOccurred",
                "narrative"
            );

            // Only problemNatureName is required; absent optional fields stay null, and
            // coordinates must fall within -90..90 and -180..180.
            var command = new CreateIncidentCommand
            {
                ReferenceId = values.OptionalString("referenceId", MaxFieldLength),
                AgencyName = values.OptionalName("agencyName", MaxNameLength),
                DefaultAgencyName = values.OptionalName("defaultAgencyName", MaxNameLength),
                ProblemNatureName = values.RequiredName("problemNatureName", MaxNameLength),
                Address = values.OptionalString("address", MaxFieldLength),
                Latitude = values.OptionalNumber("latitude", -90, 90),
                Longitude = values.OptionalNumber("longitude", -180, 180),
                CallerLocation = values.OptionalString("callerLocation", MaxFieldLength),
                CallerName = values.OptionalString("callerName", MaxFieldLength),
                CallbackPhone = values.OptionalString("callbackPhone", MaxFieldLength),
                MethodOfCallReceived = values.OptionalString("methodOfCallReceived", MaxFieldLength),
                TimeOccurred = values.OptionalTimestamp("timeOccurred"),
                Narrative = values.OptionalString("narrative", MaxTextLength)
            };

            // A contract requirement, checked here rather than left to the CAD rejecting generically.
            if (command.Latitude.HasValue != command.Longitude.HasValue)
            {
                // For example latitude 10 with no longitude fails here, even though each value
                // alone is in range.
                throw new CstSdkException("invalid_request", "latitude and longitude are set together or not at all.");
            }

            // A whitespace-only address counts as missing, so it is accepted only alongside both
            // coordinates.
            if (!command.Latitude.HasValue && string.IsNullOrWhiteSpace(command.Address))
            {
                throw new CstSdkException("invalid_request", "address, or latitude and longitude, is required.");
            }

            return command;
        }

        /// <summary>
        /// problemNatureName is the only updatable field, so a successful read always reports
        /// exactly that one field as updated.
        /// </summary>
        private static (IncidentUpdate update, string[] updatedFields) ReadUpdateFields(JObject fields)
        {
            var values = PayloadReader.For(fields, "problemNatureName");
            // Null here means the field was absent from fields.
            var problemNature = values.OptionalString("problemNatureName", MaxNameLength);
            var update = new IncidentUpdate { ProblemNatureName = problemNature };

            // Naming no field to change is a CAD error, surfaced here under that code instead of as
            // a generic sdk_failure.
            if (problemNature == null)
            {
                // For example an empty fields object fails here, while a problemNatureName of only
                // spaces passes and fails the next check.
                throw new CstSdkException("invalid_request", "fields must name at least one field.");
            }

            if (string.IsNullOrWhiteSpace(problemNature))
            {
                throw new CstSdkException("invalid_request", "problemNatureName must be non-empty text.");
            }

            return (update, new[] { "problemNatureName" });
        }

        // Dispose runs only on the SDK thread, after the last in-flight call has returned.
        private async Task DisposeAsync(SdkThread sdk, ICstSdkSession session)
        {
            // When the wait times out the method returns without awaiting, so Dispose may still be
            // running on the SDK thread and any later exception from it is not logged here.
            var disposal = sdk.InvokeAsync(() => { session.Dispose(); return true; });
            var waited = await Task.WhenAny(disposal, Task.Delay(_disposeTimeout)).ConfigureAwait(false);
            if (waited != disposal)
            {
                _log.Write("warn", "session_dispose_timed_out", null);
                return;
            }

            try
            {
                await disposal.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.Write("warn", "session_dispose_failed", ExceptionSummary.Describe(e));
            }
        }

        /// <summary>
        /// A CstSdkException keeps its own code, message and value and is logged as a warning; any
        /// other exception becomes sdk_failure, logged as an error with the exception summary.
        /// </summary>
        private WorkerResponse Failure(Request request, Exception exception)
        {
            var fields = Fields(request);
            if (exception is CstSdkException stable)
            {
                fields["code"] = stable.Code;
                _log.Write("warn", "operation_failed", fields);
                return WorkerResponse.Failure(request.Id, stable.Code, stable.Message, stable.Value);
            }

            // Summary entries are merged after the request fields, so a matching key replaces
            // them; code is set last and always holds sdk_failure.
            foreach (var pair in ExceptionSummary.Describe(exception))
            {
                fields[pair.Key] = pair.Value;
            }

            fields["code"] = "sdk_failure";
            _log.Write("error", "operation_failed", fields);
            // The response names only the exception type, plus the file name ExceptionSummary
            // extracts, rather than the exception message.
            return WorkerResponse.Failure(request.Id, "sdk_failure", "The SDK call failed (" + exception.GetType().Name + ").", ExceptionSummary.FileName(exception));
        }

        private static Dictionary<string, string> Fields(Request request)
        {
            return Fields(request.Id, request.Operation);
        }

        /// <summary>
        /// Builds log fields that never echo raw input: a null id stays null, a non-matching id
        /// becomes "invalid" and an unknown operation becomes "unknown".
        /// </summary>
        private static Dictionary<string, string> Fields(string requestId, string operation)
        {
            return new Dictionary<string, string>
            {
                ["requestId"] = requestId == null ? null : LoggableId.IsMatch(requestId) ? requestId : "invalid",
                ["operation"] = WorkerOperations.IsKnown(operation) ? operation : "unknown"
            };
        }

        /// <summary>
        /// Immutable parsed envelope; Payload is null when the request has no payload member.
        /// </summary>
        private sealed class Request
        {
            public Request(string id, string operation, JToken payload)
            {
                Id = id;
                Operation = operation;
                Payload = payload;
            }

            public string Id { get; }
            public string Operation { get; }
            public JToken Payload { get; }
        }

        /// <summary>
        /// Returns the request, or null with an error response set; the error carries the request
        /// id whenever a string id of up to MaxNameLength could be read.
        /// </summary>
        private static Request Parse(byte[] frame, out WorkerResponse error)
        {
            error = null;
            string text;
            try
            {
                text = StrictUtf8.GetString(frame);
            }
            catch (DecoderFallbackException)
            {
                error = WorkerResponse.Failure(null, "invalid_request", "The request is not valid UTF-8.");
                return null;
            }

            // A lenient read of malformed JSON plus healthy trailing data would accept an invalid frame.
            JObject payload;
            bool trailing = false;
            try
            {
                // DateParseHandling.None keeps date-like strings as strings and
                // FloatParseHandling.Double reads decimals as doubles.
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                {
                    // Arrays and primitive values yield null here and are rejected as not a JSON
                    // object.
                    payload = JToken.ReadFrom(reader, WorkerJson.LoadSettings) as JObject;
                    if (payload != null)
                    {
                        try
                        {
                            // A true Read means another token follows the object, for example a
                            // second object after the first; a read error in that trailing data
                            // counts as trailing too.
                            trailing = reader.Read();
                        }
                        catch (JsonException)
                        {
                            trailing = true;
                        }
                    }
                }
            }
            catch (JsonException)
            {
                payload = null;
            }

            if (payload == null)
            {
                error = WorkerResponse.Failure(null, "invalid_request", "The request is not a JSON object.");
                return null;
            }

            // Recovered before the trailing-data check so even that rejection can echo the id; a
            // non-string or over-long id gives null.
            var id = payload.TryGetValue("id", StringComparison.Ordinal, out var rawId) && rawId.Type == JTokenType.String && ((string)rawId).Length <= MaxNameLength ? (string)rawId : null;
            if (trailing)
            {
                error = WorkerResponse.Failure(id, "invalid_request", "The request is not a single JSON object.");
                return null;
            }

            try
            {
                var envelope = PayloadReader.For(payload, "id", "operation", "payload");
                // Only validates that id is present and well formed; the value used is the one
                // already extracted.
                envelope.RequiredName("id", MaxNameLength);
                var operation = envelope.RequiredName("operation", MaxNameLength);
                // Body stays null when payload is absent; the operation handlers decide whether
                // that is acceptable.
                payload.TryGetValue("payload", StringComparison.Ordinal, out var body);
                return new Request(id, operation, body);
            }
            catch (CstSdkException e)
            {
                error = WorkerResponse.Failure(id, e.Code, e.Message, e.Value);
                return null;
            }
        }

        // Every response is produced on one writing thread, so responses come back in request
        // order and concurrent callers never interleave bytes within a frame.
        private sealed class ResponseWriter
        {
            /// <summary>
            /// Caps busy responses queued but not yet written, since the reader does not wait for
            /// them.
            /// </summary>
            internal const int MaxQueuedBusy = 64;
            private readonly Stream _output;
            private readonly CancellationToken _cancellationToken;
            /// <summary>
            /// Incremented by the reader in TryWriteBusy and decremented by the writer loop after
            /// each busy frame is handled.
            /// </summary>
            private int _queuedBusy;
            /// <summary>
            /// Set by the main loop and read by the writer loop on another thread.
            /// </summary>
            private volatile bool _completed;
            private readonly ConcurrentQueue<Outgoing> _queue = new ConcurrentQueue<Outgoing>();
            /// <summary>
            /// One permit per queued frame, plus one from Complete; the writer loop takes exactly
            /// one queue item per permit.
            /// </summary>
            private readonly SemaphoreSlim _ready = new SemaphoreSlim(0);

            public ResponseWriter(Stream output, CancellationToken cancellationToken)
            {
                _output = output;
                _cancellationToken = cancellationToken;
                // Starts the single consumer loop; it runs until completion drains the queue or
                // the token is canceled.
                Task.Run(RunAsync);
            }

            /// <summary>
            /// Done is null for busy responses, since nothing waits on them.
            /// </summary>
            private readonly struct Outgoing
            {
                public Outgoing(byte[] frame, TaskCompletionSource<bool> done, bool busy)
                {
                    Frame = frame;
                    Done = done;
                    Busy = busy;
                }

                public byte[] Frame { get; }
                public TaskCompletionSource<bool> Done { get; }
                public bool Busy { get; }
            }

            public async Task WriteAsync(WorkerResponse response, CancellationToken cancellationToken)
            {
                // Asynchronous continuations keep the caller's code from running inline on the
                // writer loop when it completes this task.
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Enqueue(new Outgoing(Serialize(response), done, false));
                // A token that can never be canceled needs no registration, so the write is simply
                // awaited.
                if (!cancellationToken.CanBeCanceled)
                {
                    await done.Task.ConfigureAwait(false);
                    return;
                }

                // Cancellation must unblock a done task the worker will never complete, not only a
                // blocked pipe write.
                var canceled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (cancellationToken.Register(() => canceled.TrySetCanceled(cancellationToken)))
                {
                    // Awaiting the winner rethrows a write failure from done or cancellation from
                    // canceled; a frame already queued is still written by the loop after
                    // cancellation here.
                    var first = await Task.WhenAny(done.Task, canceled.Task).ConfigureAwait(false);
                    await first.ConfigureAwait(false);
                }
            }

            // Busy diagnostics are not awaited, which keeps the reader from stalling on stdout,
            // while the bound still caps a flood of them.
            public bool TryWriteBusy(WorkerResponse response)
            {
                // Increment first, then check: with 64 already queued, the 65th call sees 65,
                // undoes its increment and returns false.
                if (Interlocked.Increment(ref _queuedBusy) > MaxQueuedBusy)
                {
                    Interlocked.Decrement(ref _queuedBusy);
                    return false;
                }

                Enqueue(new Outgoing(Serialize(response), null, true));
                return true;
            }

            /// <summary>
            /// The extra permit wakes the loop once all queued frames are handled, so it finds an
            /// empty queue with _completed set and exits.
            /// </summary>
            public void Complete()
            {
                _completed = true;
                _ready.Release();
            }

            private void Enqueue(Outgoing item)
            {
                _queue.Enqueue(item);
                _ready.Release();
            }

            // Complete does not drop the responses already enqueued: the loop ends once those are written.
            private async Task RunAsync()
            {
                Exception failure = null;
                while (true)
                {
                    try
                    {
                        // Cancellation fails every still-queued response with the same exception
                        // and ends the loop.
                        await _ready.WaitAsync(_cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException e)
                    {
                        failure = failure ?? e;
                        while (_queue.TryDequeue(out var pending))
                        {
                            pending.Done?.TrySetException(failure);
                        }

                        return;
                    }

                    // An empty queue means this permit came from Complete.
                    if (!_queue.TryDequeue(out var item))
                    {
                        if (!_completed)
                        {
                            continue;
                        }

                        return;
                    }

                    // After the first write failure nothing more is written; each later item fails
                    // its waiter with that same exception.
                    if (failure == null)
                    {
                        try
                        {
                            await FrameCodec.WriteFrameAsync(_output, item.Frame, _cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            failure = e;
                        }
                    }

                    if (failure != null)
                    {
                        item.Done?.TrySetException(failure);
                    }
                    else
                    {
                        item.Done?.TrySetResult(true);
                    }

                    // Done for every busy item, whether written or not, so the cap counts only
                    // items still queued.
                    if (item.Busy)
                    {
                        Interlocked.Decrement(ref _queuedBusy);
                    }
                }
            }

            /// <summary>
            /// Serialized on the calling thread, so a serialization error surfaces to the caller
            /// instead of inside the writer loop.
            /// </summary>
            private static byte[] Serialize(WorkerResponse response)
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response, WorkerJson.Settings));
            }
        }

        /// <summary>
        /// A non-null Frame is a request; otherwise the item is the terminal marker, and
        /// RejectedLength or Overloaded says why input ended.
        /// </summary>
        private readonly struct InboxItem
        {
            private InboxItem(byte[] frame, int? rejectedLength, bool overloaded)
            {
                Frame = frame;
                RejectedLength = rejectedLength;
                Overloaded = overloaded;
            }

            public byte[] Frame { get; }

            // Read refused the frame and gave up on stdin; carries the declared length for the
            // diagnostic. Null means the read ended cleanly.
            public int? RejectedLength { get; }

            // A request arrived while the intake was full and no busy response could be queued.
            public bool Overloaded { get; }

            public static InboxItem ForFrame(byte[] frame) => new InboxItem(frame, null, false);
            public static InboxItem ForRejectedFrame(int length) => new InboxItem(null, length, false);
            public static InboxItem ForOverload() => new InboxItem(null, null, true);
            public static InboxItem ForEnd() => new InboxItem(null, null, false);
        }

        /// <summary>
        /// Single-consumer queue with two semaphores: _available counts queued items and _space
        /// limits request frames to Capacity.
        /// </summary>
        private sealed class Inbox
        {
            internal const int Capacity = 8;
            private readonly ConcurrentQueue<InboxItem> _items = new ConcurrentQueue<InboxItem>();
            private readonly SemaphoreSlim _available = new SemaphoreSlim(0);
            /// <summary>
            /// Only request frames take a slot; terminal items bypass it through AddFinal.
            /// </summary>
            private readonly SemaphoreSlim _space = new SemaphoreSlim(Capacity);

            // Never blocks. A false return is how the reader tells a full worker apart from a slow
            // one, so it answers busy instead of stalling stdin.
            public bool TryAdd(InboxItem item)
            {
                if (!_space.Wait(0))
                {
                    return false;
                }

                _items.Enqueue(item);
                _available.Release();
                return true;
            }

            /// <summary>
            /// Not bounded by _space, so the reader can always deliver its last item even when the
            /// inbox is full.
            /// </summary>
            public void AddFinal(InboxItem item)
            {
                _items.Enqueue(item);
                _available.Release();
            }

            public async Task<InboxItem> TakeAsync(CancellationToken cancellationToken)
            {
                await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
                InboxItem item;
                // Cannot come up empty: each item is enqueued before its permit is released and
                // the main loop is the only consumer.
                _items.TryDequeue(out item);
                // Only frames took a slot, so only frames give one back; terminal items added by
                // AddFinal did not.
                if (item.Frame != null)
                {
                    _space.Release();
                }

                return item;
            }
        }
    }
}
