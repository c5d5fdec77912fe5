/*
 * Pulls recently filed or closed calls from a Shieldware CAD database over ODBC and uploads them
 * as CAD incident records. DoWork runs three queries in order on one connection. The calls query
 * builds a dictionary of records keyed by call number, and the notes and responders queries are
 * then limited to those keys and attach their rows to the matching records. Each raw call row
 * passes through ReduceIncident, which folds the per-service agency, priority and disposition
 * columns into comma-separated fields, and then through chooseIncidentType. A failed calls query
 * ends the run with empty results, while a failed notes or responders query is logged and the
 * upload goes ahead without that data.
 */
using System.Data.Odbc;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Newtonsoft.Json.Linq;
using Polly;
using Quartz;
using Quartz.Util;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Declares the job settings this connector takes. The db.* values are not read in this class; the
/// job context is handed to ShieldwareUtils instead, while useinitialincidenttype is read in
/// DoWork. DisallowConcurrentExecution tells Quartz not to run two instances of this job definition
/// at the same time.
/// </summary>
[ConnectorVariable("db.user", false, typeof(string), "UID")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.dsn", false, typeof(string), "DSN")]
[ConnectorVariable("db.server", false, typeof(string), "Database Server")]
[ConnectorVariable("db.database", false, typeof(string), "Database Name")]
[ConnectorVariable("db.driver", false, typeof(string), "ODBC Driver (Default: MySQL ODBC 3.51 Driver)")]
[ConnectorVariable("db.option", false, typeof(string), "Connection Option (Default: 3)")]
[ConnectorVariable("useinitialincidenttype", false, typeof(bool), "Use Initial Incident Type Instead of Final", Scope = VariableScope.Both)]
[DisallowConcurrentExecution]
[Connector("1.0.1", "SHIELDWARE")]
public class Shieldware(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Returns the result of DoPlainUpload over the collected records, or an empty
    /// ConnectorRunResults when the ODBC configuration check fails or the calls query throws. The
    /// calls query must finish first because its keys drive the parameter list shared by the two
    /// later queries.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running Shieldware connector");
        var results = new ConnectorRunResults();

        // Connect to the SQL database using ODBC
        if (!ShieldwareUtils.CheckODBCConfiguration(Logger, context)) return results;
        
        // Parse useinitialincidenttype
        var useInitialIncidentType = false;
        // A null or empty value leaves the default of false; any other text is handed to
        // Utils.ConvertToBool.
        string? option = context.MergedJobDataMap["useinitialincidenttype"]?.ToString();
        if (!string.IsNullOrEmpty(option)) useInitialIncidentType = Utils.ConvertToBool(option);
        
        // await using disposes the connection when DoWork returns, including the early return
        // after a failed calls query.
        await using var connection = ShieldwareUtils.OpenShieldwareConnection(Logger, context);

        #region Calls Query
        // Get the calls filed or closed in the last 2 hours
        var callsQuery =
            """
            
            SELECT
                c.`Call Number` AS 'SysId',
                c.`Call Number` AS 'Number',
                c.`Call Number` AS 'CaseNumber',
                c.`Actual Call Type` AS 'IncidentType',
                c.`Call Type` AS 'InitialIncidentType',
                c.`Date Time Reported` AS 'IncidentDate',
                c.`Location` AS 'Location',
                c.`Call Source` AS 'CallSource',
                c.`Call Taker` AS 'CallTakerId',
                c.`Call Taker Desc` AS 'CallTakerName',
                c.`Call Source` AS 'CallSource',
                finished.`Date Time Stamp` AS 'ClosedAt',
                dispatched.`Workstation Number` AS 'CallPosition',

                -- Post-query: Combine these into unified Agency, Priority, and Disposition fields by separating with commas. Omit Null values.
                c.`Police Agency` AS 'AgencyPolice',
                c.`Police Priority` AS 'PriorityPolice',
                c.`Disposition` AS 'DispositionPolice',
                c.`Fire Agency` AS 'AgencyFire',
                c.`Fire Priority` AS 'PriorityFire',
                c.`Fire Disposition` AS 'DispositionFire',
                c.`Ambulance Agency` AS 'AgencyAmbulance',
                c.`Ambulance Priority` AS 'PriorityAmbulance',
                c.`Ambulance Disposition` AS 'DispositionAmbulance',
                c.`Other Agency` AS 'AgencyOther',
                c.`Other Priority` AS 'PriorityOther',
                c.`Other Disposition` AS 'DispositionOther',

                -- Post-query: Concat those of these fields that are not Null
                c.`RP PHONE` AS 'Phone',
                c.`RP Work Phone` AS 'PhoneWork',
                c.`RP Cell Phone` AS 'PhoneCell'
            FROM
                swcad.call_reporting c
                JOIN swcad.cadlog dispatched
                    ON dispatched.`call number`=c.`call number`
                    -- 215: Call Dispatched
                    AND dispatched.`transaction code`='215'
                JOIN swcad.cadlog finished
                    ON finished.`call number`=c.`call number`
                    -- 203: Filed; 223: Closed
                    AND finished.`transaction code` IN ('203','223')
                WHERE
                    finished.`Date Time Stamp` > DATE_SUB(NOW(), INTERVAL 2 HOUR)

            """;

        Logger.Verbose("Executing 911 calls query: {query}", callsQuery);

        // Keyed by call number (SysId). The notes and responders steps look records up here and
        // add to them in place, so the values handed to DoPlainUpload carry whatever was attached.
        Dictionary<string, CADIncidentRecord> cadCalls;
        try
        {
            IEnumerable<UnreducedIncident> queryResults = 
                await connection.QueryAsync<UnreducedIncident>(callsQuery);

            // Rows without a SysId are dropped because it becomes the dictionary key. The joins to
            // cadlog yield one row per matching pair of dispatch and finish log entries, so a call
            // dispatched twice and then closed comes back as two rows. GroupBy keeps the first
            // row, which stops ToDictionary from throwing on a duplicate key.
            cadCalls = queryResults
                .Where(record => !string.IsNullOrEmpty(record.SysId))
                .Select(record => ReduceIncident(record))
                .Select(record => chooseIncidentType(record, useInitialIncidentType))
                .GroupBy(record => record.SysId!)
                .Select(group => group.First())
                .ToDictionary(record => record.SysId!, record => record);
        }
        catch (Exception e)
        {
            Logger.Error("Error executing 911 calls query: {e}", e);
            // Without the calls there is nothing to attach notes or responders to, so the run ends
            // here with empty results.
            return results;
        }
        #endregion
        #region Notes Query
        // Select any notes whose incident IDs match incident IDs from the previous query
        var incidentIdParameters = new DynamicParameters();
        // Builds Dapper pseudo-positional placeholders for ODBC: keys A and B give parameters
        // id0=A and id1=B and the text ?id0?,?id1?, which Dapper rewrites to positional ? markers
        // bound in that order. The parameters are added inside the Select lambda, so ToList is
        // needed to run it before the queries use incidentIdParameters.
        IEnumerable<string> incidentIdList = 
            cadCalls.Keys.Select((key, index) =>
            {
                incidentIdParameters.Add($"id{index}", key);
                return $"?id{index}?";
            }).ToList();
        string incidentIdListString = 
            string.Join(',', incidentIdList);

        
        try
        {
            // Skips the query when no calls were found, which would otherwise send an empty IN ()
            // list.
            if (cadCalls.Any())
            {
                string cadNotesQuery =
                    $"""
                     
                     SELECT
                         `Call Number` AS 'IncidentId',
                         `Remark Number` AS 'NoteId',
                         `Remark` AS 'Note',
                         `Date Time Updated` AS 'NoteAt',
                         `Updated By` AS 'NoteBy'
                     FROM
                         swcad.call_reporting_remarks
                     WHERE
                         `Call Number` IN ({incidentIdListString})

                     """;
                Logger.Verbose("Executing notes query: {cadNotesQuery}", cadNotesQuery);

                // Notes without a call number are dropped before matching.
                IEnumerable<CADIncidentRecordNote> queryNotes =
                    connection.Query<CADIncidentRecordNote>(cadNotesQuery, incidentIdParameters)
                        .Where(note => !string.IsNullOrEmpty(note.IncidentId));

                // Notes whose call number is not in cadCalls are ignored; every matching note is
                // added, with no de-duplication by NoteId.
                foreach (CADIncidentRecordNote note in queryNotes)
                {
                    // Find the matching incident and add the note to it
                    if (cadCalls.TryGetValue(note.IncidentId!, out CADIncidentRecord? incident))
                    {
                        incident.Notes.Add(note);
                    }   
                }
            }
        }
        catch (Exception e)
        {
            // A notes failure is only logged; the calls are still uploaded.
            Logger.Error("Error executing notes query: {e}", e);
        }
        #endregion
        #region Responders Query
        try
        {
            // Reuses the same parameter set and placeholder list as the notes query, so both
            // queries are bound to the same call numbers.
            if (cadCalls.Any())
            {
                // Cadlog rows with transaction code 171 are joined to call_reporting_units on both
                // unit and call number. CONCAT_WS skips NULL officers, so a unit with only Officer
                // 2 yields just that value, and one with no officers yields an empty string that
                // the filter below drops.
                string cadIncidentRespondersQuery =
                    $"""
                     
                     SELECT
                         l.`Call number` AS 'IncidentId',
                         l.`Unit Id` AS 'UnitName',
                         CONCAT_WS(',', u.`Officer 1`, u.`Officer 2`) AS 'PersonnelId',
                         l.`User Id` AS 'DispatchedBy',
                         u.`Date Time Dispatched` AS 'DispatchedAt',
                         u.`Time Enroute` AS 'EnrouteAt',
                         u.`Time Arrived` AS 'ArrivedAt',
                         u.`Time Cleared` AS 'ClearedAt'
                     FROM
                         swcad.cadlog AS l
                         JOIN swcad.call_reporting_units AS u
                             ON u.`Unit ID`=l.`Unit ID`
                             AND u.`Call Number` = l.`Call Number`
                     WHERE
                         l.`Transaction Code` = '171'
                         AND l.`Call Number` IN ({incidentIdListString})

                     """;
                Logger.Verbose("Executing responders query: {cadIncidentRespondersQuery}", cadIncidentRespondersQuery);
                
                IEnumerable<CADIncidentResponder> queryResponders = 
                    connection.Query<CADIncidentResponder>(cadIncidentRespondersQuery, incidentIdParameters)
                        .Where(r => !string.IsNullOrEmpty(r.PersonnelId) && !string.IsNullOrEmpty(r.IncidentId));
                
                // Grouping on the personnel and call pair keeps one responder per pair even when
                // the unit has several 171 log rows for the same call. The first row of each group
                // wins, so its unit and times are the ones kept.
                IEnumerable<IGrouping<(string PersonnelId, string IncidentId), CADIncidentResponder>> queryRespondersGroups =
                    queryResponders.GroupBy(r => (r.PersonnelId!, r.IncidentId!));
                
                foreach (IGrouping<(string PersonnelId, string IncidentId), CADIncidentResponder> responder in queryRespondersGroups)
                {
                    // We only need one result from each conceptual responder group (basically, each 
                    // staff to incident mapping)
                    CADIncidentResponder record = responder.First();
                    
                    if (cadCalls.TryGetValue(record.IncidentId!, out CADIncidentRecord? incident)) 
                    {
                        incident.Responders.Add(record);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // As with notes, a responders failure is logged and the upload still runs.
            Logger.Error("Error executing responders query: {e}", e);
        }
        #endregion

        // lastRunData is not read here and is passed straight to the base class upload.
        return await DoPlainUpload(cadCalls.Values, lastRunData);
    }

    /// <summary>
    /// Folds the four per-service column sets into single comma-separated fields in the fixed order
    /// Police, Fire, Ambulance, Other, counting a service as present only when its priority is
    /// non-null. For example, police priority 1 with agency PD plus fire priority 2 with agency FD,
    /// and no ambulance or other, gives Agency PD,FD, AgencyType Police,Fire and Priority 1,2. The
    /// four outputs always hold the same number of segments, so position N refers to the same
    /// service in each.
    /// </summary>
    private static CADIncidentRecord ReduceIncident(UnreducedIncident incident)
    {
        bool police = incident.PriorityPolice != null;
        bool fire = incident.PriorityFire != null;
        bool ambulance = incident.PriorityAmbulance != null;
        bool other = incident.PriorityOther != null;

        // hadPrevious decides whether a separator goes before the next service; empty outputs mean
        // no service had a priority.
        bool hadPrevious = false;
        string agenciesReduced = "";
        string agencyTypesReduced = "";
        string dispositionsReduced = "";
        string prioritiesReduced = "";

        // A present service with a null agency or disposition still gets its slot, since appending
        // null to a string adds nothing, so a segment can be empty, as in ,FD.
        if (police)
        {
            hadPrevious = true;
            agenciesReduced += incident.AgencyPolice;
            agencyTypesReduced += "Police";
            dispositionsReduced += incident.DispositionPolice;
            prioritiesReduced += incident.PriorityPolice;
        }

        if (fire)
        {
            if (hadPrevious)
            {
                agenciesReduced += ",";
                agencyTypesReduced += ",";
                dispositionsReduced += ",";
                prioritiesReduced += ",";
            }
            
            hadPrevious = true;
            agenciesReduced += incident.AgencyFire;
            agencyTypesReduced += "Fire";
            dispositionsReduced += incident.DispositionFire;
            prioritiesReduced += incident.PriorityFire;
        }

        if (ambulance)
        {
            if (hadPrevious)
            {
                agenciesReduced += ",";
                agencyTypesReduced += ",";
                dispositionsReduced += ",";
                prioritiesReduced += ",";
            }
            
            hadPrevious = true;
            agenciesReduced += incident.AgencyAmbulance;
            agencyTypesReduced += "Ambulance";
            dispositionsReduced += incident.DispositionAmbulance;
            prioritiesReduced += incident.PriorityAmbulance;
        }

        // Other is the last block, so hadPrevious does not need to be set here.
        if (other)
        {
            if (hadPrevious)
            {
                agenciesReduced += ",";
                agencyTypesReduced += ",";
                dispositionsReduced += ",";
                prioritiesReduced += ",";
            }
            
            agenciesReduced += incident.AgencyOther;
            agencyTypesReduced += "Other";
            dispositionsReduced += incident.DispositionOther;
            prioritiesReduced += incident.PriorityOther;
        }

        // All three phone fields are joined whether or not they are null, and a null becomes an
        // empty segment. A record with only Phone set gives that number followed by two commas,
        // and one with none gives just two commas.
        var callerNumberReduced = $"{incident.Phone},{incident.PhoneWork},{incident.PhoneCell}";

        // Copies the scalar fields as they are and replaces the per-service columns with the four
        // folded strings.
        var reducedResult = new CADIncidentRecord
        {
            SysId = incident.SysId,
            Number = incident.Number,
            CaseNumber = incident.CaseNumber,
            IncidentType = incident.IncidentType,
            InitialIncidentType = incident.InitialIncidentType,
            CallerName = incident.CallerName,
            IncidentDate = incident.IncidentDate,
            Location = incident.Location,
            Latitude = incident.Latitude,
            Longitude = incident.Longitude,
            CallPosition = incident.CallPosition,
            CallTakerId = incident.CallTakerId,
            CallTakerName = incident.CallTakerName,
            CallSource = incident.CallSource,
            CallReceivedTime = incident.CallReceivedTime,
            CallPickupTime = incident.CallPickupTime,
            CallHangupTime = incident.CallHangupTime,
            ClosedAt = incident.ClosedAt,
            DispatchQueueAt = incident.DispatchQueueAt,
            Agency = agenciesReduced,
            AgencyType = agencyTypesReduced,
            Disposition = dispositionsReduced,
            Priority = prioritiesReduced,
            CallerNumber = callerNumberReduced
        };

        return reducedResult;
    }
    
    /// <summary>
    /// Changes and returns the same record so it can sit in the LINQ pipeline. When the setting is
    /// on, IncidentType is overwritten even if InitialIncidentType is null, and InitialIncidentType
    /// keeps its own value.
    /// </summary>
    private static CADIncidentRecord chooseIncidentType(CADIncidentRecord record, bool useInitialIncidentType)
    {
        if (useInitialIncidentType)
        {
            record.IncidentType = record.InitialIncidentType;
        }

        return record;
    }

    /// <summary>
    /// Row shape for the calls query: Dapper fills the properties whose names match the column
    /// aliases, and ReduceIncident turns each instance into a CADIncidentRecord.
    /// </summary>
    private class UnreducedIncident
    {
        public string? SysId { get; set; }
        
        public string? Number { get; set; }
        
        public string? CaseNumber { get; set; }
        
        public string? IncidentType { get; set; }
        
        public string? InitialIncidentType { get; set; }
        
        public string? CallerName { get; set; }
        
        public DateTime? IncidentDate { get; set; }
        
        public string? Location { get; set; }
        
        public string? Latitude { get; set; }
        
        public string? Longitude { get; set; }           
    
        public string? CallPosition { get; set; }
    
        public string? CallTakerId { get; set; }
    
        public string? CallTakerName { get; set; }
    
        public string? CallSource { get; set; }
        
        public DateTime? CallReceivedTime { get; set; }
    
        public DateTime? CallPickupTime { get; set; }
    
        public DateTime? CallHangupTime { get; set; }
    
        public DateTime? ClosedAt { get; set; }
    
        public DateTime? DispatchQueueAt { get; set; }
        
        /// <summary>
        /// Per-service columns; only the Priority property of each group decides whether
        /// ReduceIncident treats the service as present.
        /// </summary>
        public string? AgencyPolice { get; set; }
        
        public string? PriorityPolice { get; set; }
        
        public string? DispositionPolice { get; set; }
        
        public string? AgencyFire { get; set; }
        
        public string? PriorityFire { get; set; }
        
        public string? DispositionFire { get; set; }
        
        public string? AgencyAmbulance { get; set; }
        
        public string? PriorityAmbulance { get; set; }
        
        public string? DispositionAmbulance { get; set; }
        
        public string? AgencyOther { get; set; }
        
        public string? PriorityOther { get; set; }
        
        public string? DispositionOther { get; set; }
        
        /// <summary>
        /// The three phone columns that ReduceIncident joins into CallerNumber.
        /// </summary>
        public string? Phone { get; set; }
        
        public string? PhoneWork { get; set; }
        
        public string? PhoneCell { get; set; }

        /// <summary>
        /// Public parameterless constructor that Dapper can use to create each row object before
        /// setting its properties.
        /// </summary>
        public UnreducedIncident()
        {
            
        }
    }
}
