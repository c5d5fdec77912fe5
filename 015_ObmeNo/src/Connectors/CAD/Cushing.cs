/*
 * Reads closed calls from a SQL Server CAD database over a time window, builds them into incident
 * records with responders and narrative notes, and hands them to the base class's upload. DoWork
 * first checks the SQL settings and works out the window. It then runs one incident query whose
 * rows are grouped by SysId into a dictionary. A second query fetches notes and attaches them to
 * the same dictionary by matching IDs. The dictionary's values are uploaded at the end. Only the
 * incident query's outcome decides whether the run reaches the upload.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using Microsoft.Data.SqlClient;
using Quartz;
using Serilog;
using System.Net.Http;

namespace ObmeNo.Connectors.CAD
{
	/// <summary>
	/// Quartz does not run two instances of this job at once. The attributes declare the settings
	/// DoWork reads: time_begin and time_end are shown only when time_fixed is "true", and
	/// time_back falls back to "03:00".
	/// </summary>
	[DisallowConcurrentExecution]
	[Connector(version: "1.0.2", type: "CUSHING")]
	[ConnectorVariable("db.host", false, typeof(string), "Host*")]
	[ConnectorVariable("db.user", false, typeof(string), "Username*")]
	[ConnectorVariable("db.password", true, typeof(string), "Password*")]
	[ConnectorVariable("db.database", false, typeof(string), "Database name*")]
	[ConnectorVariable("time_back", false, typeof(string), "Time back to query (hh:mm, default 03:00, 3 hours)", DefaultValue = "03:00", Scope = VariableScope.Both)]
	// Fixed-interval parameters. When time_fixed is true, the connector uses time_begin / time_end as the query window instead of a rolling window from now minus time_back.
	[ConnectorVariable("time_fixed", false, typeof(bool), "Query over a fixed time interval instead of time back, for backfilling historical data", Scope = VariableScope.Both)]
	[ConnectorVariable("time_begin", false, typeof(string), "Fixed interval: beginning time (yyyy-MM-dd HH:mm, local server time)", Scope = VariableScope.Both)]
	[VisibleIf("time_begin", "time_fixed", "true")]
	[ConnectorVariable("time_end", false, typeof(string), "Fixed interval: end time (yyyy-MM-dd HH:mm, local server time)", Scope = VariableScope.Both)]
	[VisibleIf("time_end", "time_fixed", "true")]
	public class Cushing : CADConnectorJob
	{
		/// <summary>
		/// The base constructor takes dbContextFactory before appConnectService, the reverse of
		/// this constructor's order.
		/// </summary>
		public Cushing(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<Models.Data.AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
		{
		}

		public override async Task<ConnectorRunResults>DoWork(IJobExecutionContext context, Dictionary<string, object>lastRunData)
		{
			ConnectorRunResults ret = new ConnectorRunResults();

			// An invalid SQL configuration ends the run with an empty result, before any time
			// window or connection.
			if (!SQLUtils.CheckSQLConfiguration(Logger, context)) return ret;

			Logger.Information("Running Cushing connector...");
			// These are assigned only through the deconstruction below, which runs only when an
			// interval was produced.
			DateTimeOffset timeBegin;
			DateTimeOffset timeEnd;
			(DateTimeOffset timeBegin, DateTimeOffset timeEnd)? timeInterval = Utils.CalculateTimeInterval(
				QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"),
				QuartzUtils.TrimmedParam(context, "time_back"),
				new TimeSpan(3, 0, 0),
				QuartzUtils.TrimmedParam(context, "time_begin"),
				QuartzUtils.TrimmedParam(context, "time_end"),
				Logger
				);

			// A null interval ends the run with an empty result and nothing uploaded.
			if (timeInterval != null)
			{
				(timeBegin, timeEnd) = timeInterval.Value;
			}
			else
			{
				return ret;
			}

			// Keys follow the query's SysId format of Agency, two-digit year and CallId. For
			// example, Agency "PD", CallYear 2024 and CallId 517 give "PD-24-517". The comments
			// step later splits these keys apart again.
			Dictionary<string, CADIncidentRecord> incidentRecords = new();

			// The return statements sit inside this block, so the connection is disposed only
			// after the upload finishes.
			await using (SqlConnection sqlConnection = SQLUtils.OpenMSSQLConnection(Logger, context))
			{
				try
				{
					// Actual queries
					const string query = @"SELECT DISTINCT
	                            CONCAT(ccm.Agency, '-', RIGHT(CAST(ccm.CallYear AS VARCHAR(4)), 2), '-', ccm.CallId) as 'SysId',
	                            CONCAT(ccm.Agency, '-', RIGHT(CAST(ccm.CallYear AS VARCHAR(4)), 2), '-', ccm.CallId) as 'Number',
	                            ucr.Description as 'IncidentType',
	                            cp.Phone1 as 'CallerNumber',
	                            CONCAT(cp.Given1, ' ', cp.Name) as 'CallerName',
	                            ag.Name as 'Agency',
	                            ccm.DepartmentType as 'AgencyType',
	                            ccm.ReportedDate as 'IncidentDate',
	                            ccm.DispResponse as 'Disposition',
	                            CONCAT(ccm.LocStreetNumber, ' ', ccm.LocStreet) as 'Location',
	                            NULL AS 'Priority',
	                            ccm.LocLatitude as 'Latitude',
	                            ccm.LocLongitude as 'Longitude',
	                            cl1.TerminalUnit as 'CallPosition',
	                            cl1.BadgeName as 'CallTakerId',
	                            CONCAT(sm.Given1, ' ', sm.Name) as 'CallTakerName',
	                            NULL as 'CallSource',
	                            cl2.EntryTime as 'CallReceivedTime',
	                            cl1.EntryTime as 'ClosedAt',
	                            NULL as 'CallHangupTime',
	                            NULL as 'CallPickupTime',
	                            NULL as 'DispatchQueueAt',
	                            NULL as 'CaseNumber',

	                            -- Responders
	                            ccm.PrimaryUnit as 'ResponderId',
	                            ccm.PrimaryUnit as 'PersonnelId',
	                            ccm.PrimaryUnit as 'UnitName',
	                            cl1.BadgeName as 'DispatchedBy',
	                            ccm.DispDateTime as 'DispatchedAt',
	                            NULL AS 'EnrouteAt',
	                            NULL as 'ArrivedAt',
	                            NULL AS 'ClearedAt'
                            FROM dbo.ClosedCallMaster ccm
                            LEFT OUTER JOIN (
	                            SELECT CallID, Agency, CallYear, TerminalUnit, BadgeName, EntryTime, 
			                            ROW_NUMBER() OVER (PARTITION BY CallID, Agency, CallYear ORDER BY EntryTime) as rn
	                            FROM dbo.CallLog
	                            WHERE Event = 'CLOSE CALL'
                            ) cl1 ON ccm.CallID = cl1.CallID AND ccm.Agency = cl1.Agency AND ccm.CallYear = cl1.CallYear AND cl1.rn = 1
                            LEFT OUTER JOIN (
	                            SELECT CallID, Agency, CallYear, TerminalUnit, BadgeName, EntryTime,
			                            ROW_NUMBER() OVER (PARTITION BY CallID, Agency, CallYear ORDER BY EntryTime) as rn
	                            FROM dbo.CallLog
	                            WHERE Event = 'CALL CREATE'
                            ) cl2 ON ccm.CallID = cl2.CallID AND ccm.Agency = cl2.Agency AND ccm.CallYear = cl2.CallYear AND cl2.rn = 1
                            LEFT OUTER JOIN dbo.StaffMember sm WITH(NOLOCK) on cl1.BadgeName = sm.UserID
                            LEFT OUTER JOIN (
	                            SELECT CallID, Agency, CallYear, Phone1, Given1, Name,
			                            ROW_NUMBER() OVER (PARTITION BY CallID, Agency, CallYear ORDER BY Sequence) as rn
	                            FROM dbo.CallPerson
                            ) cp ON ccm.CallID = cp.CallID AND ccm.Agency = cp.Agency AND ccm.CallYear = cp.CallYear AND cp.rn = 1
                            LEFT OUTER JOIN dbo.Agency ag WITH(NOLOCK) on ccm.Agency = ag.AgencyID
                            LEFT OUTER JOIN dbo.ListUCR ucr WITH(NOLOCK) on ccm.UCRCode1 = ucr.Code
                            where ccm.ReportedDate BETWEEN @TimeBegin AND @TimeEnd;";

					Logger.Verbose("Executing incidents query: {query}", query);

					// Dapper maps the columns before ResponderId to CADIncidentRecord and those
					// from ResponderId onward to CADIncidentResponder. The lambda's return values
					// are discarded; the grouped results live in incidentRecords.
					sqlConnection.Query<CADIncidentRecord, CADIncidentResponder, CADIncidentRecord>(query, (i, r) =>
					{
						try
						{
							// If no existing incident exists with this ID, create it
							if (!incidentRecords.TryGetValue(i.SysId, out CADIncidentRecord? incidentRecord))
							{
								// The first row seen for a SysId supplies the incident fields.
								// Later rows with that SysId add only their responder.
								incidentRecord = i;
								incidentRecords.Add(incidentRecord.SysId, incidentRecord);
							}

							// A call with no PrimaryUnit yields a blank ResponderId, so its row
							// adds no responder.
							if (!string.IsNullOrWhiteSpace(r?.ResponderId))
							{
								// Check if an existing responder exists with this ID
								CADIncidentResponder? responder = incidentRecord.Responders.SingleOrDefault(x => x.ResponderId == r.ResponderId);
								// A responder is added only when none with the same ResponderId
								// exists. This keeps IDs unique, so the SingleOrDefault above
								// never finds two matches.
								if (responder is null)
								{
									responder = r;
									incidentRecord.Responders.Add(responder);
								}
							}

							return incidentRecord;
						}
						catch (Exception e)
						{
							Logger.Error(e, "Error parsing results");
							// A failing row is logged and skipped. Rows already grouped stay in
							// the dictionary.
							return null!;
						}
					}, new { TimeBegin = timeBegin.LocalDateTime, TimeEnd = timeEnd.LocalDateTime }, splitOn: "ResponderId");
				}
				catch (Exception e)
				{
					// If the incident query fails, the run returns an empty result and uploads
					// nothing, not even rows grouped before the failure.
					Logger.Error("Error executing incidents query: {e}", e);
					return ret;
				}

				// Get comments
				if (incidentRecords.Any())
				{
					try
					{
						// Each key is turned back into its CallId and Agency. The split yields at
						// most three parts, so later hyphens stay in the CallId: "PD-24-5-A" gives
						// Agency "PD" and CallId "5-A". Keys with fewer than three parts are
						// dropped.
						List<(string CallId, string Agency)?> callIds = incidentRecords.Keys.Select<string, (string CallId, string Agency)?>(sysId =>
						{
							string[] split = sysId.Split('-', 3);
							if (split.Length == 3)
							{
								return (split[2], split[0]);
							}
							return null;
						}).Where(x => x != null).ToList();

						if (callIds.Any())
						{
							// Dapper expands each list into an IN parameter list. CallIds and
							// agencies are filtered separately, so the query can return notes for
							// combinations that are not in the dictionary.
							List<string> callIdsList = callIds.Select(x => x?.CallId!).Distinct().ToList();
							List<string> agenciesList = callIds.Select(x => x?.Agency!).Distinct().ToList();

							// The year filter uses only the calendar years of the window bounds. A
							// window from 2023-12-31 to 2024-01-01 therefore matches CallYear 2023
							// and 2024. Empty or null note text is excluded.
							string commentsQuery = @"
                        SELECT
                            CONCAT(cn.Agency, '-', RIGHT(CAST(cn.CallYear AS VARCHAR(4)), 2), '-', cn.CallId) as 'IncidentId',
                            cn.BadgeName as 'NoteBy',
                            cn.Text as 'Note',
                            cn.EntryTime as 'NoteAt'
                        FROM CallNarrative cn WITH (NOLOCK)
                        WHERE cn.CallId IN @CallIds 
                            AND cn.Agency IN @Agencies
                            AND cn.CallYear BETWEEN YEAR(@TimeBegin) AND YEAR(@TimeEnd)
                            AND cn.Text IS NOT NULL
                            AND cn.Text <> '';";

							Logger.Verbose("Executing comments query: {query}", commentsQuery);
							// IncidentId is built with the same CONCAT format as SysId, so it can
							// be used directly as a dictionary key.
							IEnumerable<CADIncidentRecordNote> incidentRecordNotes = sqlConnection.Query<CADIncidentRecordNote>(commentsQuery, new { CallIds = callIdsList, Agencies = agenciesList, TimeBegin = timeBegin.LocalDateTime, TimeEnd = timeEnd.LocalDateTime });

							foreach (CADIncidentRecordNote note in incidentRecordNotes)
							{
								if (note.IncidentId != null)
								{
									// Notes whose ID matches no fetched incident are logged and
									// dropped. These come from the independent IN filters.
									if (incidentRecords.TryGetValue(note.IncidentId, out CADIncidentRecord? incidentRecord))
									{
										incidentRecord.Notes.Add(note);
									}
									else
									{
										Logger.Warning("Could not find incident record for IncidentId: {IncidentId}", note.IncidentId);
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						// A failure here is only logged. The upload still runs, with whatever
						// notes had been attached.
						Logger.Error("Error executing comments query: {e}", e);
					}
				}

				// The upload runs even when no incidents were found, and its result becomes the
				// run's result.
				return await DoPlainUpload(incidentRecords.Values, lastRunData);
			}
		}
	}
}
