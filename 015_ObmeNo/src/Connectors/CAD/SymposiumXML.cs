using System.Globalization;
using System.Xml.Linq;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Consume CAD Data exports in the "Symposium XML" format from a directory or UNC share.
/// 
/// Incidents are upserted by agency-assigned incident number.
/// 
/// Sample:
/// <![CDATA[
/// <incidents>
/// 	<row>
/// 		<id>1</id>
/// 		<event_type></event_type>
/// 		<incident_number>123-2026</incident_number>
/// 		<class></class>
/// 		<agency>TEST_AGENCY 58</agency>
/// 		<premise_name> </premise_name>
/// 		<wing_floor> </wing_floor>
/// 		<directions></directions>
/// 		<description></description>
/// 		<street_number> </street_number>
/// 		<street_name> </street_name>
/// 		<cross_streets></cross_streets>
/// 		<unit></unit>
/// 		<city></city>
/// 		<province></province>
/// 		<response_zone></response_zone>
/// 		<grid></grid>
///         <latitude> </latitude>
///         <longitude> </longitude>
/// 		<source> </source>
/// 		<reporting_party_name> </reporting_party_name>
/// 		<reporting_party_address></reporting_party_address>
/// 		<reporting_party_phone></reporting_party_phone>
/// 		<response_date>01/12/2021 11:47:17</response_date>
/// 		<actions></actions>
/// 		<comments>
/// 			<comment type="EVENT">
/// 				<text>wgas</text>
/// 				<time>01/12/2021 11:47:00</time>
/// 				<operator>OPERATOR1</operator>
/// 				<protect>READ</protect>
/// 			</comment>
/// 		</comments>
/// 		<units_assigned>
/// 			<unit>
/// 				<name>BLSILL</name>
/// 				<date_assigned/>
/// 				<time_assigned/>
/// 				<date_enroute/>
/// 				<time_enroute/>
/// 				<date_arrived_at_scene/>
/// 				<time_arrived_at_scene/>
/// 				<date_call_cleared/>
/// 				<time_call_cleared/>
/// 				<date_call_completed/>
/// 				<time_call_completed/>
/// 			</unit>
/// 			<unit>
/// 				<name>BLSIL2</name>
/// 				<date_assigned/>
/// 				<time_assigned/>
/// 				<date_enroute/>
/// 				<time_enroute/>
/// 				<date_arrived_at_scene/>
/// 				<time_arrived_at_scene/>
/// 				<date_call_cleared/>
/// 				<time_call_cleared/>
/// 				<date_call_completed/>
/// 				<time_call_completed/>
/// 			</unit>
/// 		</units_assigned>
/// 	</row>
/// </incidents>
/// ]]>
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.2.0", "SYMPOSIUM_XML")]
[ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*", Scope = VariableScope.Both)]
[ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security", Scope = VariableScope.Both)]
[ConnectorVariable("username", false, typeof(string), "Username (when not using integrated security)")]
[ConnectorVariable("password", true, typeof(string), "Password (when not using integrated security)", Scope = VariableScope.ClientOnly)]
[ConnectorVariable("time_back", false, typeof(string), "Time back to query ([days.]hh:mm) (default 01:00, 1 hour)", Scope = VariableScope.Both)]
[ConnectorVariable("delete_once_uploaded", false, typeof(bool), "Delete files after successfully uploading their data", Scope = VariableScope.Both)]
public class SymposiumXML : CADConnectorJob
{
    /// <summary>
    /// Used when time_back is missing or not a valid TimeSpan, so the window covers files written
    /// in the last hour.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = new(hours: 1, 0, 0);

    private static readonly string[] ExportFileExtensions = [".xml", ".txt"];

    public SymposiumXML(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService,
        Func<AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running Symposium XML CAD connector");
        if (!QuartzUtils.CheckParams(Logger, context, "directory"))
        {
            return new ConnectorRunResults();
        }

        // time_back: duration to look back from now, [days.]hh:mm.
        TimeSpan? parsedTimeBack = QuartzUtils.TrimmedParam(context, "time_back") is { } timeBackString
            && TimeSpan.TryParse(timeBackString, out TimeSpan parsed) ? parsed : null;

        DateTimeOffset timeEnd = DateTimeOffset.UtcNow;
        // TimeBegin and TimeEnd come from one UtcNow reading. With time_back "2.00:00" and now
        // 12:00 UTC, the window is from 12:00 two days back up to 12:00 now.
        Config config = new()
        {
            Directory = QuartzUtils.TrimmedParam(context, "directory")!,
            TimeBegin = timeEnd.Subtract(parsedTimeBack ?? DefaultTimeBack),
            TimeEnd = timeEnd
        };

        // A directory connection that fails aborts the run with empty results, so nothing is read,
        // uploaded or deleted.
        IDisposable? authSession;
        try
        {
            authSession = DirectoryAuthenticationUtils.MaybeConnect(Logger, config.Directory,
                QuartzUtils.IsConnectorParameterTrue(context, "use_integrated_security"),
                QuartzUtils.TrimmedParam(context, "username"),
                QuartzUtils.TrimmedParam(context, "password"));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to access directory {Directory}", config.Directory);
            return new ConnectorRunResults();
        }

        // The session stays open until uploads and deletions finish, because deleting files needs
        // the same access as reading them.
        using (authSession)
        {
            // Upsert: if more than one export file carries the same incident, the one with the
            // most recent last-write time wins.
            Dictionary<string, (string File, DateTime Modified, CADIncidentRecord Record)> recordBySysId = new();
            // The listing is materialized before the loop, so a failure to enumerate ends the run
            // before any file is parsed.
            string[] exportFiles;
            try
            {
                exportFiles = Directory.EnumerateFiles(config.Directory)
                    .Where(IsExportFile)
                    .ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to enumerate export files in {Directory}", config.Directory);
                return new ConnectorRunResults();
            }

            foreach (string file in exportFiles)
            {
                DateTime modified;
                try
                {
                    // This is local time. It is compared against the UTC window only after it is
                    // wrapped in a DateTimeOffset.
                    modified = File.GetLastWriteTime(file);
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Failed to read last write time for {File}, skipping", file);
                    continue;
                }

                // The DateTimeOffset constructor applies the local offset to a local DateTime, so
                // this compares correctly against UTC bounds. Files written exactly at TimeBegin
                // or TimeEnd are included.
                DateTimeOffset modifiedOffset = new(modified);
                if (modifiedOffset < config.TimeBegin || modifiedOffset > config.TimeEnd)
                {
                    continue;
                }

                XDocument document;
                try
                {
                    // A file that is not well-formed XML, such as one still being written, is
                    // skipped and can be picked up by a later run if it still falls inside the
                    // window.
                    document = XDocument.Load(file);
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Failed to load {File} as XML", file);
                    continue;
                }

                foreach (CADIncidentRecord record in CadRecordsFromXml(document, file))
                {
                    // The comparison is >=, so when two files have the same write time the later
                    // one in enumeration order wins. Enumeration order is not guaranteed, so ties
                    // have no defined winner.
                    if (!recordBySysId.TryGetValue(record.SysId, out var existing) || modified >= existing.Modified)
                    {
                        recordBySysId[record.SysId] = (file, modified, record);
                    }
                    else
                    {
                        Logger.Verbose("Discarding older duplicate for incident {SysId} from {File}",
                            record.SysId, file);
                    }
                }
            }

            List<CADIncidentRecord> incidents = recordBySysId.Values
                .Select(v => v.Record)
                .ToList();
            // Each incident maps to exactly one file, the file whose record was kept. Files that
            // held only discarded duplicates are never deleted here.
            Dictionary<string, string> pathsById = recordBySysId.ToDictionary(kv => kv.Key, kv => kv.Value.File);
            Logger.Verbose("Have {Count} incidents after selecting the newest file per incident", incidents.Count);

            var results = await DoPlainUpload(incidents, lastRunData);

            if (QuartzUtils.IsConnectorParameterTrue(context, "delete_once_uploaded"))
            {
                // A file holding several incidents is deleted as soon as any one of its kept
                // incidents succeeds, even if others in the same file failed. The same path can
                // come up more than once; deleting an already-deleted file does not throw.
                IEnumerable<string> pathsToDelete = results.ProcessedRecords
                    .Where(x => x.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS
                                && x.Id != null
                                && pathsById.ContainsKey(x.Id))
                    .Select(x => pathsById[x.Id!]);
                foreach (string path in pathsToDelete)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        // The file remains in the directory, but a later run picks it up again
                        // only if its write time still falls inside the time_back window.
                        Logger.Error(ex, "Failed to delete {File} after successful upload; will retry next run", path);
                    }
                }
            }

            return results;
        }
    }

    /// <summary>
    /// Parses a Symposium XML export document into <see cref="CADIncidentRecord"/>s, one per
    /// &lt;row&gt; element.  Rows that fail to parse or carry no incident number are skipped.
    /// </summary>
    /// <param name="doc">The parsed XML document, with root element &lt;incidents&gt;</param>
    /// <param name="file">The name of the file being read.  Used for error messages and sourcing</param>
    /// <returns>The incidents parsed from the document</returns>
    internal List<CADIncidentRecord> CadRecordsFromXml(XDocument doc, string file)
    {
        List<CADIncidentRecord> records = [];

        // A document with no root, or whose root has no row children in its namespace, gives an
        // empty list.
        foreach (XElement row in Children(doc.Root, "row"))
        {
            CADIncidentRecord? record;
            try
            {
                record = CadRecordFromXml(row, file);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to parse incident from {File}; skipping this row", file);
                continue;
            }

            // Kept records always have a non-blank SysId, which the caller uses as a dictionary
            // key.
            if (record is null || string.IsNullOrWhiteSpace(record.SysId))
            {
                Logger.Warning("Skipping a row in {File}: could not derive a SysId", file);
                continue;
            }

            records.Add(record);
        }

        return records;
    }

    /// <summary>
    /// Converts a single Symposium XML &lt;row&gt; element into a <see cref="CADIncidentRecord"/>.
    /// A row without an incident number is not a distinct incident; null is returned for such rows.
    /// </summary>
    /// <param name="row">The &lt;row&gt; element</param>
    /// <param name="filePath">The file path being parsed (for record keeping)</param>
    /// <returns>The corresponding record, or null if the row carries no incident number</returns>
    internal CADIncidentRecord? CadRecordFromXml(XElement row, string filePath)
    {
        // The incident number serves as SysId, Number and CaseNumber at once, so it is the upsert
        // key across files and runs.
        string? incidentNumber = XmlUtils.Value(row, "incident_number");
        if (string.IsNullOrWhiteSpace(incidentNumber))
        {
            Logger.Warning("Skipping a row in {File}: no incident_number", filePath);
            return null;
        }

        // One response_date feeds both IncidentDate and CallReceivedTime. An unparsable date gives
        // null, not an error.
        DateTime? incidentDate = ParseSymposiumDateTime(XmlUtils.Value(row, "response_date"));

        // Keep any fields that don't map onto standard record fields
        Dictionary<string, string> additionalFields = new();
        // Blank values are left out, and the whole dictionary becomes null when it is empty.
        AddIfPresent(additionalFields, "internalId", XmlUtils.Value(row, "id"));
        AddIfPresent(additionalFields, "actions", XmlUtils.Value(row, "actions"));

        // Cross streets often appear as a "/"-delimited pair in a single field
        (string? crossStreet1, string? crossStreet2) = SplitCrossStreets(XmlUtils.Value(row, "cross_streets"));

        CADIncidentRecord incident = new()
        {
            SysId = incidentNumber,
            Number = incidentNumber,
            CaseNumber = incidentNumber,
            Agency = XmlUtils.Value(row, "agency"),
            IncidentType = XmlUtils.Value(row, "event_type"),
            ResponseArea = XmlUtils.Value(row, "response_zone"),
            IncidentDate = incidentDate,
            CallReceivedTime = incidentDate,
            LocationName = XmlUtils.Value(row, "premise_name"),
            StreetNumber = XmlUtils.Value(row, "street_number"),
            StreetName = XmlUtils.Value(row, "street_name"),
            Apartment = XmlUtils.Value(row, "unit"),
            City = XmlUtils.Value(row, "city"),
            State = XmlUtils.Value(row, "province"),
            Zip = XmlUtils.Value(row, "grid"),
            CrossStreet1 = crossStreet1,
            CrossStreet2 = crossStreet2,
            Latitude = XmlUtils.Value(row, "latitude"),
            Longitude = XmlUtils.Value(row, "longitude"),
            CallSource = XmlUtils.Value(row, "source"),
            AdditionalIncidentFields = additionalFields.Count > 0 ? additionalFields : null,
            Metadata = filePath    // Allow us to get back to the specific file in the event of a problem
        };

        PopulateNotes(incident, row);
        PopulateResponders(incident, row);

        return incident;
    }

    /// <summary>
    /// True if a given path refers to something we consider for CAD export processing
    /// </summary>
    internal static bool IsExportFile(string path) =>
        ExportFileExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static (string? CrossStreet1, string? CrossStreet2) SplitCrossStreets(string? crossStreets)
    {
        if (crossStreets is null)
        {
            return (null, null);
        }

        // The split happens on the first "/" only. "Main St / Oak Ave / 5th" gives ("Main St",
        // "Oak Ave / 5th"), and " / Oak" gives (null, "Oak").
        string[] parts = crossStreets.Split('/', 2, StringSplitOptions.TrimEntries);
        return (string.IsNullOrWhiteSpace(parts[0]) ? null : parts[0],
            parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : null);
    }

    /// <summary>
    /// Comments are added to incident.Notes without clearing it first, so this must run only once
    /// per record.
    /// </summary>
    private static void PopulateNotes(CADIncidentRecord incident, XElement row)
    {
        XElement? commentsElement = XmlUtils.Element(row, "comments");
        foreach (XElement comment in Children(commentsElement, "comment"))
        {
            string? commentOperator = XmlUtils.Value(comment, "operator");
            string? commentTime = XmlUtils.Value(comment, "time");

            // No native comment identifier, so synthesize one from the timestamp and operator
            // for the purpose of de-duplication.
            incident.Notes.Add(new CADIncidentRecordNote
            {
                Note = XmlUtils.Value(comment, "text"),
                NoteBy = commentOperator,
                NoteAt = ParseSymposiumDateTime(commentTime),
                NoteId = commentTime is null && commentOperator is null
                    ? null
                    : commentTime + "|" + commentOperator
            });
        }

        // The call taker is the operator of the earliest comment, preferring comments with a time.
        incident.CallTakerId = incident.Notes
            .Where(note => note.NoteBy is not null)
            .OrderBy(note => note.NoteAt is null)
            .ThenBy(note => note.NoteAt)
            .FirstOrDefault()?.NoteBy;
    }

    /// <summary>
    /// Responders are added without de-duplication, so a unit listed twice becomes two responders
    /// with the same ResponderId.
    /// </summary>
    private static void PopulateResponders(CADIncidentRecord incident, XElement row)
    {
        XElement? unitsElement = XmlUtils.Element(row, "units_assigned");
        // The date_call_completed and time_call_completed fields are not read into the responder.
        foreach (XElement unit in Children(unitsElement, "unit"))
        {
            string? unitName = XmlUtils.Value(unit, "name");
            incident.Responders.Add(new CADIncidentResponder
            {
                ResponderId = unitName,
                UnitName = unitName,
                DispatchedAt = ParseSymposiumDateTime(
                    XmlUtils.Value(unit, "date_assigned"),
                    XmlUtils.Value(unit, "time_assigned")),
                EnrouteAt = ParseSymposiumDateTime(
                    XmlUtils.Value(unit, "date_enroute"),
                    XmlUtils.Value(unit, "time_enroute")),
                ArrivedAt = ParseSymposiumDateTime(
                    XmlUtils.Value(unit, "date_arrived_at_scene"),
                    XmlUtils.Value(unit, "time_arrived_at_scene")),
                ClearedAt = ParseSymposiumDateTime(
                    XmlUtils.Value(unit, "date_call_cleared"),
                    XmlUtils.Value(unit, "time_call_cleared"))
            });
        }
    }

    /// <summary>
    /// Parses a Symposium date/time string (e.g. 01/12/2021 11:47:17).  No time zone is present
    /// in the data, so it's taken to be local.
    /// </summary>
    private static DateTime? ParseSymposiumDateTime(string? dateStr)
    {
        // With the invariant culture, "01/12/2021" is read month-first, as 12 January 2021. The
        // result has Kind Local.
        return string.IsNullOrWhiteSpace(dateStr)
               || !DateTime.TryParse(dateStr, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal, out DateTime parsed)
            ? null
            : parsed;
    }

    private static DateTime? ParseSymposiumDateTime(string? dateStr, string? timeStr)
    {
        // Both parts are required. A unit with a date but no time, or the reverse, gets null
        // rather than midnight.
        return string.IsNullOrWhiteSpace(dateStr) || string.IsNullOrWhiteSpace(timeStr)
            ? null
            : ParseSymposiumDateTime(dateStr + " " + timeStr);
    }

    /// <summary>
    /// Enumerates the direct child elements of an element with a given (logical) name, in the
    /// XML namespace of the parent element.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement? parent, string childName)
    {
        if (parent is null)
        {
            yield break;
        }

        // Matching uses the parent's namespace, so exports with a default xmlns still match "row",
        // "comment" and "unit".
        XNamespace rowNamespace = parent.Name.Namespace;
        foreach (XElement element in parent.Elements(rowNamespace + childName))
        {
            yield return element;
        }
    }

    private static void AddIfPresent(Dictionary<string, string> dictionary, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            dictionary[key] = value;
        }
    }

    private class Config
    {
        public required string Directory { get; set; }

        public required DateTimeOffset TimeBegin { get; set; }

        public required DateTimeOffset TimeEnd { get; set; }
    }
}
