using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Data;
using System.Text;
using System.Text.Json;
using ObmeNo.Core.Exceptions;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog.Events;
using Newtonsoft.Json;
using static Dapper.SqlMapper;

namespace ObmeNo.Core.Jobs
{
    /// <summary>
    /// for jobs that fetch CAD incident records and upload them
    /// </summary>
    [DisallowConcurrentExecution]
    public abstract class CADConnectorJob: ConnectorJob
    {
        protected const string LastClosedTimeQueried = "LAST_CLOSED_TIME_QUERIED";
        private AppConnectService _appConnectService;

        protected System.Net.Http.IHttpClientFactory HttpClientFactory;

        protected CADConnectorJob(
          System.Net.Http.IHttpClientFactory httpClientFactory,
          Func<AppDBContext> dbContextFactory,
          AppConnectService appConnectService,
          Serilog.ILogger logger)
          : base(dbContextFactory, logger)
        {
            _appConnectService = appConnectService;
            HttpClientFactory = httpClientFactory;
        }

        protected (int Deduped, int Uploaded, int Failed) LastUploadCounts { get; private set; }

        /// <summary>
        /// Uploads the list of CAD Incidents for the specific connector to the SIPY REST API as a plain JSON file,
        /// tracking each record's status in the connector item log.
        /// </summary>
        /// <param name="records"></param>
        /// <returns>True if all incidents were successfully uploaded, false otherwise.</returns>
        protected async Task<bool> UploadCADIncidentRecords(List<CADIncidentRecord> records)
        {
            // The counts are reset so an early exception leaves no stale values from a previous
            // call.
            LastUploadCounts = (0, 0, 0);
            var configuration = Configuration ?? throw new InvalidOperationException("CAD connector configuration has not been initialized.");
            await using var dbContext = DbContextFactory();

            // Get existing connector item logs for these records
            var existingLogs = dbContext.ConnectorItemLogs
                .Where(x => x.ConnectorId == configuration.Id)
                .ToList();

            // Create logs for records that don't have any
            foreach (var record in records)
            {
                // Several log rows can share a Key, and the newest by CreatedAt decides the
                // record's state.
                var existingLog = existingLogs
                    .Where(x => x.Key == record.SysId)
                    .OrderByDescending(x => x.CreatedAt)
                    .FirstOrDefault();

                // If we already have an entry and it has been uploaded, skip it
                if (existingLog?.UploadedAt is not null)
                {
                    // This can occur if an incident is updated after being uploaded. The caller should filter out
                    // unchanged records before calling this method, but we double-check here just in case.
                    Logger.Verbose("CAD Incident {SysId} has already been uploaded", existingLog.Key);
                    // The record is still passed on in records, and the second pass below counts
                    // it as deduped.
                    continue;
                }

                // If we don't have a log entry for this version of the incident, then we need to create one
                if (existingLog is null)
                {
                    existingLog = new ConnectorItemLog
                    {
                        ConnectorId = configuration.Id,
                        CreatedAt = DateTime.Now,
                        Key = record.SysId!,
                        UploadedAt = null,
                        Status = "Begin uploading",
                        CorrelationKey = record.CorrelationKey
                    };
                    dbContext.ConnectorItemLogs.Add(existingLog);
                }

                // This saves once per record, so every log created before a later failure is
                // already persisted. Because of that, a rerun finds them as not-yet-uploaded rows
                // rather than creating duplicates.
                await dbContext.SaveChangesAsync();
            }

            // These logs are not refreshed when we query again
            foreach (var log in existingLogs)
            {
                // Detaching matters because EF Core's identity resolution would otherwise return
                // these same tracked instances from the query below. Their property values would
                // not be refreshed from the database.
                dbContext.Entry(log).State = EntityState.Detached;
            }

            //Get the updated one from database
            existingLogs = dbContext.ConnectorItemLogs
                .Where(x => x.ConnectorId == configuration.Id)
                .ToList();
            //Update the RelatedSysId if have any CorrelationKey coincidences
            PopulateRelatedSysIdFromCorrelationKey(records, dbContext);

            //Only the incidents that have not been uploaded yet pass on to this upload
            var incidentsToUpload = new List<CADIncidentRecord>();
            int uploadedLogs = 0;
            foreach (var record in records)
            {
                var existingLog = existingLogs
                        .Where(x => x.Key == record.SysId)
                        .OrderByDescending(x => x.CreatedAt)
                        .FirstOrDefault();

                // If this record has already been uploaded to SIPY based on the connector log then we skip it
                if (existingLog is { UploadedAt: not null })
                {
                    uploadedLogs++;
                    continue;
                }

                incidentsToUpload.Add(record);
            }

            try
            {
                // Get the temporary upload URL for the SIPY REST API
                var uploadData = await _appConnectService.GetCadBrokerTempUpload(configuration.Token, "application/json");
                if (uploadData?.URL is null)
                {
                    Logger.Error("Could not get temp upload url for connector {ConnectorName} to upload CAD records",
                        configuration.Name);
                    // A failure leaves every pending log with UploadedAt null, so those records
                    // are retried on the next call.
                    LastUploadCounts = (uploadedLogs, 0, incidentsToUpload.Count);
                    return false;
                }

                // Prepare our data for uploading
                var jsonBuilder = new StringBuilder();
                // This fixed format has no offset and no fractional seconds, so DateTime kind and
                // sub-second precision are not in the output.
                var jsonSettings = new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-ddTHH:mm:ss"
                };
                var useEarliestNoteReceivedTime = ShouldUseEarliestNoteReceivedTime();
                foreach (var record in incidentsToUpload)
                {
                    var json = SerializeCadRecord(record, jsonSettings, useEarliestNoteReceivedTime);
                    // One JSON object per line (JSON lines), even though the content type sent is
                    // application/json.
                    jsonBuilder.AppendLine(json);
                }

                // Upload the JSON file to SIPY
                using var httpClient = HttpClientFactory.CreateClient("CADUpload");
                using var request = new HttpRequestMessage(HttpMethod.Put, uploadData.URL);
                var jsonString = jsonBuilder.ToString();
                request.Content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(jsonString));
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                var response = await httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Error("Failed to upload CAD Records file for {ConnectorName}. Status code: {status}",
                        configuration.Name, response.StatusCode);
                    LastUploadCounts = (uploadedLogs, 0, incidentsToUpload.Count);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to upload CAD Records file for {ConnectorName}.",
                    configuration.Name);
                LastUploadCounts = (uploadedLogs, 0, incidentsToUpload.Count);
                return false;
            }

            // Update the connector log to indicate that we have uploaded the incident
            var uploadedIncidents = 0;
            try
            {
                // This loops over all records, but only logs still lacking UploadedAt are marked.
                // After a successful PUT those are exactly the ones that were uploaded.
                foreach (var record in records)
                {
                    var existingLog = existingLogs
                        .Where(x => x.Key == record.SysId)
                        .OrderByDescending(x => x.CreatedAt)
                        .FirstOrDefault();

                    // Do not update the log message if there was already an uploaded message there
                    if (existingLog != null && existingLog.UploadedAt == null)
                    {
                        existingLog.UploadedAt = DateTime.Now;
                        existingLog.Status = "Uploaded";
                        uploadedIncidents++;
                    }
                }
                await dbContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // A failure here is only logged and the method still returns true. The file was
                // sent but the logs stay unmarked, so those records are uploaded again on the next
                // run.
                Logger.Error(ex, "Error while updating the item log status");
            }

            // Uploaded counts records sent in the file, not log rows marked, so it can differ from
            // uploadedIncidents.
            LastUploadCounts = (uploadedLogs, incidentsToUpload.Count, 0);
            Logger.Verbose("Uploaded {UploadedIncidents} CAD Records", uploadedIncidents);
            return true;
        }

        private bool ShouldUseEarliestNoteReceivedTime()
        {
            // Off unless the job data holds a non-blank value that Utils.ConvertToBool accepts as
            // true.
            return CurrentJobDataMap != null &&
                   CurrentJobDataMap.TryGetString("cad_received_at_from_earliest_note", out var configuredValue) &&
                   !string.IsNullOrWhiteSpace(configuredValue) &&
                   Core.Utils.Utils.ConvertToBool(configuredValue);
        }

        /// <summary>
        /// CallReceivedTime is swapped in only for serialization. The finally block restores it
        /// even if serialization throws, so the caller's record is unchanged.
        /// </summary>
        private static string SerializeCadRecord(CADIncidentRecord record, JsonSerializerSettings jsonSettings, bool useEarliestNoteReceivedTime)
        {
            var originalReceivedTime = record.CallReceivedTime;

            if (useEarliestNoteReceivedTime)
            {
                var earliestNoteTimestamp = FindEarliestUsableNoteTimestamp(record);
                if (earliestNoteTimestamp.HasValue)
                {
                    record.CallReceivedTime = earliestNoteTimestamp.Value;
                }
            }

            try
            {
                return JsonConvert.SerializeObject(record, jsonSettings);
            }
            finally
            {
                record.CallReceivedTime = originalReceivedTime;
            }
        }

        private static DateTime? FindEarliestUsableNoteTimestamp(CADIncidentRecord record)
        {
            DateTime? earliestNoteTimestamp = null;

            foreach (var note in record.Notes)
            {
                // Notes with no time or DateTime.MinValue are ignored. If no note qualifies, null
                // is returned and the received time is left as it was.
                if (note.NoteAt is not { } noteTimestamp || noteTimestamp == DateTime.MinValue)
                {
                    continue;
                }

                if (earliestNoteTimestamp is null || noteTimestamp < earliestNoteTimestamp.Value)
                {
                    earliestNoteTimestamp = noteTimestamp;
                }
            }

            return earliestNoteTimestamp;
        }

        /// <summary>
        /// Filters the incidents by the configured positions, uploads them and records the run results.
        /// </summary>
        /// <param name="incidents"></param>
        /// <param name="lastRunData"></param>
        /// <param name="thisRunData"></param>
        /// <param name="recordsRead"></param>
        /// <returns></returns>
        protected async Task<ConnectorRunResults> DoPlainUpload(
            IEnumerable<CADIncidentRecord> incidents,
            Dictionary<string, object> lastRunData,
            IEnumerable<KeyValuePair<string, object>>? thisRunData = null,
            int? recordsRead = null)
        {
            var results = new ConnectorRunResults();

            if (thisRunData != null)
            {
                foreach (var (key, value) in thisRunData)
                {
                    results.Data[key] = value;
                }
            }

            var allIncidents = incidents.ToList();

            // Position allowlist. The read window below is anchored on the newest closed time of all the records
            // this pass read, not only on the records kept.
            var filteredIncidents = allIncidents;
            var includedPositions = PositionInclusionFilter.FromJobData(CurrentJobDataMap);
            if (includedPositions.Count > 0)
            {
                filteredIncidents = allIncidents
                    .Where(r => PositionInclusionFilter.ShouldInclude(r.CallPosition, includedPositions))
                    .ToList();
                Logger.Information("Position inclusion filter retained {Retained} of {Total} CAD incidents; skipped {Skipped}",
                    filteredIncidents.Count, allIncidents.Count, allIncidents.Count - filteredIncidents.Count);
            }

            DateTime? newLastClosedTime = null;
            Logger.Information("Processing {count} incidents", filteredIncidents.Count);
            var uploadSucceeded = false;

            LastUploadCounts = (0, 0, 0);
            if (filteredIncidents.Any())
            {
                var isUploaded = await UploadCADIncidentRecords(filteredIncidents);
                uploadSucceeded = isUploaded;

                foreach (var record in filteredIncidents)
                {
                    results.ProcessedRecords.Add(new ConnectorProcessedRecord
                    {
                        Id = record.SysId,
                        ProcessedAt = DateTime.Now,
                        Status = isUploaded ? ConnectorProcessedRecord.RecordStatus.Uploaded : ConnectorProcessedRecord.RecordStatus.Failed
                    });
                }
            }

            // Pipeline counts are recorded only when the caller reports how many records were read.
            if (recordsRead.HasValue)
            {
                var read = recordsRead.Value;
                var (deduped, uploaded, failed) = LastUploadCounts;

                // If fewer records were read than were handed to upload, the counts would be wrong, so none are
                // recorded for this run.
                var filteredOut = read - allIncidents.Count;
                if (filteredOut < 0)
                {
                    Logger.Warning(
                        "Pipeline counts for {ConnectorName} report {Read} records read but {Handed} were handed to upload, so no counts are recorded for this run",
                        Configuration?.Name, read, allIncidents.Count);
                }
                else
                {
                    results.PipelineCounts = new ConnectorPipelineCounts
                    {
                        RecordsRead = read,

                        // Records read but not handed to upload, plus those removed by the position allowlist.
                        RecordsFilteredOut = filteredOut + (allIncidents.Count - filteredIncidents.Count),
                        RecordsDeduped = deduped,
                        RecordsUploaded = uploaded,
                        RecordsFailed = failed
                    };
                }
            }

            // True only when an allowlist is set, records were read, and every one was rejected,
            // so nothing reached upload even though the pass was not empty.
            var skippedByIncludedPositions = includedPositions.Count > 0
                && allIncidents.Count > 0
                && filteredIncidents.Count == 0;

            // Advance the high-water mark when the upload succeeded, or when every record read was skipped by the
            // position allowlist, so the job does not stay on the same closed records from one run to the next.
            if (uploadSucceeded || skippedByIncludedPositions)
            {
                newLastClosedTime = NewestClosedTime(allIncidents);
            }

            if (newLastClosedTime.HasValue)
            {
                results.Data[LastClosedTimeQueried] = newLastClosedTime.Value;
            }
            else if (lastRunData.ContainsKey(LastClosedTimeQueried))
            {
                // Keeps the earlier mark when this run produced none. The cast assumes the stored
                // value is a boxed DateTime.
                results.Data[LastClosedTimeQueried] = (DateTime)lastRunData[LastClosedTimeQueried];
            }

            return results;
        }

        /// <summary>
        /// Newest ClosedAt across the incidents this connector read. Records without a ClosedAt are skipped.
        /// </summary>
        private static DateTime? NewestClosedTime(IEnumerable<CADIncidentRecord> incidents)
        {
            DateTime? newestClosedTime = null;

            foreach (var record in incidents)
            {
                // The first record always seeds the result, even when its ClosedAt is null, so a
                // null first record is replaced by the next non-null ClosedAt. A later null never
                // overwrites a found value. Example: nulls and 10:00, 09:00 give 10:00; an
                // all-null list gives null.
                if (newestClosedTime is null || (record.ClosedAt is not null && newestClosedTime.Value < record.ClosedAt.Value))
                {
                    newestClosedTime = record.ClosedAt;
                }
            }

            return newestClosedTime;
        }

        /// <summary>
        /// Logs the query parameters and timeout and re-throws the query exception.
        /// </summary>
        /// <typeparam name="T">Type of records being queried for.</typeparam>
        /// <param name="connection">SQL connection.</param>
        /// <param name="query">SQL Query.</param>
        /// <param name="parameters">Query parameters.</param>
        /// <param name="commandTimeout">Command timeout (seconds).</param>
        /// <param name="logFail">Log level to use on failures.  Failures are still raised as an exception.</param>
        protected async Task<IEnumerable<T>> LoggedQuery<T>(IDbConnection connection, string query, object? parameters = null, int? commandTimeout = null, LogEventLevel logFail = LogEventLevel.Error)
        {
            var typeSpec = typeof(T).ToString();

            Logger.Verbose("Using {@Parameters} and timeout {Timeout} to find {Type} records using query: {Query}",
                parameters, commandTimeout == null ? "(default)" : commandTimeout.ToString(), typeSpec, query);

            try
            {
                var rows = await connection.QueryAsync<T>(query, parameters, commandTimeout: commandTimeout);
                // Count() on the Dapper result enumerates it. With the default buffered query this
                // is an in-memory list.
                Logger.Verbose("Found {Count} {Type} records", rows.Count(), typeSpec);
                return rows;
            }
            catch (Exception e)
            {
                Logger.Write(logFail, e, "Failed to get {Type} records", typeSpec);
                // The exception is rethrown unchanged after logging at the level the caller chose.
                throw;
            }
        }

        /// <summary>
        /// <see cref="LoggedQuery{T}"/> over a long id list, bound to the list parameter
        /// <paramref name="paramName"/>. SQL Server accepts at most 2100 parameters per command, so
        /// the ids are sent in batches of 2000 and the rows of all batches are returned together.
        /// </summary>
        protected async Task<List<T>> QueryByIdChunks<T>(IDbConnection connection, string query, string paramName, IEnumerable<string> ids, int? commandTimeout = null, LogEventLevel logFail = LogEventLevel.Error)
        {
            var results = new List<T>();
            foreach (var chunk in ids.Chunk(2000))
            {
                var parameters = new Dapper.DynamicParameters();
                parameters.Add(paramName, chunk);
                results.AddRange(await LoggedQuery<T>(connection, query, parameters, commandTimeout, logFail));
            }
            return results;
        }

        /// <summary>
        /// This method fills the field relatedSysId in the incident data with the SysId of an
        /// earlier logged record that has the same correlationKey and a different SysId
        /// </summary>
        /// <param name="records">List of incidents </param>
        protected void PopulateRelatedSysIdFromCorrelationKey(List<CADIncidentRecord> records, AppDBContext dbContext)
        {
            // Records that already have a RelatedSysId, or that lack a CorrelationKey, are left
            // untouched.
            var recordsWithoutRelatedSysId = records.Where(r => r.RelatedSysId == null && !string.IsNullOrEmpty(r.CorrelationKey)).ToList();

            if (!recordsWithoutRelatedSysId.Any())
                return;

            // Get all correlation keys we need to look up
            var correlationKeys = recordsWithoutRelatedSysId
                .Select(r => r.CorrelationKey)
                .Distinct()
                .ToList();

            // Get all SysIds from the current records to exclude them from lookup
            var currentSysIds = records
                .Where(r => r.SysId != null)
                .Select(r => r.SysId)
                .ToHashSet();

            // Only logs from other SysIds count, so a record is never related to itself or to
            // another record in this batch. This runs after the per-record logs are saved, and
            // those logs are excluded by the same SysId check.
            var oldLogs = dbContext.ConnectorItemLogs.Where(x => x.ConnectorId == Configuration.Id
                    && x.CorrelationKey != null
                    && correlationKeys.Contains(x.CorrelationKey)
                    && !currentSysIds.Contains(x.Key))
                    .OrderBy(x => x.CreatedAt)
                    .ToList();

            // Group by CorrelationKey and take the earliest logged SysId for each key
            var latestSysIdByCorrelationKey = oldLogs
                .GroupBy(x => x.CorrelationKey)
                .ToDictionary(
                    g => g.Key!,
                    g => g.OrderBy(x => x.CreatedAt).First().Key);

            // Now set RelatedSysId for records using the lookup dictionary
            foreach (var record in recordsWithoutRelatedSysId)
            {
                if (latestSysIdByCorrelationKey.TryGetValue(record.CorrelationKey!, out var latestSysId))
                {
                    record.RelatedSysId = latestSysId;
                    Logger.Verbose("Set RelatedSysId {RelatedSysId} for incident {SysId} via CorrelationKey {CorrelationKey}",
                        latestSysId, record.SysId, record.CorrelationKey);
                }
            }
        }
    }
}
