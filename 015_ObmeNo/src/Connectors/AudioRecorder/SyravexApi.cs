/*
 * Pulls call recordings from a recording API on a schedule and uploads each one through the base
 * audio-recorder job. DoWork turns job variables into a Config, searches for interactions in a
 * time window, and links sessions that share sibling transaction ids into groups so that only one
 * copy of a redundant recording is uploaded. It reads the database item log before uploading and
 * writes to it afterwards, so the group dedup carries over from one run to the next. Each call is
 * downloaded as WAV into a per-connector temp directory, uploaded, and reported as one processed
 * record. A cursor kept in the run data lets the next run start where the last fully successful
 * run ended, less an overlap.
 */
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using Quartz;
using System.Net.Security;
using Syravex.Platform;
using Syravex.Platform.Security;

namespace ObmeNo.Connectors.AudioRecorder
{
    // Quartz does not start a second run of this job while one is still running, so one run's temp
    // files and item-log writes do not overlap with another's.
    [DisallowConcurrentExecution]
    [Connector("1.0.5", "SYRAVEX_API")]
    [ConnectorVariable("api_key_id", false, typeof(string), "API key ID*")]
    [ConnectorVariable("api_key", true, typeof(string), "API key*")]
    [ConnectorVariable("base_uri", false, typeof(string), "API base URI* (host only)")]
    [ConnectorVariable("tunnel_expected_hostname", false, typeof(string), "SSH tunnel: API TLS certificate hostname (leave blank unless base_uri uses a local tunnel)")]
    [ConnectorVariable("temp_directory", false, typeof(string), "Temporary Download Root (absolute local/UNC path; blank uses DataAgent working directory)", Scope = VariableScope.Both)]
    [ConnectorVariable("time_back", false, typeof(string), "Time back to query (hh:mm, default 02:00)", DefaultValue = "02:00", Scope = VariableScope.Both)]
    [ConnectorVariable("watermark_overlap", false, typeof(string), "How much overlap to apply when using the watermark cursor (format: [days.]hh:mm, default 00:10).", DefaultValue = "00:10", Scope = VariableScope.Both)]
    [ConnectorVariable("time_fixed", false, typeof(bool), "Query over fixed time interval instead of time back", Scope = VariableScope.Both)]
    [ConnectorVariable("time_begin", false, typeof(string), "Fixed time: Beginning datetime (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
    [ConnectorVariable("time_end", false, typeof(string), "Fixed time: End datetime", Scope = VariableScope.Both)]
    [ConnectorVariable("position_phone", false, typeof(string), "Position for phone (one of 'agentname', 'agentid', 'channel', 'extension')", Scope = VariableScope.Both)]
    [ConnectorVariable("position_radio", false, typeof(string), "Position for radio (one of 'agentname', 'agentid', 'channel', 'extension')", Scope = VariableScope.Both)]
    [ConnectorVariable("interactions_include_phone", false, typeof(bool), "Interactions (select 1+ of these): Include Phone", Scope = VariableScope.Both)]
    [ConnectorVariable("interactions_include_radiocall", false, typeof(bool), "Interactions: Include RadioCall", Scope = VariableScope.Both)]
    [ConnectorVariable("interactions_include_radioptp", false, typeof(bool), "Interactions: Include RadioPTP", Scope = VariableScope.Both)]
    [ConnectorVariable("interactions_include_radiosms", false, typeof(bool), "Interactions: Include RadioSMS", Scope = VariableScope.Both)]
    [ConnectorVariable("interactions_include_radioalert", false, typeof(bool), "Interactions: Include RadioAlert", Scope = VariableScope.Both)]
    [ConnectorVariable("media_type_bitmask", false, typeof(string), "Optional media type bitmask for default query conditions (leave blank to omit). Example: 1=Audio, 2=Screen, 4=Attachment, 8=Chat", Scope = VariableScope.Both)]
    [ConnectorVariable("filter_emergency_only", false, typeof(bool), "Only include emergency calls in default query conditions", Scope = VariableScope.Both)]
    [ConnectorVariable("conditions_string", false, typeof(string), "(Debug) Conditions string for interaction search (leave blank for default)", Scope = VariableScope.Both)]
    [ConnectorVariable("requested_groups", false, typeof(string), "(Debug) Requested column groups for query, comma-separated (default: AUDIO_CH_NUM,PBX_LOGIN_ID)", Scope = VariableScope.Both)]
    [ConnectorVariable("requested_columns", false, typeof(string), "(Debug) Requested columns (leave blank to use Syravex's default column projection)", Scope = VariableScope.Both)]
    [ConnectorVariable("user_id", false, typeof(string), "(Debug) User ID for interaction search payload", Scope = VariableScope.Both)]
    [ConnectorVariable("query_timeout", false, typeof(string), "(Debug) Query timeout in seconds (default: 30)", Scope = VariableScope.Both)]
    [ConnectorVariable("query_request_json", false, typeof(string), "(Debug) Raw JSON request body for interaction search (overrides all other query options)", Scope = VariableScope.Both)]
    public class SyravexApi : AudioRecorderJob
    {
        // The values are cast to int to build the INTERACTION_TYPE_ID terms of the default
        // conditions. They are also compared with session.interaction_type_id to decide whether a
        // session is radio or phone, so they must equal the API's own type ids.
        internal enum InteractionType
        {
            Phone = 1,
            RadioCall = 6,
            RadioPtp = 7,
            RadioSms = 8,
            RadioAlert = 9,
        }

        // Chooses which session field becomes CFSAudioInfo.Position. The position variables are
        // parsed ignoring case, so "agentname" matches AgentName; a blank value means Channel,
        // which is also the fallback arm in ToAudioInfo.
        private enum PositionSource
        {
            AgentId,
            AgentName,
            Channel,
            Extension,
        }

        // Settings for one run, built once in DoWork and passed to the helpers. Members marked
        // required must be set in the object initializer; HttpClient is assigned after
        // construction and disposed when DoWork ends.
        private class Config
        {
            public required string ConditionsString { get; set; }
            public bool FilterEmergencyOnly { get; set; }
            public string MediaTypeBitmask { get; set; }
            /// <summary>
            /// Kept only when requested_groups is blank, because DoWork replaces it whenever
            /// SplitList returns a list.
            /// </summary>
            public List<string> RequestedGroupsList { get; set; } = ["AUDIO_CH_NUM", "PBX_LOGIN_ID"];
            public required PositionSource PositionPhone { get; set; }
            public required PositionSource PositionRadio { get; set; }
            /// <summary>
            /// Null means no column list is sent and the API uses its default projection. A
            /// supplied list always passes through EnsureDedupColumns, so the fields needed for
            /// grouping come back.
            /// </summary>
            public List<string> RequestedColumnsList { get; set; }
            public required string TempDir { get; set; }
            public required DateTimeOffset TimeBegin { get; set; }
            public required DateTimeOffset TimeEnd { get; set; }
            public required int UserId { get; set; }
            /// <summary>
            /// DoWork always assigns this; a query_timeout that is not a number gives 30.
            /// </summary>
            public int QueryTimeoutSeconds { get; set; } = 30;
            public HttpClient? HttpClient { get; set; }
        }

        // One connected set of sessions joined by sibling ids. Session is the group's earliest
        // session in response order. TransactionIds is sorted ordinally and can include ids that
        // appeared only as a sibling reference.
        internal sealed record SessionUploadGroup(SessionData Session, IReadOnlyList<string> TransactionIds)
        {
            /// <summary>
            /// The null-forgiving operator relies on SelectSessionsForUpload skipping sessions with
            /// a blank transaction id, so a group's Session always has one.
            /// </summary>
            public string TransactionId => Session.transaction_id!;
            /// <summary>
            /// Because TransactionIds is sorted, every member of a group gets the same key whatever
            /// order the API returns them in; for example {"B7","A3"} gives "A3". This value is
            /// written to the item logs of every member.
            /// </summary>
            public string CorrelationKey => TransactionIds[0];
        }

        // The counts are for the log line in DoWork; Groups is what drives the dedup.
        internal sealed record SessionSelectionResult(
            IReadOnlyList<SessionUploadGroup> Groups,
            int MissingTransactionIdCount,
            int DuplicateTransactionIdCount,
            int RedundantSiblingCount);

        // Used when time_back is blank or does not parse as a TimeSpan.
        private static readonly TimeSpan DefaultTimeBack = TimeSpan.FromHours(2);
        // Ten minutes. Used when watermark_overlap is blank or does not parse.
        private static readonly TimeSpan DefaultWatermarkOverlap = new(0, 10, 0);
        // Body posted for every recording download. It asks for unencrypted audio only, in a WAV
        // container, which is why files are saved with a .wav extension and uploaded as audio/wav.
        private static readonly RecordingDownloadRequest DefaultDownloadRequest = new()
        {
            Types = ["Audio"],
            Encrypted = false,
            AudioFormat = "as-recorded",
            ContainerFormat = "wav",
        };
        // The keys are the boolean job variable names. Each entry whose variable is true adds its
        // type to the default search conditions.
        private static readonly Dictionary<string, InteractionType> InteractionTypeMap = new()
        {
            {"interactions_include_phone", InteractionType.Phone},
            {"interactions_include_radiocall", InteractionType.RadioCall},
            {"interactions_include_radioptp", InteractionType.RadioPtp},
            {"interactions_include_radiosms", InteractionType.RadioSms},
            {"interactions_include_radioalert", InteractionType.RadioAlert},
        };
        // Run-data key holding the UTC end of the last non-fixed window in which every call
        // succeeded. ApplyWatermarkCursor reads it and PersistWatermarkCursor writes it.
        private const string LastClosedTimeQueried = "LAST_CLOSED_TIME_QUERIED";
        // Candidates for detecting a byte-order mark when the response declares no charset. Order
        // matters: the UTF-32 little-endian BOM (FF FE 00 00) begins with the UTF-16 little-endian
        // BOM (FF FE), so UTF32 must be checked before Unicode or UTF-32 bodies would be decoded
        // as UTF-16.
        private static readonly Encoding[] BomEncodings =
        [
            Encoding.UTF8,
            Encoding.UTF32,
            Encoding.Unicode,
            Encoding.BigEndianUnicode,
            new UTF32Encoding(bigEndian: true, byteOrderMark: true),
        ];

        // Only forwards its dependencies. The base constructor takes the database factory before
        // the app-connect service, so the argument order differs.
        public SyravexApi(IHttpClientFactory httpClientFactory, Serilog.ILogger logger,
            AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        // Returns an empty result without calling the API when configuration, credentials, the
        // fixed times or the positions are missing or invalid. Otherwise it adds one record per
        // call attempted after dedup. A failed search or a bad temp directory throws out of the
        // method, so no cursor is persisted for that run.
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            var result = new ConnectorRunResults();
            if (Configuration is null)
            {
                Logger.Warning("Connector configuration not set");
                return result;
            }

            // CheckParams covers only the three credential variables; every other variable falls
            // back to a default below.
            if (!QuartzUtils.CheckParams(Logger, context, "api_key_id", "api_key", "base_uri"))
            {
                return result;
            }

            // Absent or null variables become the empty string and values are trimmed, so the
            // checks below treat a whitespace-only setting as blank.
            string Get(string key) => context.MergedJobDataMap.TryGetString(key, out var value) && value is not null ? value.Trim() : string.Empty;

            var timeFixed = ConnectorVariableValue.IsTrue(Get("time_fixed"));
            // For example "02:00" gives two hours and an unparsable value gives DefaultTimeBack.
            // Only the rolling window uses this value.
            var timeBack = ParseTimeSpanOrDefault(Get("time_back"), DefaultTimeBack);
            DateTimeOffset timeBegin, timeEnd;
            if (timeFixed)
            {
                // Both values must parse or the run stops. Parsing uses the current culture, and a
                // value without an offset takes the machine's local offset.
                if (!DateTimeOffset.TryParse(Get("time_begin"), out timeBegin) || !DateTimeOffset.TryParse(Get("time_end"), out timeEnd))
                {
                    Logger.Error("Fixed time is set but time_begin or time_end is not a valid datetime");
                    return result;
                }
            }
            else
            {
                // The window ends now and starts timeBack earlier, unless the cursor moves the
                // start. For example, with now 10:00 and two hours back the start is 08:00; a
                // stored 09:30 with a ten-minute overlap moves it to 09:20.
                timeEnd = DateTimeOffset.Now;
                (timeBegin, timeEnd) = ApplyWatermarkCursor(timeEnd.Subtract(timeBack), timeEnd, lastRunData, timeBack,
                    ParseTimeSpanOrDefault(Get("watermark_overlap"), DefaultWatermarkOverlap));
            }

            // Parsing ignores case and a blank value means Channel. If either value names nothing
            // in PositionSource, the whole run is abandoned.
            if (!Enum.TryParse<PositionSource>(Get("position_phone") is { Length: > 0 } phone ? phone : nameof(PositionSource.Channel), true, out var positionPhone)
                || !Enum.TryParse<PositionSource>(Get("position_radio") is { Length: > 0 } radio ? radio : nameof(PositionSource.Channel), true, out var positionRadio))
            {
                Logger.Error("position_phone and position_radio must be one of 'agentname', 'agentid', 'channel', 'extension'");
                return result;
            }

            // Collects the type of every include flag that is true; the result only matters when
            // conditions_string is blank.
            var interactionTypes = InteractionTypeMap.Where(entry => ConnectorVariableValue.IsTrue(Get(entry.Key))).Select(entry => entry.Value).ToList();
            var filterEmergencyOnly = ConnectorVariableValue.IsTrue(Get("filter_emergency_only"));
            var mediaTypeBitmask = Get("media_type_bitmask");
            // Blank input gives null so callers can keep their defaults; "A, ,B" gives ["A","B"]
            // because empty entries are dropped after trimming.
            List<string>? SplitList(string value) => string.IsNullOrWhiteSpace(value)
                ? null
                : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // A non-blank conditions_string replaces the generated conditions completely, so the
            // type, media and emergency settings then have no effect on the search.
            var config = new Config
            {
                ConditionsString = Get("conditions_string") is { Length: > 0 } conditions
                    ? conditions
                    : DefaultConditionsString(interactionTypes, filterEmergencyOnly, mediaTypeBitmask),
                FilterEmergencyOnly = filterEmergencyOnly,
                MediaTypeBitmask = mediaTypeBitmask,
                PositionPhone = positionPhone,
                PositionRadio = positionRadio,
                RequestedColumnsList = EnsureDedupColumns(SplitList(Get("requested_columns"))),
                TempDir = ResolveTempDirectory(Get("temp_directory"), Configuration.Name, Environment.CurrentDirectory),
                TimeBegin = timeBegin,
                TimeEnd = timeEnd,
                UserId = int.TryParse(Get("user_id"), out var userId) ? userId : 0,
                QueryTimeoutSeconds = int.TryParse(Get("query_timeout"), out var queryTimeout) ? queryTimeout : 30,
            };
            // Only a non-blank requested_groups replaces the two default groups.
            config.RequestedGroupsList = SplitList(Get("requested_groups")) ?? config.RequestedGroupsList;
            // Created before any download. ResolveTempDirectory throws for a relative root, and
            // that exception leaves DoWork.
            Directory.CreateDirectory(config.TempDir);

            // base_uri names the host; https is assumed unless a scheme is given.
            var baseUri = Get("base_uri");
            // A host without "://" gets the https scheme prepended. The trailing slash makes
            // relative paths such as api/interactions/search resolve beneath any base path instead
            // of replacing its last segment.
            var httpFactory = new HttpSecurityClientFactory
            {
                UserName = Get("api_key_id"),
                Password = Get("api_key"),
                UserToken = $"{Get("api_key_id")}:{Get("api_key")}",
                BaseUrl = EnsureTrailingSlash(baseUri.Contains("://") ? baseUri : "https://" + baseUri),
            };
            // A blank value uses the factory's normal client; any value switches to a client whose
            // TLS check accepts that hostname.
            var tunnelHostname = Get("tunnel_expected_hostname");
            config.HttpClient = string.IsNullOrEmpty(tunnelHostname)
                ? httpFactory.CreateClient()
                : CreateTunnelHttpClient(httpFactory, Logger, tunnelHostname);
            // The using disposes the same instance held in config.HttpClient at the end of DoWork,
            // so neither reference may be used after it returns.
            using var httpClient = config.HttpClient;

            // Non-empty raw JSON is parsed into a JsonElement and posted as is, ignoring the time
            // window, conditions, groups and columns built above. Invalid JSON throws
            // JsonException.
            var queryRequestJson = Get("query_request_json");
            object queryRequest = queryRequestJson.Length > 0
                ? JsonSerializer.Deserialize<JsonElement>(queryRequestJson)
                : new DynamicQueryRequest
                {
                    UserID = config.UserId,
                    ConditionsString = config.ConditionsString,
                    Period = CreateQueryPeriod(config.TimeBegin, config.TimeEnd),
                    RequestedGroups = config.RequestedGroupsList,
                    RequestedColumns = config.RequestedColumnsList,
                    CommandTimoutSeconds = config.QueryTimeoutSeconds,
                };
            Logger.Information("Searching Syravex interactions from {TimeBegin} to {TimeEnd}", config.TimeBegin, config.TimeEnd);
            // PostJson throws on a non-success status or an unparsable body, and nothing here
            // catches it.
            var dataSet = await PostJson<DataSetResponse>(httpClient, "api/interactions/search", queryRequest);
            // A missing Sessions array is treated as no sessions.
            var sessions = dataSet.Sessions ?? [];

            var selection = SelectSessionsForUpload(sessions);
            Logger.Information("Syravex returned {Count} sessions in {Groups} groups ({Missing} without transaction id, {Duplicates} duplicates, {Redundant} redundant copies)",
                sessions.Count, selection.Groups.Count, selection.MissingTransactionIdCount, selection.DuplicateTransactionIdCount, selection.RedundantSiblingCount);

            // Keyed by transaction id, so a repeated id keeps the first session's data through
            // TryAdd. This matches SelectSessionsForUpload, which also keeps the first.
            var calls = new Dictionary<string, CFSAudioInfo>(StringComparer.Ordinal);
            foreach (var session in sessions.Where(session => !string.IsNullOrWhiteSpace(session.transaction_id)))
            {
                calls.TryAdd(session.transaction_id, ToAudioInfo(session, config));
            }

            // Returns every key this connector has already uploaded, including keys marked
            // uploaded just now because a sibling in the same group was uploaded.
            var uploadedIds = await PrepareSiblingDedupState(selection.Groups);
            // Drops calls uploaded under their own id or through a sibling, so a redundant copy is
            // not sent again in a later run.
            RemoveAlreadyHandledCalls(calls, uploadedIds);
            // A finished .wav left from an earlier failed upload marks a call that can retry
            // without downloading. This set is built before choosing group candidates so the
            // choice can prefer a member that already has its file.
            var completeLocalRetryIds = calls.Keys.Where(id => File.Exists(GetTempFilePath(config, id))).ToHashSet(StringComparer.Ordinal);
            // After this call each multi-member group has at most one call left in calls.
            SelectGroupUploadCandidates(calls, selection.Groups, completeLocalRetryIds);
            // Maps every member id, including sibling-only ids, to its group. ToDictionary cannot
            // meet a duplicate key because the visited set puts each id in exactly one group.
            var groupByTransactionId = selection.Groups
                .SelectMany(group => group.TransactionIds.Select(id => (id, group)))
                .ToDictionary(entry => entry.id, entry => entry.group, StringComparer.Ordinal);

            // Any failed call keeps the cursor at its previous value, so the next run searches
            // this window again.
            var hasUnsafeFailures = false;
            foreach (var (transactionId, audioInfo) in calls)
            {
                var path = GetTempFilePath(config, transactionId);
                var uploaded = false;
                try
                {
                    // Files are moved into place only when a download has finished, so an existing
                    // path means the recording is complete.
                    if (!completeLocalRetryIds.Contains(transactionId))
                    {
                        await DownloadRecording(httpClient, transactionId, path);
                    }

                    // Upload goes through the base job's UploadAudioFile, which reports success as
                    // a bool.
                    uploaded = await UploadAudioFile(audioInfo, path, "audio/wav");
                    if (uploaded && groupByTransactionId.TryGetValue(transactionId, out var group))
                    {
                        // Siblings are recorded as handled only after a confirmed upload.
                        await MarkSiblingGroupUploaded(group, transactionId);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop moves on to the next call instead of ending
                    // the run.
                    Logger.Error(ex, "Error while processing Syravex interaction {TransactionId}", transactionId);
                }

                // A failed upload keeps its downloaded file, so the next run retries from it.
                if (uploaded)
                {
                    // Deleting after success stops a stale file from being taken as a complete
                    // local retry in a later run.
                    File.Delete(path);
                }
                // A single failure is enough to hold the cursor back.
                hasUnsafeFailures |= !uploaded;
                // One record per attempted call, with success or failure taken from the upload
                // result.
                result.ProcessedRecords.Add(new ConnectorProcessedRecord
                {
                    Id = transactionId,
                    ProcessedAt = DateTime.UtcNow,
                    Status = uploaded ? ConnectorProcessedRecord.RecordStatus.SUCCESS : ConnectorProcessedRecord.RecordStatus.FAILURE,
                });
            }

            // Runs after every call has finished, so the cursor reflects the whole run's outcome.
            PersistWatermarkCursor(result, lastRunData, config.TimeEnd, timeFixed, hasUnsafeFailures);
            return result;
        }

        // Characters that are invalid in file names become '_'; for example '/' is always
        // replaced. The result is the same for the download, the retry check and the delete.
        private static string GetTempFilePath(Config config, string transactionId) =>
            Path.Combine(config.TempDir, string.Concat(transactionId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".wav");

        // The body is written to a partial file first, so an interrupted download never looks like
        // a complete local retry.
        private static async Task DownloadRecording(HttpClient httpClient, string transactionId, string path)
        {
            // A non-success status throws inside PostJsonForResponse before any file is created;
            // the response is disposed when the method ends.
            using var response = await PostJsonForResponse(httpClient, $"api/interactions/{Uri.EscapeDataString(transactionId)}/recording", DefaultDownloadRequest);
            // A .part file left by a crash is simply truncated by File.Create on the next attempt.
            var partialPath = path + ".part";
            await using (var file = File.Create(partialPath))
            {
                await response.Content.CopyToAsync(file);
            }
            // Overwrite replaces any older file at the final path, and the move makes the complete
            // recording appear in one step.
            File.Move(partialPath, path, overwrite: true);
        }

        private static CFSAudioInfo ToAudioInfo(SessionData session, Config config)
        {
            // Only the four radio type ids use PositionRadio; Phone and any other id use
            // PositionPhone.
            var isRadio = session.interaction_type_id is (int)InteractionType.RadioCall or (int)InteractionType.RadioPtp
                or (int)InteractionType.RadioSms or (int)InteractionType.RadioAlert;
            // Prefers the string extension and falls back to the numeric one's text; the same
            // value can also serve as Position.
            var extension = string.IsNullOrWhiteSpace(session.string_extension) ? session.extension?.ToString() : session.string_extension;
            // DateTime.MinValue from these getters is mapped to null below so that no time is
            // reported.
            var start = session.GetStartTime();
            var end = session.GetEndTime();
            // CallDurationMs is seconds times 1000L, so 95 seconds gives 95000. Position falls
            // through to the audio channel for Channel and for any other source.
            return new CFSAudioInfo
            {
                CallId = session.transaction_id,
                Extension = extension,
                Position = (isRadio ? config.PositionRadio : config.PositionPhone) switch
                {
                    PositionSource.AgentId => string.IsNullOrWhiteSpace(session.pbx_login_id) ? session.personal_id?.ToString() : session.pbx_login_id,
                    PositionSource.AgentName => session.personal_name,
                    PositionSource.Extension => extension,
                    _ => session.audio_ch_num?.ToString(),
                },
                CallPickupTime = start == DateTime.MinValue ? null : start,
                CallHangupTime = end == DateTime.MinValue ? null : end,
                CallDurationMs = session.duration_seconds * 1000L,
                AniCallerNumber = session.ani,
                AliAddress = session.ali_street_address,
                AniLatitude = session.ali_latitude,
                AniLongitude = session.ali_longitude,
                CallTakerChannelNum = (int?)session.audio_ch_num,
                CallType = session.interaction_type,
            };
        }

        // Reads the whole body as bytes and logs only its status and size. The body is converted
        // to UTF-8 by GetUtf8Json and then deserialized. A JSON literal null throws instead of
        // returning null.
        internal async Task<T> PostJson<T>(HttpClient httpClient, string uri, object requestBody)
        {
            using var response = await PostJsonForResponse(httpClient, uri, requestBody);
            var responseBody = await response.Content.ReadAsByteArrayAsync();
            Logger.Information("POST {Uri} returned status {StatusCode}; response size: {ResponseBytes} bytes", uri, (int)response.StatusCode, responseBody.Length);
            T? parsed;
            try
            {
                // The span overload of the deserializer reads raw UTF-8, which is why the body is
                // converted first.
                parsed = JsonSerializer.Deserialize<T>(GetUtf8Json(responseBody, response.Content.Headers.ContentType?.CharSet).Span, SyravexJsonOptions.ResponseOptions);
            }
            catch (Exception ex)
            {
                // The wrapper keeps the parse location and the stack traces but does not copy the
                // original message.
                throw CreateSafeParseException<T>(ex);
            }
            return parsed ?? throw new JsonException($"Syravex response from {uri} was empty (JSON null).");
        }

        // Returns UTF-8 JSON bytes without a BOM. A declared charset takes precedence and its BOM
        // is skipped only if the body starts with it. Without a charset the BOM decides, and UTF-8
        // is assumed when there is none. For example FF FE 7B 00 7D 00 fails the UTF-32 test at
        // the third byte, is decoded as UTF-16 "{}" and comes back as 7B 7D.
        internal static ReadOnlyMemory<byte> GetUtf8Json(byte[] body, string? charset)
        {
            Encoding? encoding = null;
            var preambleLength = 0;
            if (!string.IsNullOrWhiteSpace(charset))
            {
                try
                {
                    // Quotes are trimmed because a charset parameter may arrive quoted. A name the
                    // runtime does not know raises ArgumentException, which is turned into
                    // InvalidOperationException here.
                    encoding = Encoding.GetEncoding(charset.Trim().Trim('"'));
                }
                catch (ArgumentException ex)
                {
                    throw new InvalidOperationException("Syravex response declared an unsupported character set.", ex);
                }
                // An encoding with an empty preamble matches every body, leaving the length at
                // zero.
                if (body.AsSpan().StartsWith(encoding.Preamble))
                {
                    preambleLength = encoding.Preamble.Length;
                }
            }
            else
            {
                encoding = BomEncodings.FirstOrDefault(e => body.AsSpan().StartsWith(e.Preamble));
                preambleLength = encoding?.Preamble.Length ?? 0;
                encoding ??= Encoding.UTF8;
            }

            // Comparing code pages treats any UTF-8 instance as UTF-8. The return value is a view
            // past the BOM, with no copy.
            if (encoding.CodePage == Encoding.UTF8.CodePage)
            {
                return body.AsMemory(preambleLength);
            }

            // Decodes with the chosen encoding and re-encodes as UTF-8 for the deserializer.
            return Encoding.UTF8.GetBytes(encoding.GetString(body, preambleLength, body.Length - preambleLength));
        }

        // On success the caller owns the response and must dispose it. On failure the response is
        // disposed and HttpRequestException carries the status code and Content-Length, or
        // "unknown" when the length is absent; the body is never read. The request content is
        // disposed in both cases.
        internal static async Task<HttpResponseMessage> PostJsonForResponse(HttpClient httpClient, string uri, object requestBody)
        {
            var content = new StringContent(JsonSerializer.Serialize(requestBody, SyravexJsonOptions.RequestOptions), Encoding.UTF8, "application/json");
            try
            {
                var response = await httpClient.PostAsync(uri, content);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }

                var statusCode = response.StatusCode;
                var responseBytes = response.Content.Headers.ContentLength;
                response.Dispose();
                throw new HttpRequestException($"POST {uri} failed with status {(int)statusCode} ({statusCode}); response size: {responseBytes?.ToString() ?? "unknown"} bytes", null, statusCode);
            }
            finally
            {
                content.Dispose();
            }
        }

        // Builds a JsonException whose message gives the target type, the line and byte position
        // when the original is a JsonException with a line number, and the original's type name.
        // The type names and stack traces of the whole inner chain are attached as a remote stack
        // trace, which has to be set before the exception is thrown, so the caller throws it.
        private static JsonException CreateSafeParseException<T>(Exception original)
        {
            var location = original is JsonException { LineNumber: { } line } jsonEx
                ? $" at line {line}, byte {jsonEx.BytePositionInLine}"
                : string.Empty;
            var ex = new JsonException($"Unable to parse Syravex response as {typeof(T).Name}{location} ({original.GetType().Name}).");
            var stack = new StringBuilder();
            for (Exception? current = original; current is not null; current = current.InnerException)
            {
                stack.AppendLine($"[{current.GetType().FullName}]");
                stack.AppendLine(current.StackTrace);
            }
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.SetRemoteStackTrace(ex, stack.ToString());
            return ex;
        }

        // A base URL without a trailing slash gets one.
        private static string EnsureTrailingSlash(string s) => s.EndsWith('/') ? s : s + "/";

        // Copies the store loader, tenant, headers and user token from the factory into a new
        // handler. Certificate validation is replaced with ValidateTunnelServerCertificate for
        // expectedHostname, and responses are decompressed automatically.
        internal static HttpClient CreateTunnelHttpClient(HttpSecurityClientFactory httpFactory, Serilog.ILogger logger, string expectedHostname)
        {
            var handler = new HttpSecurityClientHandler
            {
                StoreLoader = httpFactory.StoreLoader,
                TenantId = httpFactory.TenantId,
                Headers = httpFactory.Headers,
                UserToken = httpFactory.UserToken,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ServerCertificateCustomValidationCallback = (_, cert, chain, sslPolicyErrors) =>
                {
                    // A certificate that cannot be parsed is logged and rejected, so the
                    // connection fails instead of the exception leaking out of the TLS callback.
                    bool result;
                    try
                    {
                        result = ValidateTunnelServerCertificate(cert, sslPolicyErrors, expectedHostname);
                    }
                    catch (System.Security.Cryptography.CryptographicException cryptoEx)
                    {
                        logger.Error(cryptoEx, "Tunnel TLS validation: could not parse certificate presented for expected hostname {ExpectedHostname} (subject: {CertSubject})", expectedHostname, cert?.Subject);
                        return false;
                    }

                    // Nothing is logged for a fully valid connection; a waived mismatch is logged
                    // at Debug and a rejection at Warning, together with the chain status.
                    if (sslPolicyErrors != SslPolicyErrors.None)
                    {
                        if (result)
                        {
                            logger.Debug("Tunnel TLS validation waived {SslPolicyErrors} for expected hostname {ExpectedHostname} (cert subject: {CertSubject})", sslPolicyErrors, expectedHostname, cert?.Subject);
                        }
                        else
                        {
                            logger.Warning("Tunnel TLS validation rejected connection: {SslPolicyErrors} (cert subject: {CertSubject}); expected hostname {ExpectedHostname}; certificate chain status: {ChainStatus}", sslPolicyErrors, cert?.Subject, expectedHostname, DescribeCertificateChainStatus(chain));
                        }
                    }

                    return result;
                },
            };
            var client = new HttpClient(handler);
            // Turning off Expect: 100-continue sends request bodies without first waiting for an
            // interim response through the tunnel.
            client.DefaultRequestHeaders.ExpectContinue = false;
            if (!string.IsNullOrEmpty(httpFactory.BaseUrl))
                client.BaseAddress = new Uri(httpFactory.BaseUrl);
            return client;
        }

        // Accepts a connection with no TLS errors. Otherwise it accepts only when the sole error
        // is a name mismatch and the certificate names expectedHostname, so name mismatch plus
        // chain errors returns false.
        internal static bool ValidateTunnelServerCertificate(X509Certificate2? certificate, SslPolicyErrors sslPolicyErrors, string expectedHostname)
        {
            // No TLS errors at all: a normal, fully-valid connection.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // Only a name mismatch is being waived (for the local SSH-tunnel case). Anything
            // else reported alongside it (e.g. a rejected certificate chain) still fails.
            if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                return false;
            }

            // A certificate was presented but its name does not satisfy the expected
            // Subject Alternative Name (SAN) or wildcard pattern.
            return certificate is not null && MatchesExpectedHostname(certificate, expectedHostname);
        }

        // Lists each chain status other than NoError as "Status: information", joined by "; ", for
        // the warning log. A null chain and an empty list each get their own fixed text.
        internal static string DescribeCertificateChainStatus(X509Chain? chain)
        {
            if (chain is null)
            {
                return "not reported by TLS stack";
            }

            var statuses = chain.ChainStatus
                .Where(status => status.Status != X509ChainStatusFlags.NoError)
                .Select(status => $"{status.Status}: {status.StatusInformation.Trim()}")
                .ToList();

            return statuses.Count == 0 ? "no non-success status reported" : string.Join("; ", statuses);
        }

        // The first Subject Alternative Name extension found decides the match alone, whether it
        // is already typed or rebuilt from the raw data of an extension with the OID checked
        // below. Only its DNS names are compared, so a SAN without DNS entries gives false.
        // Without a SAN, the single DNS name from GetNameInfo is compared instead.
        internal static bool MatchesExpectedHostname(X509Certificate2 certificate, string expectedHostname)
        {
            X509SubjectAlternativeNameExtension? subjectAlternativeNames = null;
            foreach (var extension in certificate.Extensions)
            {
                if (extension is X509SubjectAlternativeNameExtension san)
                {
                    subjectAlternativeNames = san;
                    break;
                }
                if (extension.Oid?.Value == "2.5.29.17")
                {
                    subjectAlternativeNames = new X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical);
                    break;
                }
            }

            if (subjectAlternativeNames is not null)
            {
                return subjectAlternativeNames.EnumerateDnsNames()
                    .Any(dnsName => MatchesHostnamePattern(dnsName, expectedHostname));
            }

            var dnsNameInfo = certificate.GetNameInfo(X509NameType.DnsName, forIssuer: false);
            return MatchesHostnamePattern(dnsNameInfo, expectedHostname);
        }

        // Without a wildcard the names must be equal, ignoring case. "*.a.b" matches one extra
        // leftmost label: "x.a.b" compares ".a.b" with ".a.b" and passes, "y.x.a.b" compares
        // ".x.a.b" and fails, and a hostname with no dot fails at once.
        internal static bool MatchesHostnamePattern(string pattern, string hostname)
        {
            if (!pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                return string.Equals(pattern, hostname, StringComparison.OrdinalIgnoreCase);
            }

            var hostnameLeftmostDot = hostname.IndexOf('.');
            if (hostnameLeftmostDot < 0)
            {
                return false;
            }

            var domain = pattern[1..]; // drop the '*', keep the '.'
            return string.Equals(domain, hostname[hostnameLeftmostDot..], StringComparison.OrdinalIgnoreCase);
        }

        // Fixed windows never touch the cursor. After a failure, any previous cursor value is
        // copied into result.Data unchanged so the failed window is searched again; if there was
        // none, nothing is written. Otherwise the window end is stored in UTC.
        internal static void PersistWatermarkCursor(ConnectorRunResults result, Dictionary<string, object> lastRunData, DateTimeOffset timeEnd, bool timeFixed, bool hasUnsafeFailures)
        {
            if (timeFixed)
            {
                return;
            }

            if (hasUnsafeFailures)
            {
                if (lastRunData.TryGetValue(LastClosedTimeQueried, out var previous) && previous is DateTime previousValue)
                {
                    result.Data[LastClosedTimeQueried] = previousValue;
                }
                return;
            }

            result.Data[LastClosedTimeQueried] = timeEnd.UtcDateTime;
        }

        // A stored cursor is used only when it is later than end minus timeBack, so it can shorten
        // the window but never extend it. With end 10:00 and two hours back, a cursor of 09:30
        // gives a start of 09:20 with a ten-minute overlap, and a cursor of 07:00 leaves the start
        // at 08:00.
        internal static (DateTimeOffset TimeBegin, DateTimeOffset TimeEnd) ApplyWatermarkCursor(DateTimeOffset timeBegin, DateTimeOffset timeEnd, Dictionary<string, object> lastRunData, TimeSpan timeBack, TimeSpan watermarkOverlap)
        {
            if (lastRunData.TryGetValue(LastClosedTimeQueried, out var lastQueried) && lastQueried is DateTime lastQueriedAt)
            {
                var repeatBoundary = timeEnd.UtcDateTime.Subtract(timeBack);
                if (lastQueriedAt > repeatBoundary)
                {
                    return (new DateTimeOffset(lastQueriedAt).Subtract(watermarkOverlap), timeEnd);
                }
            }

            return (timeBegin, timeEnd);
        }

        // "00:10" gives ten minutes and "1.02:00" gives one day and two hours. A bare integer such
        // as "90" parses as ninety days.
        private static TimeSpan ParseTimeSpanOrDefault(string value, TimeSpan defaultValue) =>
            string.IsNullOrWhiteSpace(value) || !TimeSpan.TryParse(value, out var result)
                ? defaultValue
                : result;

        // A blank root gives defaultRoot/connectorName/temp with the name used unchanged. A
        // configured root must be fully qualified or this throws. In that case the name has
        // separators and invalid characters replaced with '_', so "Site A/B" becomes the folder
        // "Site A_B", and a name that ends up blank becomes "connector".
        internal static string ResolveTempDirectory(string? configuredRoot, string connectorName, string defaultRoot)
        {
            if (string.IsNullOrWhiteSpace(configuredRoot))
            {
                return Path.Combine(defaultRoot, connectorName, "temp");
            }

            var normalizedRoot = configuredRoot.Trim();
            if (!Path.IsPathFullyQualified(normalizedRoot))
            {
                throw new ArgumentException("The temporary download root must be a fully qualified local or UNC path.", nameof(configuredRoot));
            }

            var invalidPathPartCharacters = Path.GetInvalidFileNameChars();
            var safeConnectorPath = new string(connectorName.Select(character => character is '/' or '\\' || invalidPathPartCharacters.Contains(character)
                    ? '_'
                    : character)
                .ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(safeConnectorPath))
            {
                safeConnectorPath = "connector";
            }

            return Path.Combine(normalizedRoot, safeConnectorPath, "temp");
        }

        // Null stays null so the API's default projection is used. Otherwise a copy gets
        // transaction_id and n2_sibling_transaction_id appended when missing, compared without
        // case; for example ["ani","Transaction_ID"] gains only the sibling column. The caller's
        // list is not changed.
        internal static List<string>? EnsureDedupColumns(List<string>? requestedColumns)
        {
            if (requestedColumns is null)
            {
                return null;
            }

            var expanded = new List<string>(requestedColumns);
            foreach (var requiredColumn in new[] { "transaction_id", "n2_sibling_transaction_id" })
            {
                if (!expanded.Any(column => column.Equals(requiredColumn, StringComparison.OrdinalIgnoreCase)))
                {
                    expanded.Add(requiredColumn);
                }
            }

            return expanded;
        }

        // Builds an undirected graph of transaction ids linked through n2_sibling_transaction_id,
        // then walks it breadth-first in response order to form connected groups. For example
        // A(sibling B), B(sibling A), C, and A again give one missing id, one duplicate, groups
        // {A,B} and {C}, and one redundant sibling.
        internal static SessionSelectionResult SelectSessionsForUpload(IEnumerable<SessionData> sessions)
        {
            var bySessionId = new Dictionary<string, SessionData>(StringComparer.Ordinal);
            var orderedTransactionIds = new List<string>();
            var adjacentTransactionIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            void EnsureNode(string transactionId)
            {
                if (!adjacentTransactionIds.ContainsKey(transactionId))
                {
                    adjacentTransactionIds[transactionId] = new HashSet<string>(StringComparer.Ordinal);
                }
            }

            var missingTransactionIdCount = 0;
            var duplicateTransactionIdCount = 0;

            foreach (var session in sessions)
            {
                // A session without a transaction id cannot be downloaded or grouped, so it is
                // only counted.
                if (string.IsNullOrWhiteSpace(session.transaction_id))
                {
                    missingTransactionIdCount++;
                    continue;
                }

                var transactionId = session.transaction_id;
                EnsureNode(transactionId);
                // Links are added before the duplicate check, so a repeated session still
                // contributes its sibling link. A session naming itself adds no edge.
                if (!string.IsNullOrWhiteSpace(session.n2_sibling_transaction_id)
                    && !transactionId.Equals(session.n2_sibling_transaction_id, StringComparison.Ordinal))
                {
                    var siblingTransactionId = session.n2_sibling_transaction_id;
                    EnsureNode(siblingTransactionId);
                    adjacentTransactionIds[transactionId].Add(siblingTransactionId);
                    adjacentTransactionIds[siblingTransactionId].Add(transactionId);
                }

                // The first session for an id is kept; later ones are counted as duplicates.
                if (!bySessionId.TryAdd(transactionId, session))
                {
                    duplicateTransactionIdCount++;
                    continue;
                }

                orderedTransactionIds.Add(transactionId);
            }

            var groups = new List<SessionUploadGroup>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var redundantSiblingCount = 0;
            // Walking in response order makes each group's Session its earliest session, because
            // that id is the first one not yet visited.
            foreach (var transactionId in orderedTransactionIds)
            {
                if (visited.Contains(transactionId))
                {
                    continue;
                }

                var pending = new Queue<string>();
                var component = new List<string>();
                pending.Enqueue(transactionId);
                while (pending.TryDequeue(out var currentId))
                {
                    // An id can be queued more than once through different neighbours; visited.Add
                    // lets only the first dequeue count.
                    if (!visited.Add(currentId))
                    {
                        continue;
                    }
                    component.Add(currentId);
                    foreach (var adjacentId in adjacentTransactionIds[currentId])
                    {
                        pending.Enqueue(adjacentId);
                    }
                }

                // Ordinal sorting gives the group a stable CorrelationKey across runs.
                component.Sort(StringComparer.Ordinal);
                // Counts members that appeared as sessions, minus the one kept; ids seen only as
                // sibling references are not counted. So {C,D}, where D is only referenced, adds
                // zero.
                redundantSiblingCount += component.Count(bySessionId.ContainsKey) - 1;
                groups.Add(new SessionUploadGroup(bySessionId[transactionId], component));
            }

            return new SessionSelectionResult(groups, missingTransactionIdCount, duplicateTransactionIdCount, redundantSiblingCount);
        }

        // Removes calls whose ids are in the uploaded set and returns the removed ids.
        internal static IReadOnlyList<string> RemoveAlreadyHandledCalls(Dictionary<string, CFSAudioInfo> calls, IReadOnlySet<string> uploadedTransactionIds)
        {
            var handled = calls.Keys.Where(uploadedTransactionIds.Contains).ToList();
            foreach (var transactionId in handled)
            {
                calls.Remove(transactionId);
            }

            return handled;
        }

        // For each group with two or more ids still in calls, keeps one and removes the rest,
        // returning the removed ids. The kept id is the first member in sorted order that has a
        // complete local file, or else the group's first-seen session. For [A3,B7] with only
        // B7.wav present, A3 is removed.
        internal static HashSet<string> SelectGroupUploadCandidates(Dictionary<string, CFSAudioInfo> calls, IReadOnlyCollection<SessionUploadGroup> groups, IReadOnlySet<string> completeLocalRetryIds)
        {
            var suppressed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var group in groups)
            {
                var uploadableIds = group.TransactionIds.Where(calls.ContainsKey).ToList();
                if (uploadableIds.Count <= 1)
                {
                    continue;
                }

                var canonicalTransactionId = uploadableIds.FirstOrDefault(completeLocalRetryIds.Contains) ?? group.TransactionId;
                foreach (var transactionId in uploadableIds.Where(id => !id.Equals(canonicalTransactionId, StringComparison.Ordinal)))
                {
                    calls.Remove(transactionId);
                    suppressed.Add(transactionId);
                }
            }

            return suppressed;
        }

        // Loads all item logs for this connector and picks, per key, an uploaded entry if there is
        // one, or else the newest. For each multi-member group it ensures every member has a log
        // stamped with the group's CorrelationKey. If any member is uploaded, its UploadedAt is
        // copied to the others. Returns every key with at least one uploaded log, including
        // single-member groups.
        internal async Task<HashSet<string>> PrepareSiblingDedupState(IReadOnlyCollection<SessionUploadGroup> groups)
        {
            var configuration = Configuration ?? throw new InvalidOperationException("SyravexApi connector configuration has not been initialized.");

            await using var dbContext = DbContextFactory();
            var itemLogs = await dbContext.ConnectorItemLogs
                .Where(itemLog => itemLog.ConnectorId == configuration.Id)
                .ToListAsync();
            var itemLogByKey = itemLogs
                .GroupBy(itemLog => itemLog.Key, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.FirstOrDefault(itemLog => itemLog.UploadedAt.HasValue)
                        ?? group.OrderByDescending(itemLog => itemLog.CreatedAt).First(),
                    StringComparer.Ordinal);
            // One local timestamp is shared by every log created in this pass.
            var now = DateTime.Now;

            foreach (var group in groups.Where(group => group.TransactionIds.Count > 1))
            {
                var groupLogs = new List<ConnectorItemLog>();
                foreach (var transactionId in group.TransactionIds)
                {
                    if (!itemLogByKey.TryGetValue(transactionId, out var itemLog))
                    {
                        // A placeholder log lets a later sibling upload mark this id as handled
                        // even though it has not been uploaded itself.
                        itemLog = new ConnectorItemLog
                        {
                            ConnectorId = configuration.Id,
                            Key = transactionId,
                            CreatedAt = now,
                            UploadedAt = null,
                            Status = "Pending Syravex redundant-recorder dedup",
                            CorrelationKey = group.CorrelationKey,
                        };
                        dbContext.ConnectorItemLogs.Add(itemLog);
                        itemLogs.Add(itemLog);
                        itemLogByKey[transactionId] = itemLog;
                    }
                    else
                    {
                        itemLog.CorrelationKey = group.CorrelationKey;
                    }

                    groupLogs.Add(itemLog);
                }

                // The first uploaded member in sorted order becomes the source whose time and key
                // the others record.
                var uploadedLog = groupLogs.FirstOrDefault(itemLog => itemLog.UploadedAt.HasValue);
                if (uploadedLog is not null)
                {
                    foreach (var itemLog in groupLogs.Where(itemLog => !itemLog.UploadedAt.HasValue))
                    {
                        itemLog.UploadedAt = uploadedLog.UploadedAt;
                        itemLog.Status = $"Handled as redundant copy of {uploadedLog.Key}";
                    }
                }
            }

            // A single save after all groups commits both the new placeholders and the copied
            // upload states.
            await dbContext.SaveChangesAsync();
            return itemLogs.Where(itemLog => itemLog.UploadedAt.HasValue).Select(itemLog => itemLog.Key).ToHashSet(StringComparer.Ordinal);
        }

        // Runs after a successful upload. It ensures a log for every member of the group, stamps
        // the CorrelationKey and sets UploadedAt only where it is empty, so earlier upload times
        // are kept. Members other than the uploaded id are marked as redundant copies of it.
        // Single-member groups are left alone.
        internal async Task MarkSiblingGroupUploaded(SessionUploadGroup group, string uploadedTransactionId)
        {
            if (group.TransactionIds.Count <= 1)
            {
                return;
            }

            var configuration = Configuration ?? throw new InvalidOperationException("SyravexApi connector configuration has not been initialized.");

            var transactionIds = group.TransactionIds.ToList();
            await using var dbContext = DbContextFactory();
            var itemLogs = await dbContext.ConnectorItemLogs
                .Where(itemLog => itemLog.ConnectorId == configuration.Id && transactionIds.Contains(itemLog.Key))
                .ToListAsync();
            var itemLogByKey = itemLogs
                .GroupBy(itemLog => itemLog.Key, StringComparer.Ordinal)
                .ToDictionary(
                    itemLogGroup => itemLogGroup.Key,
                    itemLogGroup => itemLogGroup.FirstOrDefault(itemLog => itemLog.UploadedAt.HasValue)
                        ?? itemLogGroup.OrderByDescending(itemLog => itemLog.CreatedAt).First(),
                    StringComparer.Ordinal);
            var now = DateTime.Now;

            foreach (var transactionId in transactionIds)
            {
                if (!itemLogByKey.TryGetValue(transactionId, out var itemLog))
                {
                    itemLog = new ConnectorItemLog
                    {
                        ConnectorId = configuration.Id,
                        Key = transactionId,
                        CreatedAt = now,
                    };
                    // New logs are only added to the context; the ids in a group are distinct, so
                    // no key is created twice in one pass.
                    dbContext.ConnectorItemLogs.Add(itemLog);
                }

                itemLog.CorrelationKey = group.CorrelationKey;
                itemLog.UploadedAt ??= now;
                if (!transactionId.Equals(uploadedTransactionId, StringComparison.Ordinal))
                {
                    itemLog.Status = $"Handled as redundant copy of {uploadedTransactionId}";
                }
            }

            await dbContext.SaveChangesAsync();
        }

        // Converts both ends to the machine's local time and formats them with no offset, so a
        // begin of 08:00 UTC on a host two hours ahead is sent as 10:00:00.000. The period type is
        // Absolute, with no time-of-day limits and zero days.
        internal static QueryPeriod CreateQueryPeriod(DateTimeOffset timeBegin, DateTimeOffset timeEnd)
        {
            var localTimeBegin = timeBegin.ToLocalTime();
            var localTimeEnd = timeEnd.ToLocalTime();
            return new QueryPeriod
            {
                BeginPeriod = localTimeBegin.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                EndPeriod = localTimeEnd.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                TimeOfDateBegin = null,
                TimeOfDateEnd = null,
                Type = "Absolute",
                Days = 0,
            };
        }

        // ANDs together the ORed interaction types in parentheses, an optional media-type clause
        // and an optional emergency flag. For example Phone and RadioCall with emergency only give
        // "(INTERACTION_TYPE_ID = 1 OR INTERACTION_TYPE_ID = 6) AND PS_is_emergency = true".
        internal static string DefaultConditionsString(IEnumerable<InteractionType> interactionTypes,
            bool filterEmergencyOnly = false, string? mediaTypeBitmask = null)
        {
            var typeConditions = string.Join(" OR ", interactionTypes.Select(iType => $"INTERACTION_TYPE_ID = {(int)iType}"));
            var conditions = new List<string> { $"({typeConditions})" };
            if (!string.IsNullOrWhiteSpace(mediaTypeBitmask))
            {
                conditions.Add(MediaTypeBitmaskCondition(mediaTypeBitmask));
            }
            if (filterEmergencyOnly)
            {
                conditions.Add("PS_is_emergency = true");
            }
            return string.Join(" AND ", conditions);
        }

        // A mask from 1 to 15 becomes an OR over every value from 1 to 15 that has all of the
        // mask's bits set; for example mask 5 gives 5, 7, 13 and 15. Any other text, such as "16",
        // is placed as is into a single equality.
        internal static string MediaTypeBitmaskCondition(string mediaTypeBitmask)
        {
            if (int.TryParse(mediaTypeBitmask, out var configuredMask) && configuredMask > 0 && (configuredMask & ~0x0F) == 0)
            {
                var requestedBits = Enumerable.Range(1, 15)
                    .Where(value => (value & configuredMask) == configuredMask)
                    .Select(value => $"MEDIA_TYPE_BITMASK_ID = {value}");
                return "(" + string.Join(" OR ", requestedBits) + ")";
            }

            return $"MEDIA_TYPE_BITMASK_ID = {mediaTypeBitmask}";
        }
    }
}
