/*
 * Pulls CAD incident data from XML files in a directory and uploads it as incident records. DoWork
 * builds a Config from the job parameters and may open a connection to the directory, which it
 * disposes in a finally block. It selects .xml files whose last write time falls in the configured
 * window and parses each with CadRecordFromXml into a record with responders and notes. It drops
 * duplicate SysIds, uploads through DoPlainUpload, and can then delete the files whose records
 * uploaded successfully. Parsing walks namespaced elements through El and Val, which pass null
 * along so a missing branch yields null fields instead of failing, and every timestamp goes
 * through ParseDateTime with the hour offset from ResolveTimeOffset.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// SolleVia CAD connector pulling XML incident reports as seen in:
/// ID Networks systems, at least.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.1.1", "ID_NETWORKS_XML")]
[ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*", Scope = VariableScope.Both)]
[ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security",
    Scope = VariableScope.Both)]
[ConnectorVariable("username", false, typeof(string), "Username (when not using integrated security)")]
[ConnectorVariable("password", true, typeof(string), "Password (when not using integrated security)")]
[ConnectorVariable("time_back", false, typeof(string),
    "Time back to query ([days.]hh:mm) (default 01:00, 1 hour)", Scope = VariableScope.Both)]
[ConnectorVariable("delete_once_uploaded", false, typeof(bool),
    "Delete files after successfully uploading their data", Scope = VariableScope.Both)]
[ConnectorVariable("time_offset_hours", false, typeof(int),
    "CAD Time Offset (Hours, positive or negative). Added to every incident timestamp to correct a fixed clock/timezone skew in the source export. Use a positive value if CAD times appear earlier than the call audio, negative if they appear later.",
    DefaultValue = "0", Scope = VariableScope.Both)]
public class IDNetworksXML : CADConnectorJob
{
    /// <summary>
    /// Only forwards its dependencies to the CADConnectorJob base; the connector keeps no state of
    /// its own beyond the Config built per run.
    /// </summary>
    public IDNetworksXML(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// Returns an empty ConnectorRunResults, without uploading, when the directory parameter is
    /// missing, the connection fails or the files cannot be listed; otherwise returns what
    /// DoPlainUpload produced. lastRunData is handed to DoPlainUpload unchanged.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running ID Networks XML CAD connector");

        // Without a directory nothing else can run, so the job ends here with empty results.
        if (!QuartzUtils.CheckParams(Logger, context, "directory")) return new ConnectorRunResults();
        var useIntegratedSecurity = QuartzUtils.IsConnectorParameterTrue(context, "use_integrated_security");

        Config config;
        {
            // time_back uses TimeSpan syntax: "02:00" is two hours and "1.06:00" is one day six
            // hours. A value that fails to parse keeps the one-hour default, and the run still
            // goes ahead.
            var raw_time_back = QuartzUtils.TrimmedParam(context, "time_back");
            // The clock is read once, so both ends of the window come from the same instant. With
            // the default and a current time of 12:00 UTC, the window is 11:00 to 12:00 UTC.
            var now = DateTimeOffset.UtcNow;
            var time_back = DefaultTimeBack;
            if (raw_time_back != null)
                if (TimeSpan.TryParse(raw_time_back, out var parsedTimeBack))
                    time_back = parsedTimeBack;
                else
                    Logger.Warning("Could not parse time_back value {TimeBack}, using default {Default}", raw_time_back,
                        DefaultTimeBack);

            // The offset only shifts timestamps parsed from inside the XML; the file-time window
            // above is not shifted.
            var timeOffset = ResolveTimeOffset(
                QuartzUtils.TrimmedParam(context, "time_offset_hours"), Logger);

            config = new Config
            {
                Directory = QuartzUtils.TrimmedParam(context, "directory"),
                TimeBegin = now.Subtract(time_back),
                TimeEnd = now,
                TimeOffset = timeOffset
            };
        }

        Logger.Information("Processing incidents from {Directory} between {TimeBegin:O} and {TimeEnd:O} using {AuthMethod}",
            config.Directory, config.TimeBegin, config.TimeEnd,
            useIntegratedSecurity ? "integrated security" : "explicit credentials");

        // The connection is made before the try/finally below, so a failed connect returns without
        // anything to dispose.
        ConnectToSharedFolder? connection;
        try
        {
            connection = DirectoryAuthenticationUtils.MaybeConnect(
                Logger,
                config.Directory,
                useIntegratedSecurity,
                QuartzUtils.TrimmedParam(context, "username"),
                QuartzUtils.TrimmedParam(context, "password")
            );
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to connect to directory {Directory}", config.Directory);
            return new ConnectorRunResults();
        }

        try
        {
            var incidents = new List<CADIncidentRecord>();
            var pathsById = new Dictionary<string, string>();
            var filesInRange = 0;
            string[] files;
            try
            {
                // The pattern search covers only the top level of the directory. ToArray lists
                // everything now, so a listing error is caught here and not partway through the
                // loop.
                files = Directory.EnumerateFiles(config.Directory, "*.xml").ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to enumerate XML files in {Directory}", config.Directory);
                return new ConnectorRunResults();
            }

            foreach (var file in files)
            {
                DateTime lastWriteUtc;
                try
                {
                    lastWriteUtc = File.GetLastWriteTimeUtc(file);
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Failed to read last write time for {File}, skipping", file);
                    continue;
                }

                // A year before 1970 marks a time that could not really be read, such as the
                // placeholder .NET returns for a file that has gone missing, so the file is
                // skipped instead of being judged against the window.
                if (lastWriteUtc.Year < 1970)
                {
                    Logger.Warning("Could not read last write time for {File} (got {Time}), skipping", file,
                        lastWriteUtc);
                    continue;
                }

                // The UTC time gives a zero-offset DateTimeOffset, and both window ends are
                // inclusive.
                var fileTime = new DateTimeOffset(lastWriteUtc);
                if (fileTime < config.TimeBegin || fileTime > config.TimeEnd) continue;
                // Counted before loading, so files that later fail to parse or give no incident
                // still count toward the schema-change warning below.
                filesInRange++;

                XDocument doc;
                try
                {
                    doc = XDocument.Load(file);
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Failed to load {File} as XML", file);
                    continue;
                }

                var incident = CadRecordFromXml(doc, file, config.TimeOffset, Logger);
                if (incident != null)
                {
                    // The first file seen with a given SysId wins. A later duplicate never enters
                    // pathsById, so it is never deleted by the cleanup step.
                    if (pathsById.ContainsKey(incident.SysId))
                    {
                        Logger.Verbose("Discarding duplicate incident with SysId {SysId} from {File}", incident.SysId, file);
                        continue;
                    }

                    pathsById.Add(incident.SysId, file);
                    incidents.Add(incident);
                    Logger.Verbose("Extracted incident {SysId} from {File}", incident.SysId, file);
                }
            }

            // Files in range with nothing extracted most often means the root or CADServiceCall
            // element or CallID was not found under the expected namespaces.
            if (filesInRange > 0 && incidents.Count == 0)
                Logger.Warning("Found {FileCount} XML files in time range but extracted 0 incidents from {Directory}. This may indicate a schema change in the source system.",
                    filesInRange, config.Directory);

            Logger.Verbose("Have {Count} incidents before dropping duplicates and incidents with no SysId", incidents.Count);
            // Keeps records with a non-blank SysId and only the first record for each SysId, in
            // file order.
            incidents = incidents.Where(incident => !string.IsNullOrWhiteSpace(incident.SysId))
                .DistinctBy(incident => incident.SysId).ToList();
            Logger.Verbose("After filtering, have {Count} incidents", incidents.Count);

            var result = await DoPlainUpload(incidents, lastRunData);

            if (QuartzUtils.IsConnectorParameterTrue(context, "delete_once_uploaded"))
            {
                // Only successful records can be matched back to their original files (e.g. by Id),
                // so we delete files whose data was successfully uploaded - this avoids silently
                // deleting files whose data failed (or was intentionally skipped).
                var filesToDelete = result.ProcessedRecords
                    .Where(x => x.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS && x.Id != null && pathsById.ContainsKey(x.Id))
                    .Select(x => pathsById[x.Id!])
                    .ToList();

                Logger.Verbose("Deleting {Count} files whose data was successfully uploaded", filesToDelete.Count);
                // A failed delete is only logged. The file stays and the upload result is returned
                // unchanged.
                foreach (var file in filesToDelete)
                    try
                    {
                        File.Delete(file);
                        Logger.Verbose("Deleted {File}", file);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Failed to delete {File}", file);
                    }
            }

            return result;
        }
        finally
        {
            // Runs on every path after the connection was made, including when the upload throws.
            connection?.Dispose();
        }
    }

    /// <summary>
    /// Returns null when the document has no root, the root has no direct IDN CADServiceCall child,
    /// or that call has no non-blank CallID. Otherwise it returns a record in which any field whose
    /// element is missing is null.
    /// </summary>
    internal static CADIncidentRecord? CadRecordFromXml(XDocument doc, string file, TimeSpan timeOffset, ILogger logger)
    {
        var cadEntry = doc.Root;
        if (cadEntry == null)
        {
            logger.Warning("Skipping malformed XML: {File}", file);
            return null;
        }

        // CADServiceCall must be a direct child of the root. A match on the local name alone in
        // another namespace is not found.
        var call = El(cadEntry, NS_IDN + "CADServiceCall");
        if (call == null)
        {
            logger.Verbose("Skipping XML with no CADServiceCall element: {File}", file);
            return null;
        }

        var incidentSysId = Val(call, NS_IDN + "CallID");
        if (incidentSysId == null)
        {
            logger.Verbose("Skipping XML with no CallID: {File}", file);
            return null;
        }

        var incidentType = Val(call, NS_IDN + "CallNatureCodeText");
        // For calls of nature "EMS" (any case), the EMD code replaces the type when present. A
        // call with CallEMDCode set takes that code, and one without it keeps "EMS".
        if (string.Equals(incidentType, "EMS", StringComparison.OrdinalIgnoreCase))
            incidentType = Val(call, NS_IDN + "CallEMDCode") ?? incidentType;

        // Any missing element in this chain makes every lookup under it null, so location and
        // coordinates simply stay empty.
        var response = El(call, NS_J + "ServiceCallResponseLocation");
        var respAddr = El(response, NS_NC + "LocationAddress");
        var coordinate = El(response, NS_NC + "LocationTwoDimensionalGeographicCoordinate");
        var latElement = El(coordinate, NS_NC + "GeographicCoordinateLatitude");
        var lonElement = El(coordinate, NS_NC + "GeographicCoordinateLongitude");
        var finalDispositionTS = El(call, NS_J + "ServiceCallClearedDate");

        String? callerName = null, callerPhone = null;
        // Only the first Person whose PersonTypeCode is exactly "PC" supplies caller data, with a
        // case-sensitive match. With no such person, the caller name and number stay null.
        foreach (var person in call.Elements(NS_IDN + "Person"))
            if (Val(person, NS_IDN + "PersonTypeCode") == "PC")
            {
                var name = El(person, NS_NC + "PersonName");
                callerName = Val(name, NS_NC + "PersonFullName");

                var address = El(person, NS_IDN + "PersonAddress");
                var contactInfo = El(address, NS_IDN + "ContactInformation");
                var phoneElement = El(contactInfo, NS_IDN + "PersonTelephoneNumberOne");
                callerPhone = Val(phoneElement, NS_NC + "TelephoneNumberFullID");
                break;
            }

        var callTakerAugmentation = El(call, NS_IDN + "CallTakerAugmentation");
        var dispatcherAugmentation = El(call, NS_IDN + "DispatcherAugmentation");

        // The dispatcher badge applies to the whole call and is copied to every responder below
        // unless it is missing.
        var dispatchedBy = Val(dispatcherAugmentation, NS_IDN + "BadgeNo");

        var responseLocation = El(response, NS_NC + "LocationLocale");
        // Parsed once and reused for IncidentDate, CallReceivedTime and CallPickupTime, so all
        // three always hold the same value.
        var callReceivedTime = ParseDateTime(Val(call, NS_IDN + "CallInitiatedDateTime"), timeOffset, logger);

        var incidentRecord = new CADIncidentRecord
        {
            SysId = incidentSysId,
            Number = Val(call, NS_IDN + "AgencyEventID"),
            IncidentType = incidentType,
            InitialIncidentType = Val(call, NS_IDN + "CallInitialNatureCode"),
            Agency = Val(call, NS_IDN + "CallAgencyCodeText"),
            AgencyType = Val(call, NS_IDN + "CallClassCode"),
            Priority = Val(call, NS_IDN + "CallPriorityCodeText"),
            IncidentDate = callReceivedTime,
            Disposition = Val(call, NS_IDN + "CallDispositionCode"),
            Location = Val(respAddr, NS_NC + "AddressFullText"),
            Latitude = Val(latElement, NS_NC + "LatitudeDegreeValue"),
            Longitude = Val(lonElement, NS_NC + "LongitudeDegreeValue"),
            ClosedAt = ParseDateTime(Val(finalDispositionTS, NS_NC + "DateTime"), timeOffset, logger),
            CallerName = callerName,
            CallerNumber = callerPhone,
            CallPosition = Val(callTakerAugmentation, NS_IDN + "CallTakerLocation"),
            CallTakerId = Val(callTakerAugmentation, NS_IDN + "BadgeNo"),
            CallSource = Val(call, NS_J + "ServiceCallMechanismText"),
            CallReceivedTime = callReceivedTime,
            CallPickupTime = callReceivedTime,
            DispatchQueueAt = ParseDateTime(Val(call, NS_IDN + "CallShippedDateTime"), timeOffset, logger),
            ResponseArea = Val(responseLocation, NS_NC + "LocaleZoneName"),
            AdditionalContext = null
        };

        // Each UnitAssignment becomes one responder. Only the first Person under UnitPersonnel is
        // read, and its PersonnelId fills both PersonnelId and ResponderId.
        foreach (var unit in call.Elements(NS_IDN + "UnitAssignment"))
        {
            var unitName = Val(unit, NS_IDN + "UnitNo");

            var unitPersonnel = El(unit, NS_IDN + "UnitPersonnel");
            var person = El(unitPersonnel, NS_IDN + "Person");

            var personnelId = Val(person, NS_IDN + "PersonnelId");

            var unitDispatchedBy = dispatchedBy;

            // With no dispatcher badge on the call, each unit falls back to the CreationAuthor of
            // its own AssignedReportNumber, which may also be null.
            if (unitDispatchedBy == null)
            {
                var assignedReportNumberElement = El(unit, NS_IDN + "AssignedReportNumber");
                unitDispatchedBy = Val(assignedReportNumberElement, NS_IDN + "CreationAuthor");
            }

            incidentRecord.Responders.Add(new CADIncidentResponder
            {
                IncidentId = incidentSysId,
                PersonnelId = personnelId,
                ResponderId = personnelId,
                UnitName = unitName,
                DispatchedAt =
                    ParseDateTime(Val(unit, NS_IDN + "UnitDispatchedDateTime"), timeOffset, logger),
                EnrouteAt = ParseDateTime(Val(unit, NS_IDN + "UnitEnRouteDateTime"), timeOffset, logger),
                ArrivedAt = ParseDateTime(Val(unit, NS_IDN + "UnitOnSceneDateTime"), timeOffset, logger),
                ClearedAt = ParseDateTime(Val(unit, NS_IDN + "UnitClearedDateTime"), timeOffset, logger),
                DispatchedBy = unitDispatchedBy
            });
        }

        // Each Note element becomes one note. Any of its fields may be null when the element is
        // missing or blank.
        foreach (var note in call.Elements(NS_IDN + "Note"))
            incidentRecord.Notes.Add(new CADIncidentRecordNote
            {
                IncidentId = incidentSysId,
                NoteId = Val(note, NS_IDN + "CallNoteID"),
                Note = Val(note, NS_IDN + "CallNoteText"),
                NoteBy = Val(note, NS_IDN + "CallNoteUserID"),
                NoteAt = ParseDateTime(Val(note, NS_IDN + "CallNoteDateTime"), timeOffset, logger)
            });

        return incidentRecord;
    }

    /// <summary>
    /// Used when time_back is absent or unparseable.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = new(1, 0, 0);

    /// <summary>
    /// Bounds the accepted offset to one day either way.
    /// </summary>
    private const int MaxOffsetHours = 24;

    /// <summary>
    /// Element lookups match on these exact namespace URIs. A file using different URIs yields no
    /// matches.
    /// </summary>
    private static readonly System.Xml.Linq.XNamespace NS_IDN = "http://www.idnetworks.com/niem/extensions/1.0";
    private static readonly System.Xml.Linq.XNamespace NS_J = "http://niem.gov/niem/domains/jxdm/4.0";
    private static readonly System.Xml.Linq.XNamespace NS_NC = "http://niem.gov/niem/niem-core/2.0";

    /// <summary>
    /// Reads the first direct child with the given name, including text of its descendants, and
    /// trims it. A missing parent or child, or content that is empty or only whitespace, gives
    /// null. For example " A12 " gives "A12" and "   " gives null.
    /// </summary>
    private static String? Val(XElement? parent, XName name)
    {
        if (parent == null) return null;

        var value = parent.Element(name)?.Value.Trim();
        if (!string.IsNullOrWhiteSpace(value)) return value;

        return null;
    }

    /// <summary>
    /// Gives the first direct child with that name, or null when it or the parent is absent, so
    /// lookups can be chained.
    /// </summary>
    private static XElement? El(XElement? parent, XName name)
    {
        return parent?.Element(name);
    }

    /// <summary>
    /// Resolves the connector's <c>time_offset_hours</c> parameter into a <see cref="TimeSpan"/>, clamped to
    /// +/-<see cref="MaxOffsetHours"/>. Defaults to zero.
    /// </summary>
    internal static TimeSpan ResolveTimeOffset(string? offsetStr, ILogger logger)
    {
        // Null means the parameter was not set. Parsing accepts a sign and surrounding spaces:
        // "-5" gives minus five hours, "30" is clamped to 24 with a warning, and "1.5" fails and
        // gives zero.
        if (offsetStr == null) return TimeSpan.Zero;

        if (!int.TryParse(offsetStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawHours))
        {
            logger.Warning("Could not parse time_offset_hours value {Offset}; applying no time offset", offsetStr);
            return TimeSpan.Zero;
        }

        var clampedHours = Math.Clamp(rawHours, -MaxOffsetHours, MaxOffsetHours);
        if (clampedHours != rawHours)
            logger.Warning("time_offset_hours {Offset} is outside the supported +/-{Max}h range; clamping to {Clamped}",
                rawHours, MaxOffsetHours, clampedHours);
        if (clampedHours != 0)
            logger.Information("Applying {OffsetHours}h time offset to all ID Networks incident timestamps", clampedHours);

        return TimeSpan.FromHours(clampedHours);
    }

    /// <summary>
    /// Parses a date/time string into a UTC <see cref="DateTime"/>, applying <paramref name="offset"/> after
    /// parsing. The offset is applied to the parsed value rather than the parse itself so that inputs with an
    /// explicit offset suffix (e.g. "2024-01-15T10:30:00-05:00") are first converted to UTC.
    /// </summary>
    internal static DateTime? ParseDateTimeValue(string? dateStr, TimeSpan offset = default)
    {
        // Blank input returns null so that optional XML fields stay empty.
        if (string.IsNullOrWhiteSpace(dateStr)) return null;

        // AssumeUniversal reads a value with no offset as UTC, and AdjustToUniversal converts one
        // that has an offset. With a +2h offset, "2024-01-15T10:30:00-05:00" becomes 15:30 UTC and
        // then 17:30. A value that fails to parse returns null without any log.
        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
            return date.Add(offset);

        return null;
    }

    /// <summary>
    /// Adds logging on top of ParseDateTimeValue. It warns only when a non-blank value fails to
    /// parse, so absent fields stay quiet.
    /// </summary>
    private static DateTime? ParseDateTime(string? dateStr, TimeSpan offset, ILogger logger)
    {
        var result = ParseDateTimeValue(dateStr, offset);
        if (result == null && !string.IsNullOrWhiteSpace(dateStr))
            logger.Warning("Failed to parse date/time value {DateStr}", dateStr);
        return result;
    }

    #region Config

    /// <summary>
    /// Holds the values resolved once per run in DoWork. Directory is nullable in type, though the
    /// parameter check earlier ensures it is given.
    /// </summary>
    private class Config
    {
        public required string? Directory { get; set; }

        public required DateTimeOffset TimeBegin { get; set; }

        public required DateTimeOffset TimeEnd { get; set; }

        /// <summary>
        /// Already clamped to within MaxOffsetHours by ResolveTimeOffset.
        /// </summary>
        public required TimeSpan TimeOffset { get; set; }
    }

    #endregion
}
