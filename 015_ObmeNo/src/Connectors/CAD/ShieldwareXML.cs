/*
 * Collects Shieldware CAD call exports from a directory or network share, turns each call's newest
 * XML file into a CAD incident record with responders and notes, and uploads the records through
 * the base connector job. DoWork builds a time window from time_back, which defaults to one hour
 * ending now, and connects to the share if needed. It then hands off to ProcessFiles and releases
 * the connection however that ends. ProcessFiles keeps validly named files, groups them by the
 * 8-digit call number, and parses only the highest-sequence file of each group, and only if it was
 * last modified inside the window. After the upload, if delete_once_uploaded is set, it deletes
 * every file in the group of each successfully uploaded record, older sequence versions included.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start a second run of this job definition while one is still running, so two
/// runs never parse or delete the same files at once.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.2", "SHIELDWARE_XML")]
[ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*", Scope = VariableScope.Both)]
[ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security", Scope = VariableScope.Both)]
[ConnectorVariable("username", false, typeof(string), "Username")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("delete_once_uploaded", false, typeof(bool), "Delete files once uploaded", Scope = VariableScope.Both)]
[ConnectorVariable("use_call_source_for_position", false, typeof(bool), "Use Call Source for Position", Scope = VariableScope.Both)]
[ConnectorVariable("time_back", false, typeof(string), "Time back to query (format: [days.]hh:mm) (default 01:00, 1 hour)", Scope = VariableScope.Both)]


public class ShieldwareXML : CADConnectorJob
{
    /// <summary>
    /// Window length used when time_back is absent or does not parse as a TimeSpan.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = new(1, 0, 0);

    /// <summary>
    /// Filename layout offsets, zero-based: the call number is characters 0 to 7, and the sequence
    /// number is characters 20 to 22.
    /// </summary>
    private const int CallNumberStartIndex = 0;
    private const int CallNumberLength = 8;
    private const int SequenceNumberStartIndex = 20;
    private const int SequenceNumberLength = 3;
    /// <summary>
    /// Resolves to 23, the shortest filename (without extension) that holds both fields.
    /// </summary>
    private const int MinimumFilenameLength = SequenceNumberStartIndex + SequenceNumberLength;

    public ShieldwareXML(IHttpClientFactory httpClientFactory, Serilog.ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : 
        base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {

    }

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        this.Logger.Information("Running Shieldware XML CAD connector");

        var requiredParams = new[]
        {
            "directory"
        };            

        // Only directory is required; if it is missing, the run ends with empty results and
        // touches no files.
        if (!QuartzUtils.CheckParams(this.Logger, context, requiredParams))
            return new ConnectorRunResults();

        Config config;
        // The window end is taken once, so both branches and the later file checks use the same
        // instant.
        DateTimeOffset endTime = DateTimeOffset.UtcNow;

        // With time_back "02:30", the window is 2.5 hours ending now; an unparsable value falls
        // through to the one-hour default.
        if (QuartzUtils.TryParseParam<TimeSpan>(context, "time_back", null, out var timeBack))
        {
            config = new()
            {
                Directory = QuartzUtils.TrimmedParam(context, "directory"),
                TimeBegin = endTime.Subtract(timeBack),
                TimeEnd = endTime
            };
        }
        else
        {
            Logger.Verbose("Using default time back {Default}", DefaultTimeBack);
            
            config = new()
            {
                Directory = QuartzUtils.TrimmedParam(context, "directory"),
                TimeBegin = endTime.Subtract(DefaultTimeBack),
                TimeEnd = endTime
            };
        }

        Logger.Verbose("Built configuration {@Config}", config);

        ConnectToSharedFolder? connection;
        try
        {
            // The result may be null, so the finally block disposes it with a null-conditional
            // call.
            connection = DirectoryAuthenticationUtils.MaybeConnect(
                Logger,
                config.Directory,
                QuartzUtils.IsConnectorParameterTrue(context, "use_integrated_security"),
                QuartzUtils.TrimmedParam(context, "username"),
                QuartzUtils.TrimmedParam(context, "password")
            );
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to access directory");
            // If the connection attempt throws, the run is abandoned before any file is read.
            return new ConnectorRunResults();
        }

        try
        {
            return await ProcessFiles(
                context,
                config,
                lastRunData
            );
        }
        finally
        {
            // Runs even if ProcessFiles throws, so the share connection does not outlive the run.
            connection?.Dispose();
        }
    }

    private async Task<ConnectorRunResults> ProcessFiles(
        IJobExecutionContext context,
        Config config,
        Dictionary<string, object> lastRunData
    )
    {
        var useCallSourceForPosition = QuartzUtils.IsConnectorParameterTrue(context, "use_call_source_for_position");

        var incidents = new List<CADIncidentRecord>();

        if (!Directory.Exists(config.Directory))
        {
            Logger.Error("Directory does not exist: {Directory}", config.Directory);

            return new ConnectorRunResults();
        }

        string[] allXmlPaths;
        try
        {
            // Only the top level of the directory is searched; subfolders are not scanned.
            allXmlPaths = Directory.GetFiles(config.Directory, "*.xml");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to enumerate files in directory {Directory}", config.Directory);

            return new ConnectorRunResults();
        }

        var filteredXmlFiles = allXmlPaths
            .Select(path => (Path: path, Filename: Path.GetFileNameWithoutExtension(path)))
            .Where(f => IsValidFilename(f.Filename))
            .ToList();

        Logger.Verbose("Found {ValidCount} valid XML files out of {TotalCount} files", filteredXmlFiles.Count, allXmlPaths.Length);

        // The keys are 8-character call numbers. Each value array is sorted by the 3-digit
        // sequence field, highest first; because that field is always three digits, text order
        // matches numeric order, so "012" comes before "007".
        var pathsById = filteredXmlFiles.GroupBy(f => f.Filename.Substring(CallNumberStartIndex, CallNumberLength))
            .ToDictionary(
                g => g.Key,
                g => g
                    .OrderByDescending(f => f.Filename.Substring(SequenceNumberStartIndex, SequenceNumberLength))
                    .Select(f => f.Path)
                    .ToArray()
            );
        Logger.Verbose("Found one or more XML files for {Count} CAD records", pathsById.Count);

        // Only the newest version of each call is parsed. The full array is kept in pathsById so
        // that older versions can be deleted too.
        var firstVersionPaths = pathsById.Values.Select(paths => paths[0]);
        foreach (var xmlPath in firstVersionPaths)
        {
            // The UTC write time becomes a zero-offset DateTimeOffset, so it compares directly
            // with the UTC window. Both window bounds are inclusive.
            DateTimeOffset lastModified = File.GetLastWriteTimeUtc(xmlPath);
            if (lastModified < config.TimeBegin || lastModified > config.TimeEnd)
            {
                Logger.Verbose("Skipping {File} - last modified {Time} is outside time window", xmlPath, lastModified);
                continue;
            }

            XDocument xmlDoc;
            try
            {
                xmlDoc = XDocument.Load(xmlPath);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to load {File} as XML", xmlPath);
                // An unreadable file is skipped for this run, and because it is never uploaded, it
                // is never deleted.
                continue;
            }

            var incident = CadRecordFromXml(xmlDoc, xmlPath, useCallSourceForPosition);
            if (incident != null)
            {
                Logger.Verbose("Got incident with SysId {SysId} from {XmlPath}", incident.SysId, xmlPath);
                incidents.Add(incident);
            }
        }
        Logger.Verbose("Found {Count} incidents before de-duplication", incidents.Count);

        // Records with a blank SysId are dropped. Among duplicates, DistinctBy keeps the first one
        // met, in dictionary enumeration order.
        var uniqueIncidents = incidents
            .Where(incident => !string.IsNullOrWhiteSpace(incident.SysId))
            .DistinctBy(incident => incident.SysId)
            .ToList();

        var baseResults = await DoPlainUpload(uniqueIncidents, lastRunData);

        // Optionally delete the files that had successful uploads
        if (!QuartzUtils.IsConnectorParameterTrue(context, "delete_once_uploaded"))
        {
            Logger.Verbose("File deletion after upload is disabled (delete_once_uploaded=false)");
        }
        else
        {
            // Only records reported as SUCCESS and carrying an Id are candidates for deletion.
            var successfulIds = baseResults.ProcessedRecords
                .Where(x => x.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS && x.Id != null)
                .ToList();

            if (successfulIds.Count == 0)
            {
                Logger.Verbose("No successfully uploaded records; skipping file deletion");
            }
            else
            {
                // Files are matched by the record Id equalling the 8-character filename prefix,
                // not the parsed Call_Number. A record whose Id does not equal any prefix keeps
                // its files on disk.
                var unmatchedIds = successfulIds.Where(x => !pathsById.ContainsKey(x.Id!)).Select(x => x.Id!).ToArray();
                // SelectMany deletes every sequence version of a matched call, not just the one
                // that was parsed.
                var pathsToDelete = successfulIds.Where(x => pathsById.ContainsKey(x.Id!)).SelectMany(x => pathsById[x.Id!]).ToList();

                if (unmatchedIds.Length > 0)
                {
                    // The log shows up to five filename keys beside the unmatched Ids, so a
                    // formatting mismatch between the two can be spotted.
                    Logger.Warning(
                        "{UnmatchedCount} of {RecordCount} successfully uploaded records had no matching file and will not be deleted. " +
                        "Queued {FileCount} files for deletion from the remaining {MatchedCount} matched records. " +
                        "Unmatched SysIds: {@UnmatchedIds}. Sample filename keys ({SampleCount} of {TotalKeys}): {@SampleKeys}",
                        unmatchedIds.Length, successfulIds.Count, pathsToDelete.Count, successfulIds.Count - unmatchedIds.Length,
                        unmatchedIds, Math.Min(5, pathsById.Count), pathsById.Count, pathsById.Keys.Take(5).ToArray()
                    );
                }
                else
                {
                    Logger.Information("Queued {FileCount} files for deletion from {RecordCount} successfully uploaded records", pathsToDelete.Count, successfulIds.Count);
                }

                var deletedCount = 0;
                foreach (var path in pathsToDelete)
                {
                    try
                    {
                        File.Delete(path);
                        deletedCount++;
                        Logger.Verbose("Deleted file: {File}", path);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged and the loop continues, so one locked file
                        // does not stop the others from being removed.
                        Logger.Warning(ex, "Failed to delete file: {File}", path);
                    }
                }

                if (pathsToDelete.Count > 0)
                {
                    Logger.Information("Successfully deleted {Deleted} of {Total} queued files", deletedCount, pathsToDelete.Count);
                }
            }
        }

        return baseResults;
    }

    /// <summary>
    /// Maps one Shieldware XML document to a record, or returns null when Other/Call_Number is
    /// missing. The call number becomes both SysId and Number.
    /// </summary>
    private CADIncidentRecord? CadRecordFromXml(XDocument doc, string file, bool useCallSourceForPosition)
    {
        var root = doc.Root!;

        string? sysId;
        if (XmlUtils.Value(root, "Other", "Call_Number") is { } callNumber)
            sysId = callNumber;
        else
        {
            Logger.Verbose("Skipping file with no SysId: {File}", file);
            return null;
        }

        // Date_Time_Queued is reused for pickup time, received time and incident date.
        var incidentDate = ParseDateTime(XmlUtils.Value(root, "Times", "Date_Time_Queued"));

        var workstationNumber = XmlUtils.Value(root, "Other", "Workstation_Number");
        // Call_Source is read for the position only when the flag is on; CallSource itself is
        // always read.
        var callSource = useCallSourceForPosition ? XmlUtils.Value(root, "Other", "Call_Source") : null;
        // The branches mirror the order used for CallPosition below: Workstation_Number comes
        // first, and Call_Source is used only when there is no workstation and the flag is on.
        if (workstationNumber is not null)
            Logger.Verbose("CallPosition for SysId {SysId} sourced from <Workstation_Number> (new path)", sysId);
        else if (callSource is not null)
            Logger.Verbose("CallPosition for SysId {SysId} sourced from <Call_Source> (fallback path)", sysId);
        else
            Logger.Verbose("CallPosition for SysId {SysId} not populated (neither <Workstation_Number> nor <Call_Source>)", sysId);

        var incident = new CADIncidentRecord
        {
            SysId = sysId,
            Agency = MultiAgencyField(doc, "Agency"),
            AgencyType = "Ambulance,Fire,Other,Police",
            CallPickupTime = incidentDate,
            CallReceivedTime = incidentDate,
            CallTakerId = XmlUtils.Value(root, "Other", "Call_Taker_Id"),
            CallTakerName = XmlUtils.Value(root, "Other", "Call_Taker_Name"),
            CallerName = XmlUtils.Value(root, "Other", "Reporting_Party"),
            CallerNumber = XmlUtils.Value(root, "Other", "RP_Cell_Phone"),
            CallSource = XmlUtils.Value(root, "Other", "Call_Source"),
            ClosedAt = ParseDateTime(XmlUtils.Value(root, "Times", "Date_Time_Overall_Call_Closed")),
            Disposition = MultiAgencyField(doc, "Disposition"),
            InitialIncidentType = XmlUtils.Value(root, "Other", "Starting_Call_Type"),
            IncidentDate = incidentDate,
            IncidentType = XmlUtils.Value(root, "Other", "Actual_Call_Type"),
            Latitude = XmlUtils.Value(root, "Location", "Latitude"),
            Location = XmlUtils.Value(root, "Location", "Location_Full"),
            Longitude = XmlUtils.Value(root, "Location", "Longitude"),
            Number = sysId,
            Priority = MultiAgencyField(doc, "Priority"),
            ResponseArea = MultiAgencyField(doc, "District"),
            AdditionalContext = null,
            CallHangupTime = null,
            CallPosition = workstationNumber ?? callSource,
            Metadata = null
        };

        // A missing Units element yields no responders rather than an error.
        var units = XmlUtils.Element(root, "Units")?.Elements("Unit") ?? [];
        foreach (var unit in units)
        {
            // The unit id fills PersonnelId, ResponderId and UnitName alike.
            var unitId = XmlUtils.Value(unit, "Unit_Id");

            incident.Responders.Add(new()
            {
                ArrivedAt = ParseDateTime(XmlUtils.Value(unit, "DateTime_Arrived")),
                ClearedAt = ParseDateTime(XmlUtils.Value(unit, "DateTime_Cleared")),
                DispatchedAt = ParseDateTime(XmlUtils.Value(unit, "DateTime_Dispatched")),
                EnrouteAt = ParseDateTime(XmlUtils.Value(unit, "DateTime_Enroute")),
                IncidentId = sysId,
                PersonnelId = unitId,
                ResponderId = unitId,
                UnitName = unitId,
                DispatchedBy = null
            });
        }

        // A missing Remarks element yields no notes.
        var remarks = XmlUtils.Element(root, "Remarks")?.Elements("Remark") ?? [];
        foreach (var remark in remarks)
        {
            incident.Notes.Add(new()
            {
                IncidentId = sysId,
                Note = XmlUtils.Value(remark, "Call_Remark"),
                NoteAt = ParseDateTime(XmlUtils.Value(remark, "Remark_Date_Time")),
                NoteBy = XmlUtils.Value(remark, "Entered_By"),
                NoteId = XmlUtils.Value(remark, "Remark_Number")
            });
        }

        return incident;
    }

    /// <summary>
    /// Returns null for blank or unparsable text rather than throwing, so a single bad timestamp
    /// leaves only that field empty.
    /// </summary>
    private static DateTime? ParseDateTime(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
            return null;

        // Shieldware XML timestamps carry no timezone, so they are read as local time
        if (!DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTime))
            return null;

        return dateTime;
    }

    /// <summary>
    /// Reads the Ambulance_, Fire_, Other_ and Police_ variants of a field from Other, drops blank
    /// ones, and joins the rest with commas in that fixed order. For example, Fire_Priority "2" and
    /// Police_Priority "1" give "2,1". When all four are blank, the result is an empty string, not
    /// null.
    /// </summary>
    private static string? MultiAgencyField(XDocument doc, string suffix)
    {
        var other = XmlUtils.Element(doc.Root!, "Other");

        var parts = new[] { XmlUtils.Value(other, $"Ambulance_{suffix}"), XmlUtils.Value(other, $"Fire_{suffix}"), XmlUtils.Value(other, $"Other_{suffix}"), XmlUtils.Value(other, $"Police_{suffix}") }
                .Where(value => !string.IsNullOrWhiteSpace(value));

        return string.Join(',', parts);
    }

    /// <summary>
    /// Example: "12345678ABCDEFGHIJKL001" passes, while a name with a letter among its first eight
    /// characters, or one shorter than 23 characters, fails.
    /// </summary>
    private static bool IsValidFilename(string filename)
    {
        // Shieldware filenames are expected to hold:
        //
        //     - Call Number in the first 8 chars
        //     - Sequence Number in the 21st through 23rd chars
        //
        // Both parts must consist of digits only.
        if (string.IsNullOrWhiteSpace(filename))
        {
            return false;
        }

        // This length check guarantees that both the call-number loop and the Substring calls in
        // ProcessFiles stay in range.
        if (filename.Length < MinimumFilenameLength)
        {
            return false;
        }

        for (var i = CallNumberStartIndex; i < CallNumberStartIndex + CallNumberLength; i++)
        {
            if (!char.IsDigit(filename[i]))
                return false;
        }

        // The loop ends at MinimumFilenameLength, the end of the sequence field. Characters after
        // position 22 are not checked.
        for (var i = SequenceNumberStartIndex; i < MinimumFilenameLength; i++)
        {
            if (i >= filename.Length || !char.IsDigit(filename[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// A settings snapshot built once per run in DoWork and read by ProcessFiles for the directory
    /// path and the inclusive time window.
    /// </summary>
    private class Config
    {
        public required string Directory { get; set; }
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
    }
}
