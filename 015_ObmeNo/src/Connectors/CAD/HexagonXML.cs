/*
 * Collects CAD incident records from XML files in a configured directory and uploads them as a
 * scheduled Quartz job. DoWork first picks files whose last-write time falls inside a look-back
 * window and loads each one. It then hands the document to CadRecordsFromXml, which sends
 * custom-report files to CustomReportRecordsFromXml (one record per result row) and all others to
 * CadRecordFromXml (at most one record per file). Rows can be held back when require_closed is
 * set, and duplicates by SysId are dropped before DoPlainUpload runs. A SysId-to-file map built
 * while reading then decides which files may be deleted after upload, and the directory connection
 * is released last.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.Data;
using Quartz;
using System.Net.Http;
using System.Xml.Linq;
using ObmeNo.Models.CAD;
using System.Globalization;

namespace ObmeNo.Connectors.CAD
{
    /// <summary>
    /// Quartz keeps two runs of the same job definition from overlapping, so one run cannot delete
    /// files another is still reading. The ConnectorVariable attributes declare the settings that
    /// DoWork reads from the job data map.
    /// </summary>
    [DisallowConcurrentExecution]
    [Connector("1.0.5", "HEXAGON_XML")]
    [ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*")]
    [ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security")]
    [ConnectorVariable("username", false, typeof(string), "Username (when not using integrated security)")]
    [ConnectorVariable("password", true, typeof(string), "Password (when not using integrated security)")]
    [ConnectorVariable("time_back", false, typeof(string), "Time back to query ([days.]hh:mm) (default 01:00, 1 hour)", Scope = VariableScope.Both)]
    [ConnectorVariable("delete_once_uploaded", false, typeof(bool), "Delete files after successfully uploading their data", Scope = VariableScope.Both)]
    [ConnectorVariable("require_closed", false, typeof(bool), "Only upload incidents that have a close time", DefaultValue = "false", Scope = VariableScope.Both)]
    [ConnectorVariable("use_first_common_event_call", false, typeof(bool), "Use first common event call for call taker and position", DefaultValue = "false", Scope = VariableScope.Both)]
    public class HexagonXML : CADConnectorJob
    {
        /// <summary>
        /// Look-back window of one hour, used when time_back is missing or fails TimeSpan.TryParse.
        /// </summary>
        readonly TimeSpan DefaultTimeBack = new TimeSpan(1, 0, 0);
        public HexagonXML(IHttpClientFactory httpClientFactory, Serilog.ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {

        }

        /// <summary>
        /// Runs one collection pass and returns the upload results, or an empty ConnectorRunResults
        /// when the directory parameter check or the directory connection fails. The order of steps
        /// matters: the window comes from a single UtcNow, then files are read and filtered, then
        /// the upload runs. Held counts are reported and files deleted only after that, because
        /// both depend on the upload's per-record statuses.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running Hexagon XML CAD connector");

            if (!QuartzUtils.CheckParams(Logger, context, "directory"))
            {
                return new ConnectorRunResults();
            }

            // Compute effective params
            string? timeBackStr = QuartzUtils.TrimmedParam(context, "time_back");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A value such as "1.02:30" yields 1 day 2 h 30 min, so with now at 12:00 UTC the
            // window starts at 09:30 UTC the previous day. A missing or unparseable value falls
            // back to DefaultTimeBack.
            TimeSpan timeBack = timeBackStr != null && TimeSpan.TryParse(timeBackStr, out var parsedValue) ? parsedValue : DefaultTimeBack;
            Config config = new Config
            {
                Directory = QuartzUtils.TrimmedParam(context, "directory")!,
                TimeBegin = now.Subtract(timeBack),
                TimeEnd = now
            };

            // Try to access/authenticate as/to directory
            ConnectToSharedFolder? connection;
            try
            {
                // A null connection is allowed and only means nothing is disposed at the end. An
                // exception here ends the run before any file is read, so nothing is uploaded or
                // deleted.
                connection = DirectoryAuthenticationUtils.MaybeConnect(Logger, config.Directory, QuartzUtils.IsConnectorParameterTrue(context, "use_integrated_security"), QuartzUtils.TrimmedParam(context, "username"), QuartzUtils.TrimmedParam(context, "password"));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to access directory");
                return new ConnectorRunResults();
            }

            List<CADIncidentRecord> cadIncidentData = new List<CADIncidentRecord>();
            // Maps each accepted SysId to the file it was read from. It serves as the duplicate
            // check during reading and as the source of per-file counts in the delete step.
            var pathsById = new Dictionary<string, string>();

            bool requireClosed = ConnectorVariableValue.IsTrue(context.MergedJobDataMap["require_closed"]?.ToString());

            bool useFirstCommonEventCall = ConnectorVariableValue.IsTrue(context.MergedJobDataMap["use_first_common_event_call"]?.ToString());

            // Files and SysIds of incidents held back because they are not confirmed closed
            var heldPaths = new HashSet<string>();
            var heldSysIds = new HashSet<string>();
            // Counts held rows, not distinct SysIds, so one SysId held in two files adds two.
            int heldCount = 0;
            foreach (string file in Directory.EnumerateFiles(config.Directory, "*.xml"))
            {
                // The time of last modification
                var lastWrite = new DateTimeOffset(File.GetLastWriteTime(file));
                // File.GetLastWriteTime returns local time and the DateTimeOffset takes the local
                // offset, so the comparison with the UTC bounds is by instant. Both ends are
                // inclusive, and files outside the window are skipped without being opened.
                if (config.TimeBegin <= lastWrite && lastWrite <= config.TimeEnd)
                {
                    XDocument xmlDoc;
                    try
                    {
                        // A file that fails to load is logged and skipped. It never enters
                        // pathsById, so it is never deleted.
                        xmlDoc = XDocument.Load(file);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Failed to load {File} as XML", file);
                        continue;
                    }
                    // Computed once per file. It is false for custom-report files and for files
                    // whose AEVEN/IS_OPEN is anything other than "T", so for those files holding
                    // depends only on the close time.
                    bool wasOpen = xmlDoc.Root != null && !IsIfcaddexCustomReport(xmlDoc.Root) && XmlUtils.Value(xmlDoc.Root, "AEVEN", "IS_OPEN") == "T";
                    foreach (var p in CadRecordsFromXml(xmlDoc, file, useFirstCommonEventCall))
                    {
                        // With require_closed on, a row is held when its file is flagged open or
                        // its ClosedAt is null or DateTime.MinValue. A held row marks its whole
                        // file, which later blocks deletion of that file even if other rows in it
                        // were uploaded.
                        if (requireClosed && (wasOpen || p.ClosedAt == null || p.ClosedAt == DateTime.MinValue))
                        {
                            heldPaths.Add(file);
                            heldCount++;
                            if (p.SysId != null)
                            {
                                heldSysIds.Add(p.SysId);
                            }
                            continue;
                        }
                        if (p.SysId != null)
                        {
                            // The first file enumerated with a given SysId wins and later copies
                            // are skipped. The skipped copy's file is not recorded, so a file
                            // whose rows are all duplicates never appears in pathCounts and is not
                            // deleted.
                            if (pathsById.ContainsKey(p.SysId))
                            {
                                Logger.Verbose("discarding duplicate incident with SysId {SysId}", p.SysId);
                                continue;
                            }
                            pathsById.Add(p.SysId, file);
                            cadIncidentData.Add(p);
                        }
                    }
                }
            }
            Logger.Verbose("Have {Count} incidents before dropping duplicates and incidents with no SysId", cadIncidentData.Count);
            cadIncidentData = cadIncidentData.Where(incident => !string.IsNullOrWhiteSpace(incident.SysId)).DistinctBy(incident => incident.SysId).ToList();
            Logger.Verbose("After filtering, have {Count} incidents", cadIncidentData.Count);
            // The upload's ProcessedRecords are tied back to files below by comparing each
            // record's Id with the SysId keys in pathsById and heldSysIds.
            ConnectorRunResults uploadResult = await DoPlainUpload(cadIncidentData, lastRunData);

            if (heldCount > 0)
            {
                // Held SysIds that also have a successfully uploaded closed copy in this run
                var deliveredClosedSysIds = uploadResult.ProcessedRecords.Where(record => record.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS && record.Id != null && heldSysIds.Contains(record.Id)).Select(record => record.Id!).ToHashSet();
                var outstandingSysIds = heldSysIds.Except(deliveredClosedSysIds).ToArray();
                // At most 20 outstanding SysIds are logged, which keeps the message bounded. Files
                // with held rows are not deleted by this job, so a later re-export inside
                // time_back can be read again.
                Logger.Warning("Retained {HeldCount} Hexagon XML rows marked open or without a usable close time; {DeliveredClosedCopyCount} distinct SysIds have successfully delivered closed copies; {OutstandingHeldIdCount} distinct SysIds have no successful closed copy in this run. Sample SysIds {SysIds} (up to 20). Completed incidents must be exported again within time_back for rediscovery", heldCount, deliveredClosedSysIds.Count, outstandingSysIds.Length, outstandingSysIds.Take(20).ToArray());
            }

            if (QuartzUtils.IsConnectorParameterTrue(context, "delete_once_uploaded"))
            {
                // Delete a file only when every record read from it was uploaded successfully
                // and none of its records were held back.
                var pathCounts = pathsById
                .Values
                .GroupBy(path => path)
                .ToDictionary(g => g.Key, g => g.Count());
                // Counts successful upload results per file by looking up each returned Id in
                // pathsById. Ids that were not read in this run are ignored.
                var successCounts = uploadResult.ProcessedRecords
                .Where(p => p.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS && p.Id != null && pathsById.ContainsKey(p.Id))
                .GroupBy(p => pathsById[p.Id!])
                .ToDictionary(g => g.Key, g => g.Count());

                foreach ((var path, var count) in pathCounts) // file path -> number of records id mapped to it
                {
                    // GetValueOrDefault yields 0 for a file with no successes, which can never
                    // equal its count of at least 1, so such files remain.
                    if (!heldPaths.Contains(path) && successCounts.GetValueOrDefault(path) == count)
                    {
                        File.Delete(path);
                    }
                }
            }
            // The connection is released only after the delete step, so the directory is still
            // reachable while files are deleted.
            if (connection != null)
            {
                connection.Dispose();
            }
            return uploadResult;
        }

        /// <summary>
        /// Returns every row record from a custom report. For the plain format it returns a
        /// one-element list, or an empty list when CadRecordFromXml yields null.
        /// </summary>
        List<CADIncidentRecord> CadRecordsFromXml(XDocument doc, string file, bool useFirstCommonEventCall)
        {
            var result = new List<CADIncidentRecord>();
            XElement? root = doc.Root;
            if (root == null)
            {
                Logger.Warning("Skipping malformed XML: {File}", file);
                return result;
            }
            if (IsIfcaddexCustomReport(root))
            {
                return CustomReportRecordsFromXml(root, file);
            }
            if (CadRecordFromXml(doc, useFirstCommonEventCall) is CADIncidentRecord record)
            {
                result.Add(record);
            }
            return result;
        }

        /// <summary>
        /// Both the local name and the exact namespace must match. A root with the same local name
        /// in another namespace goes through the plain-format path.
        /// </summary>
        static bool IsIfcaddexCustomReport(XElement root)
        {
            return root.Name.LocalName == "IFCADCustomReport" && root.Name.NamespaceName == "http://intergraph.com/IFCADDEX/CUSTOM/2013/01";
        }

        /// <summary>
        /// Produces at most one record per Results/Row. Within a row, the EVENT children of the
        /// CAD_EVENT element are snapshots in document order. The last snapshot supplies the
        /// incident fields, while the correlation key comes from the latest snapshot that has an
        /// EID. Rows missing num_1 or an EID in every snapshot are skipped.
        /// </summary>
        List<CADIncidentRecord> CustomReportRecordsFromXml(XElement root, string file)
        {
            var incidents = new List<CADIncidentRecord>();
            // Body is looked up directly by its empty-namespace name rather than through XmlUtils,
            // so a Body in the report namespace does not match and the file yields nothing.
            var bodyEmptyNamespace = root.Element(XName.Get("Body", ""));
            if (bodyEmptyNamespace == null)
            {
                Logger.Verbose("Skipping IFCADDEX file with no empty-namespace Body element: {File}", file);
                return incidents;
            }
            var resultsElement = XmlUtils.Element(bodyEmptyNamespace, "Results");
            // A missing Results element and a Results element with no Row children both end up as
            // an empty list.
            var resultRows = (resultsElement == null ? null : resultsElement.Elements(XName.Get("Row")).ToList()) ?? new();
            if (resultRows.Count == 0)
            {
                Logger.Verbose("IFCADDEX file matched custom-report root but produced no Results/Row: {File}", file);
                return incidents;
            }
            foreach (var resultRow in resultRows)
            {
                var caEventElement = XmlUtils.Element(resultRow, "cad_event", "CAD_EVENT");
                if (caEventElement == null)
                {
                    Logger.Verbose("Skipping Row with no cad_event/CAD_EVENT in {File}", file);
                    continue;
                }
                // Snapshots are the EVENT children nested under an EVENT element. If that element
                // is missing, the list is empty and lastEvent is null.
                var eventSnapshots = XmlUtils.Element(caEventElement, "EVENT")?.Elements(XName.Get("EVENT"))?.ToList() ?? new();
                var lastEvent = eventSnapshots.LastOrDefault();
                string? sysId = XmlUtils.Value(resultRow, "num_1");
                // Searches the snapshots from last to first. Example: with three snapshots whose
                // EIDs are A, B and missing, the key is B, while the other fields still come from
                // the third snapshot.
                string? correlationKey = eventSnapshots.AsEnumerable().Reverse().Select(eventSnapshot => XmlUtils.Value(eventSnapshot, "EID")).FirstOrDefault(v => v != null);
                if (correlationKey == null || sysId == null)
                {
                    Logger.Verbose("Skipping Row with no num_1 (row-level) or EID (any snapshot) in {File}", file);
                    continue;
                }
                var additional = new Dictionary<string, string>();
                // Only a non-blank DGROUP is kept, and AdditionalIncidentFields stays null when
                // nothing was added.
                string? dispatchGroup = XmlUtils.Value(lastEvent, "DGROUP");
                if (!string.IsNullOrWhiteSpace(dispatchGroup))
                {
                    additional["dispatchGroup"] = dispatchGroup!;
                }
                // SysId and Number both take the row's num_1, and CallReceivedTime and
                // IncidentDate both come from CDTS_RECIEVE. Every timestamp here uses the 14-digit
                // parser.
                CADIncidentRecord record = new CADIncidentRecord
                {
                    SysId = sysId,
                    Number = sysId,
                    CorrelationKey = correlationKey,
                    Metadata = correlationKey,
                    Agency = XmlUtils.Value(lastEvent, "AG_ID"),
                    AgencyType = XmlUtils.Value(lastEvent, "AGENCY_TYPE"),
                    IncidentType = XmlUtils.Value(lastEvent, "TYCOD"),
                    Priority = XmlUtils.Value(lastEvent, "PRIORITY"),
                    Disposition = XmlUtils.Value(lastEvent, "DISPO"),
                    CaseNumber = XmlUtils.Value(lastEvent, "CASE_NUM"),
                    Location = XmlUtils.Value(lastEvent, "ELOCATION"),
                    Latitude = XmlUtils.Value(lastEvent, "LATITUDE"),
                    Longitude = XmlUtils.Value(lastEvent, "LONGITUDE"),
                    CallerName = XmlUtils.Value(lastEvent, "CLNAME"),
                    CallerNumber = XmlUtils.Value(lastEvent, "CLRNUM"),
                    CallSource = XmlUtils.Value(lastEvent, "CALL_SOUR"),
                    CallPosition = XmlUtils.Value(lastEvent, "CTERM"),
                    CallTakerId = XmlUtils.Value(lastEvent, "EMPID"),
                    CallTakerName = XmlUtils.Value(lastEvent, "CPERS_NAME"),
                    CallReceivedTime = ParseIfcaddexDateTime(XmlUtils.Value(lastEvent, "CDTS_RECIEVE")),
                    CallPickupTime = ParseIfcaddexDateTime(XmlUtils.Value(lastEvent, "CDTS_PICKUP")),
                    ClosedAt = ParseIfcaddexDateTime(XmlUtils.Value(lastEvent, "CDTS_END")),
                    IncidentDate = ParseIfcaddexDateTime(XmlUtils.Value(lastEvent, "CDTS_RECIEVE")),
                    AdditionalIncidentFields = additional.Count > 0 ? additional : null,
                    RelatedSysId = null,
                    AdditionalContext = null,
                    CallHangupTime = null,
                    DispatchQueueAt = null,
                    InitialIncidentType = null,
                    RadioChannel = null,
                    ResponseArea = null,
                    LocationName = null,
                    StreetNumber = null,
                    StreetName = null,
                    Apartment = null,
                    Building = null,
                    Floor = null,
                    City = null,
                    Municipality = null,
                    State = null,
                    Zip = null,
                    Subdivision = null,
                    CrossStreet1 = null,
                    CrossStreet2 = null,
                    MapPage = null,
                    County = null
                };

                // Each UNIT child becomes one responder tied to the correlation key, with
                // CPERS_EMPID filling both PersonnelId and ResponderId. Unlike the plain format,
                // units are not merged by name.
                if (XmlUtils.Element(caEventElement, "UNIT") is XElement unitsElement)
                {
                    foreach (var unit in unitsElement.Elements(XName.Get("UNIT")))
                    {
                        var personnelId = XmlUtils.Value(unit, "CPERS_EMPID");
                        record.Responders.Add(new CADIncidentResponder
                        {
                            IncidentId = correlationKey,
                            PersonnelId = personnelId,
                            ResponderId = personnelId,
                            UnitName = XmlUtils.Value(unit, "UNID"),
                            DispatchedBy = XmlUtils.Value(unit, "CPERS_DISP"),
                            DispatchedAt = ParseIfcaddexDateTime(XmlUtils.Value(unit, "CDTS_DISP")),
                            EnrouteAt = ParseIfcaddexDateTime(XmlUtils.Value(unit, "CDTS_ENRT")),
                            ArrivedAt = ParseIfcaddexDateTime(XmlUtils.Value(unit, "CDTS_ATSC")),
                            ClearedAt = ParseIfcaddexDateTime(XmlUtils.Value(unit, "CDTS_CLEAR"))
                        });
                    }
                }

                // Each COMMENT child becomes one note, also tied to the row's correlation key.
                if (XmlUtils.Element(caEventElement, "COMMENT") is XElement commentsElement)
                {
                    foreach (var comment in commentsElement.Elements(XName.Get("COMMENT")))
                    {
                        record.Notes.Add(new CADIncidentRecordNote
                        {
                            IncidentId = correlationKey,
                            Note = XmlUtils.Value(comment, "COMM"),
                            NoteAt = ParseIfcaddexDateTime(XmlUtils.Value(comment, "CDTS")),
                            NoteBy = XmlUtils.Value(comment, "CPERS"),
                            NoteId = XmlUtils.Value(comment, "ID")
                        });
                    }
                }

                incidents.Add(record);
            }
            return incidents;
        }

        /// <summary>
        /// Builds at most one record from a plain-format document. The SysId comes from AEVEN/NUM_1
        /// and the correlation key from EVENT/EID, and null is returned if either is missing. Call
        /// taker and position are chosen in layers: the AEVEN creator, then the earliest event
        /// comment, then optionally the first common event call. Unit history and event comments
        /// are attached after that.
        /// </summary>
        CADIncidentRecord? CadRecordFromXml(XDocument doc, bool useFirstCommonEventCall)
        {
            XElement? root = doc.Root;
            if (root == null)
            {
                Logger.Warning("Skipping malformed XML");
                return null;
            }
            string? correlationKey = XmlUtils.Value(root, "EVENT", "EID");
            string? sysId = XmlUtils.Value(root, "AEVEN", "NUM_1");
            if (correlationKey == null || sysId == null)
            {
                Logger.Verbose("Skipping XML with no EID or NUM_1");
                return null;
            }
            string effectiveSysId = sysId;

            // AEVEN values are preferred, and the EVCOM_LIST/EVCOM path is the fallback for each
            // type part separately.
            string? primaryIncidentType = XmlUtils.Value(root, "AEVEN", "TYCOD") ?? XmlUtils.Value(root, "EVCOM_LIST", "EVCOM", "TYCOD");
            string? subIncidentType = XmlUtils.Value(root, "AEVEN", "SUB_TYCOD") ?? XmlUtils.Value(root, "EVCOM_LIST", "EVCOM", "SUB_TYCOD");
            // This value fills CallReceivedTime and CallPickupTime, while the record's
            // IncidentDate comes from AD_TS instead.
            DateTime? incidentDate = ParseDateTime(XmlUtils.Value(root, "AEVEN", "SDTS_TIMESTAMP", "SDTS_DATETIME") ?? XmlUtils.Value(root, "EVENT", "CDTS_TIMESTAMP", "CDTS_DATETIME"));

            // Call position: the creating terminal, else the terminal of the earliest event comment
            string? callPositionFromAeven = XmlUtils.Value(root, "AEVEN", "CREATE_TERM");
            if (callPositionFromAeven == null)
            {
                var eventCommentsList = XmlUtils.Element(root, "EVCOM_LIST");
                if (eventCommentsList != null)
                {
                    // Entries are ordered by their CDTS text, not by a parsed time. Entries
                    // without CDTS have null keys, which the default string comparer puts first.
                    var earliestCommentEntry = eventCommentsList.Elements(XName.Get("EVCOM"))
                    .OrderBy(e => XmlUtils.Value(e, "CDTS")).FirstOrDefault();
                    callPositionFromAeven = XmlUtils.Value(earliestCommentEntry, "CTERM");
                }
            }
            var createEmployeeRef = XmlUtils.Element(root, "AEVEN", "CREATE_PERS_EMPLOYEEREF");
            string? callTakerIDFromAeven = XmlUtils.Value(createEmployeeRef, "CREATE_PERS_USR_ID");
            string? callTakerNameFromAeven = XmlUtils.Value(createEmployeeRef, "CREATE_PERS_LAST") + ", " + XmlUtils.Value(createEmployeeRef, "CREATE_PERS_FIRST");
            // Only when the creator has no user id are both the id and the name replaced from the
            // earliest event comment's employee reference.
            if (callTakerIDFromAeven == null)
            {
                var eventCommentsList = XmlUtils.Element(root, "EVCOM_LIST");
                if (eventCommentsList != null)
                {
                    var earliestCommentEntry = eventCommentsList.Elements(XName.Get("EVCOM"))
                    .OrderBy(e => XmlUtils.Value(e, "CDTS"))
                    .FirstOrDefault();
                    var commReference = XmlUtils.Element(earliestCommentEntry, "CPERS_EMPLOYEEREF");
                    callTakerIDFromAeven = XmlUtils.Value(commReference, "CPERS_USR_ID");
                    callTakerNameFromAeven = XmlUtils.Value(commReference, "CPERS_LAST") + ", " + XmlUtils.Value(commReference, "CPERS_FIRST");
                }
            }

            // When enabled and the chosen call carries a user id, that call overrides the id, name
            // and position together. Without a user id, all earlier choices stay.
            if (useFirstCommonEventCall)
            {
                var firstCommonEventCall = SelectFirstCommonEventCall(root);
                var callbackReference = XmlUtils.Element(firstCommonEventCall, "CPERS_EMPLOYEEREF");
                var callackUserID = XmlUtils.Value(callbackReference, "CPERS_USR_ID");
                if (callackUserID != null)
                {
                    callTakerIDFromAeven = callackUserID;
                    var firstName = XmlUtils.Value(callbackReference, "CPERS_FIRST");
                    var lastName = XmlUtils.Value(callbackReference, "CPERS_LAST");
                    // Joins only the parts that are present: last "L" and first "F" give "L, F",
                    // last alone gives "L", and both missing gives null.
                    callTakerNameFromAeven = (firstName == null && lastName == null) ? null : string.Join(", ", new[] { lastName, firstName }.Where(name => name != null));
                    callPositionFromAeven = XmlUtils.Value(firstCommonEventCall, "CTERM");
                }
            }

            // IncidentType example: primary "FIRE" with sub "STRUCT" gives "FIRE-STRUCT", and with
            // no sub type the primary is used alone. ClosedAt prefers the EVENT close timestamp
            // over the AEVEN one. Caller fields come from the
            // COMMON_EVENT_CALL_LIST/COMMON_EVENT_CALL path.
            var incidentRecord = new CADIncidentRecord
            {
                SysId = effectiveSysId,
                CorrelationKey = correlationKey,
                Agency = XmlUtils.Value(root, "AEVEN", "AG_ID"),
                CallPickupTime = incidentDate,
                CallPosition = callPositionFromAeven,
                CallReceivedTime = incidentDate,
                CallSource = XmlUtils.Value(root, "COMMON_EVENT_CALL_LIST", "COMMON_EVENT_CALL", "CALL_SOUR"),
                CallTakerId = callTakerIDFromAeven,
                CallTakerName = callTakerNameFromAeven,
                CallerName = XmlUtils.Value(root, "COMMON_EVENT_CALL_LIST", "COMMON_EVENT_CALL", "CLNAME"),
                CallerNumber = XmlUtils.Value(root, "COMMON_EVENT_CALL_LIST", "COMMON_EVENT_CALL", "CLRNUM"),
                ClosedAt = ParseDateTime(XmlUtils.Value(root, "EVENT", "XDTS_TIMESTAMP", "XDTS_DATETIME") ?? XmlUtils.Value(root, "AEVEN", "XDTS_TIMESTAMP", "XDTS_DATETIME")),
                IncidentDate = ParseDateTime(XmlUtils.Value(root, "AEVEN", "AD_TS_TIMESTAMP", "AD_TS_DATETIME")),
                IncidentType = subIncidentType == null ? primaryIncidentType : primaryIncidentType + '-' + subIncidentType,
                Latitude = XmlUtils.Value(root, "EVENT", "LATITUDE"),
                Location = XmlUtils.Value(root, "EVENT", "ELOCATION"),
                Longitude = XmlUtils.Value(root, "EVENT", "LONGITUDE"),
                Number = sysId,
                Priority = XmlUtils.Value(root, "AEVEN", "PRIORITY"),
                RelatedSysId = null,
                AdditionalContext = null,
                AgencyType = null,
                CallHangupTime = null,
                CaseNumber = null,
                DispatchQueueAt = null,
                Disposition = null,
                InitialIncidentType = null,
                Metadata = correlationKey,
                RadioChannel = null,
                ResponseArea = null
            };
            // A missing unit list only logs a warning, and the record is still returned with no
            // responders.
            var unitHistory = XmlUtils.Element(root, "UN_HI_LIST");
            if (unitHistory == null)
            {
                Logger.Warning("Found no units for CAD record with SysId {SysId}", effectiveSysId);
            }
            else
            {
                foreach (var unitHistoryEntry in unitHistory.Elements(XName.Get("UN_HI")))
                {
                    string? unitEid = XmlUtils.Value(unitHistoryEntry, "EID");
                    if (unitEid == null) { continue; }
                    // Unit history rows are keyed by their EID and UNID. The first row for a key creates
                    // the responder, and later rows fill in status times on it.
                    string? unitName = XmlUtils.Value(unitHistoryEntry, "UNID");
                    // The search covers the responders added so far, which keeps one responder per
                    // EID and UNID pair across history rows.
                    var responder = incidentRecord.Responders.Where(x => x.IncidentId == unitEid && x.UnitName == unitName).FirstOrDefault();
                    if (responder == null)
                    {
                        // Personnel is read only from the row that creates the responder, and
                        // later rows for the same unit do not change it.
                        string? personnelID = XmlUtils.Value(unitHistoryEntry, "UN_HI_PERSL_LIST", "UN_HI_PERSL", "EMPID");
                        responder = new CADIncidentResponder
                        {
                            ArrivedAt = null,
                            ClearedAt = null,
                            DispatchedAt = null,
                            DispatchedBy = null,
                            EnrouteAt = null,
                            IncidentId = unitEid,
                            PersonnelId = personnelID,
                            ResponderId = personnelID,
                            UnitName = XmlUtils.Value(unitHistoryEntry, "UNID")
                        };

                        incidentRecord.Responders.Add(responder);
                    }

                    string? unitStatus = XmlUtils.Value(unitHistoryEntry, "UNIT_STATUS");
                    // Rows are applied in document order, so a later row with the same status
                    // overwrites the earlier time. DP also records who dispatched, and all four
                    // clear-type codes set ClearedAt. Any other status leaves the times unchanged.
                    switch (unitStatus)
                    {
                        case "DP":
                            responder.DispatchedAt = ParseDateTime(XmlUtils.Value(unitHistoryEntry, "CDTS_TIMESTAMP", "CDTS_DATETIME"));
                            responder.DispatchedBy = XmlUtils.Value(unitHistoryEntry, "CPERS"); ;
                            break;
                        case "ER":
                            responder.EnrouteAt = ParseDateTime(XmlUtils.Value(unitHistoryEntry, "CDTS_TIMESTAMP", "CDTS_DATETIME"));
                            break;
                        case "AR":
                            responder.ArrivedAt = ParseDateTime(XmlUtils.Value(unitHistoryEntry, "CDTS_TIMESTAMP", "CDTS_DATETIME"));
                            break;
                        case "AP":
                        case "AV":
                        case "AQ":
                        case "AM":
                            responder.ClearedAt = ParseDateTime(XmlUtils.Value(unitHistoryEntry, "CDTS_TIMESTAMP", "CDTS_DATETIME"));
                            break;
                    }
                }
            }
            var eventComments = XmlUtils.Element(root, "EVCOM_LIST");
            // A missing comment list only logs a warning. Each EVCOM becomes a note carrying its
            // own EID, which can differ from the record's correlation key.
            if (eventComments == null)
            {
                Logger.Warning("Found no comments for CAD record with SysId {SysId}", effectiveSysId);
            }
            else
            {
                foreach (var eventComment in eventComments.Elements(XName.Get("EVCOM")))
                {
                    incidentRecord.Notes.Add(new CADIncidentRecordNote
                    {
                        IncidentId = XmlUtils.Value(eventComment, "EID"),
                        Note = XmlUtils.Value(eventComment, "COMM"),
                        NoteAt = ParseDateTime(XmlUtils.Value(eventComment, "CDTS_TIMESTAMP", "CDTS_DATETIME")),
                        NoteBy = XmlUtils.Value(eventComment, "CPERS"),
                        NoteId = XmlUtils.Value(eventComment, "ID")
                    });
                }
            }

            return incidentRecord;
        }
        /// <summary>
        /// Prefers the call whose FIRST_CALL is "1". Otherwise it takes the earliest call by time,
        /// trying the full timestamp, then CDTS in the 14-digit format, then CDTS as a general
        /// date. Calls with no parsable time sort as DateTime.MaxValue, and OrderBy is stable, so
        /// ties keep document order. Returns null when the list is absent or has no calls.
        /// </summary>
        static XElement? SelectFirstCommonEventCall(XElement root)
        {
            var commonEventCallList = XmlUtils.Element(root, "COMMON_EVENT_CALL_LIST");
            if (commonEventCallList == null)
            {
                return null;
            }

            // Children are matched in the list's own namespace, so calls in any other namespace
            // are ignored.
            var commonEventCalls = commonEventCallList.Elements(commonEventCallList.Name.Namespace + "COMMON_EVENT_CALL").ToList();
            var firstCall = commonEventCalls.FirstOrDefault(call => XmlUtils.Value(call, "FIRST_CALL") == "1");
            if (firstCall != null)
            {
                return firstCall;
            }

            return commonEventCalls
            .OrderBy(call => ParseDateTime(XmlUtils.Value(call, "CDTS_TIMESTAMP", "CDTS_DATETIME")) ?? ParseIfcaddexDateTime(XmlUtils.Value(call, "CDTS")) ?? ParseDateTime(XmlUtils.Value(call, "CDTS")) ?? DateTime.MaxValue).FirstOrDefault();
        }

        /// <summary>
        /// Returns null for blank or unparsable text. Parsing uses the invariant culture: text
        /// without an offset is taken as local time, and text with an offset is converted to local
        /// time.
        /// </summary>
        static DateTime? ParseDateTime(string? dateStr)
        {
            if (string.IsNullOrWhiteSpace(dateStr))
            {
                return null;
            }

            if (!DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dateTime))
            {
                return null;
            }

            return dateTime;
        }

        // Parses timestamps whose first 14 characters are yyyyMMddHHmmss
        static DateTime? ParseIfcaddexDateTime(string? raw)
        {
            // Fewer than 14 characters gives null. Longer values keep only the first 14
            // characters, so any trailing digits are ignored.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length < 14)
            {
                return null;
            }
            return DateTime.TryParseExact(raw.Substring(0, 14), "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed) ? parsed : null;
        }

        #region Process-local types
        /// <summary>
        /// Holds the directory and time window for one DoWork pass. TimeBegin and TimeEnd are both
        /// inclusive bounds for file last-write times.
        /// </summary>
        class Config
        {
            public required string Directory { get; set; }
            public required DateTimeOffset TimeBegin { get; set; }
            public required DateTimeOffset TimeEnd { get; set; }
        }
        #endregion
    }
}
