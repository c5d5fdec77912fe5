/*
 * Pulls recent incidents from an HTTP API as a Quartz job, turns them into CAD incident records
 * with their notes and responders, and hands them to the base class upload. DoWork checks the job
 * parameters, builds a Config, calls Request, checks the status, deserializes a JSON list and
 * passes it through ConvertIdiosyncraticIncidents before DoPlainUpload. Each stage before the
 * conversion catches its own exception, logs it and returns an empty ConnectorRunResults, so a
 * failed run uploads nothing. Every timestamp in the response arrives as a string and is turned
 * into a UTC DateTime by UtcFromUnix.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;
using System.Net.Http;
using System.Text.Json;

namespace ObmeNo.Connectors.CAD
{
    /// <summary>
    /// Quartz will not start a second instance of this job key while one is still running, so a
    /// slow run cannot overlap the next scheduled one.
    /// </summary>
    [DisallowConcurrentExecution]
    [Connector("1.0.0", "CAD_10_8")]
    [ConnectorVariable("http.uri", false, typeof(string), "API base URI*")]
    [ConnectorVariable("http.username", false, typeof(string), "API key*")]
    [ConnectorVariable("http.password", true, typeof(string), "API secret*")]
    public class CAD_10_8 : CADConnectorJob
    {
        /// <summary>
        /// Width of the query window; 30 minutes gives timeFrom 1,800 seconds before timeTo.
        /// </summary>
        private const uint DefaultMinutesBack = 30u;
        /// <summary>
        /// Case-insensitive matching lets JSON keys such as "rpName" or "incident_id" bind to
        /// RpName and Incident_Id.
        /// </summary>
        private readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true };

        public CAD_10_8(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running 10-8 connector");

            // If any of the three keys is missing, the run ends here with empty results and no
            // request is sent.
            if (!QuartzUtils.CheckParams(Logger, context, new String[] { "http.uri", "http.username", "http.password" }))
            {
                return new ConnectorRunResults();
            }

            // BaseUri needs its trailing slash because Request appends the query string straight
            // after it, so "api/incidents" becomes "api/incidents/?timeFrom=...".
            Config config = new Config
            {
                Client = HttpClientFactory.CreateClient(),
                Username = context.MergedJobDataMap.GetString("http.username"),
                Password = context.MergedJobDataMap.GetString("http.password"),
                BaseUri = EnsureTrailingSlash(context.MergedJobDataMap.GetString("http.uri")),
            };

            // Request 
            HttpResponseMessage httpResponse;
            // Exceptions from the send (for example a network failure or timeout) end the run with
            // empty results instead of failing the job.
            try
            {
                httpResponse = await Request(config);
                Logger.Verbose("Sent GET request");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Sending GET request");
                return new ConnectorRunResults();
            }

            // Ensure success
            try
            {
                // EnsureSuccessStatusCode throws for any non-2xx status, which the catch below
                // turns into an empty result.
                httpResponse.EnsureSuccessStatusCode();
                Logger.Verbose("Received success status from GET request");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Received error status from GET request");
                return new ConnectorRunResults();
            }

            // Parse response
            IEnumerable<IdiosyncraticIncident>? idioIncidents;
            try
            {
                // Expected response is a list
                idioIncidents = JsonSerializer.Deserialize<List<IdiosyncraticIncident>>(await httpResponse.Content.ReadAsStringAsync(), JsonOptions);
                // If the body is the JSON literal null, Deserialize returns null and Count()
                // throws inside this try, so that case also ends in an empty result.
                Logger.Verbose("Successfully parsed {Count} JSON records from request", idioIncidents.Count());
            }
            catch (Exception e)
            {
                Logger.Error(e, "Parsing JSON from request");
                return new ConnectorRunResults();
            }

            // Convert
            List<CADIncidentRecord> incidents = ConvertIdiosyncraticIncidents(idioIncidents);
            // Conversion is one-to-one, so this count always equals the parsed count.
            Logger.Verbose("Converted into {Count} CADIncidentRecord objects", incidents.Count());

            // Upload
            return await DoPlainUpload(incidents, lastRunData);
        }

        /// <summary>
        /// Builds a GET with a basic auth header for the last DefaultMinutesBack minutes, expressed
        /// in Unix seconds.
        /// </summary>
        private async Task<HttpResponseMessage> Request(
            Config config
        )
        {
            HttpRequestMessage req = new HttpRequestMessage();

            // Define method
            req.Method = HttpMethod.Get;

            // Use basic client authentication
            req.Headers.Authorization = HttpUtils.BasicAuthHeader(config.Username, config.Password);

            // Contruct request url
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Both ends come from the same captured now, so the window is exactly 1,800 seconds
            // wide; with now at 1700001800 the query is timeFrom=1700000000&timeTo=1700001800.
            long timeFrom = now.AddMinutes(-DefaultMinutesBack).ToUnixTimeSeconds();
            long timeTo = now.ToUnixTimeSeconds();
            // Only digits go into the query, so no escaping is needed.
            req.RequestUri = new Uri($"{config.BaseUri}?timeFrom={timeFrom}&timeTo={timeTo}");

            Logger.Verbose("Sending GET request to {Uri}", req.RequestUri);
            
            return await config.Client.SendAsync(req);
        }

        /// <summary>
        /// Maps each API incident to one CADIncidentRecord; fields the API leaves null stay null.
        /// </summary>
        private List<CADIncidentRecord> ConvertIdiosyncraticIncidents(
            IEnumerable<IdiosyncraticIncident> idioIncidents
        )
        {
            List<CADIncidentRecord> newIncidents = new();
            // SysId joins IdPrefix and Id with a dash only when both are present: "A" and "12"
            // give "A-12", while only Id "12" gives "12".
            foreach (IdiosyncraticIncident idioIncident in idioIncidents)
            {
                // Create new record from idio record
                CADIncidentRecord newIncident = new CADIncidentRecord
                {
                    SysId = idioIncident.IdPrefix != null && idioIncident.Id != null ? idioIncident.IdPrefix + "-" + idioIncident.Id : idioIncident.IdPrefix + idioIncident.Id,
                    Number = idioIncident.Incident_Id,
                    CaseNumber = idioIncident.Incident_Id,
                    IncidentType = idioIncident.Type,
                    InitialIncidentType = idioIncident.Type,
                    CallerNumber = idioIncident.RpPhone,
                    CallerName = idioIncident.RpName,
                    IncidentDate = UtcFromUnix(idioIncident.Timestamp),
                    Priority = idioIncident.Priority,
                    Location = idioIncident.Location,
                    Latitude = idioIncident.Lat,
                    Longitude = idioIncident.Lng,
                    CallPosition = idioIncident.Dispatcher_Workstation,
                    CallTakerId = idioIncident.Dispatcher_Id,
                    CallTakerName = idioIncident.Dispatcher,
                    CallSource = idioIncident.Source_Name,
                    ClosedAt = UtcFromUnix(idioIncident.Timestamp_Closed),
                    ResponseArea = idioIncident.Jurisdiction,
                    RadioChannel = idioIncident.Channel,
                };

                // Comments may be absent; each note carries the parent SysId as IncidentId so it
                // stays tied to its incident.
                if (idioIncident.Comments is not null)
                {
                    foreach (IdiosyncraticNote idioNote in idioIncident.Comments)
                    {
                        CADIncidentRecordNote note = new CADIncidentRecordNote
                        {
                            IncidentId = newIncident.SysId,
                            NoteId = idioNote.Id,
                            Note = idioNote.Comment,
                            NoteBy = idioNote.Officer,
                            NoteAt = UtcFromUnix(idioNote.Timestamp),
                        };

                        newIncident.Notes.Add(note);
                    }
                }

                // Agency is filled by the first unit, in list order, whose Job is non-null while
                // Agency is still null: Jobs null, "Fire", "EMS" give "Fire".
                if (idioIncident.Units is not null)
                {
                    foreach (IdiosyncraticResponder idioResponder in idioIncident.Units)
                    {
                        // Copy to agency if we don't have a value
                        // There doesn't seem to be an obvious way to get this value otherwise
                        newIncident.Agency ??= idioResponder.Job;

                        // The unit Id fills both ResponderId and PersonnelId.
                        CADIncidentResponder responder = new CADIncidentResponder
                        {
                            IncidentId = newIncident.SysId,
                            ResponderId = idioResponder.Id,
                            PersonnelId = idioResponder.Id,
                            UnitName = idioResponder.Unit,
                            DispatchedAt = UtcFromUnix(idioResponder.Time_Dispatched),
                            EnrouteAt = UtcFromUnix(idioResponder.Time_Enroute),
                            ArrivedAt = UtcFromUnix(idioResponder.Time_OnScene),
                            ClearedAt = UtcFromUnix(idioResponder.Time_Complete),
                        };

                        newIncident.Responders.Add(responder);
                    }
                }

                // Commit
                newIncidents.Add(newIncident);
            }

            return newIncidents;
        }

        /// <summary>
        /// Reads a string of Unix seconds; null or any text long.TryParse rejects, such as
        /// "1700000000.5" or "", gives null.
        /// </summary>
        private DateTime? UtcFromUnix(string? unix)
        {
            if (unix is null)
            {
                return null;
            }

            // Convert
            if (!long.TryParse(unix, out long value))
            {
                return null;
            }
            // FromUnixTimeSeconds throws ArgumentOutOfRangeException for values outside its
            // supported range, and that exception is not caught anywhere in this file. The
            // DateTime it returns has Kind Unspecified even though its offset is zero, which is
            // why the next step marks it as UTC.
            DateTime utcTime = DateTimeOffset.FromUnixTimeSeconds(value).DateTime;

            // Set UTC kind
            return DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);
        }

        /// <summary>
        /// Appends "/" only when it is missing, so "api/incidents/" is left unchanged.
        /// </summary>
        private string EnsureTrailingSlash(string input)
        {
            if (!input.EndsWith('/'))
            {
                return input + "/";
            }
            return input;
        }

        /// <summary>
        /// Holds the per-run values that Request needs; required makes the initializer in DoWork
        /// set all four.
        /// </summary>
        private class Config
        {
            public required HttpClient Client { get; set; }
            public required string Username { get; set; }
            public required string Password { get; set; }
            public required string BaseUri { get; set; }
        }

        /// <summary>
        /// Shape of one incident in the JSON list; every scalar, including coordinates and
        /// timestamps, is read as a string.
        /// </summary>
        private class IdiosyncraticIncident
        {
            public string? Id { get; set; }
            public string? IdPrefix { get; set; }
            public string? Incident_Id { get; set; }
            public string? CallId { get; set; }
            public string? Code { get; set; }
            public string? Type { get; set; }
            public string? Priority { get; set; }
            public string? Channel { get; set; }
            public string? Source { get; set; }
            public string? Jurisdiction { get; set; }
            public string? Location { get; set; }
            public string? Lat { get; set; }
            public string? Lng { get; set; }
            public string? RpName { get; set; }
            public string? RpPhone { get; set; }
            public string? Timestamp { get; set; }
            public string? Dispatcher_Id { get; set; }
            public string? Dispatcher { get; set; }
            public string? Dispatcher_Workstation { get; set; }
            public string? Source_Name { get; set; }
            public string? Timestamp_Closed { get; set; }
            /// <summary>
            /// Comments and Units may be missing from the JSON, which is why the converter checks
            /// them for null before looping.
            /// </summary>
            public List<IdiosyncraticNote>? Comments { get; set; }
            public List<IdiosyncraticResponder>? Units { get; set; }
        }

        /// <summary>
        /// One comment on an incident; its Timestamp is Unix seconds as a string.
        /// </summary>
        private class IdiosyncraticNote
        {
            public string? Id { get; set; }
            public string? Comment { get; set; }
            public string? Officer { get; set; }
            public string? Timestamp { get; set; }
        }
        /// <summary>
        /// One unit assigned to an incident; each Time_ value is Unix seconds as a string, read by
        /// UtcFromUnix.
        /// </summary>
        private class IdiosyncraticResponder
        {
            public string? Id { get; set; }
            public string? Unit { get; set; }
            public string? Job { get; set; }
            public string? Time_Dispatched { get; set; }
            public string? Time_Enroute { get; set; }
            public string? Time_OnScene { get; set; }
            public string? Time_Complete { get; set; }
        }
    }
}
