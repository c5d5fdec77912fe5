/*
 * Pulls the last hour of calls for service from a CentralSquare ProSuite CAD API, turns each into
 * a CADIncidentRecord with responders and notes, fills in unit timestamps from a per-call
 * analytics endpoint, and uploads the batch. DoWork drives the whole run: it gets a bearer token
 * (cached from the last run when present), pages through the search results by following each
 * page's Next link, converts the cores, then makes one analytics request per incident. The Config
 * object is shared by every request builder and carries the current token, so DoWork changes the
 * token and the request builders then read it. The token is handed back through the last-run data
 * so the next run can skip the login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD
{
    /// <summary>
    /// Quartz will not start a second run of this job while one is still executing, so two runs
    /// never compete over the cached token.
    /// </summary>
    [DisallowConcurrentExecution]
    [Connector("1.0.1", "CENTRAL_SQUARE_PRO_API")]
    [ConnectorVariable("base_uri", false, typeof(string), "Base URL*")]
    [ConnectorVariable("username", false, typeof(string), "Username*")]
    [ConnectorVariable("password", true, typeof(string), "Password*")]
    [ConnectorVariable("domain", false, typeof(string), "Domain (for Active Directory)")]
    public class CentralSquareProAPI : CADConnectorJob
    {
        /// <summary>
        /// Key under which the bearer token is kept in the last-run dictionary between runs.
        /// </summary>
        const string BearerTokenValue = "BEARER_TOKEN_VALUE";
        /// <summary>
        /// JSON property names match keys ignoring case only, so an underscore such as in Cfs_Cores
        /// or Access_Token must also appear in the JSON key.
        /// </summary>
        private readonly JsonSerializerOptions DefaultJsonOptions = new JsonSerializerOptions()
        {
            PropertyNameCaseInsensitive = true
        };

        public CentralSquareProAPI(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        public async override Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, dynamic> lastRunData)
        {
            Logger.Information("Running Central Square ProSuite API connector");

            // Stops with empty results when a required setting is not supplied; domain is optional
            // and is not checked.
            if (!QuartzUtils.CheckParams(Logger, context, "base_uri", "username", "password"))
                return new ConnectorRunResults();

            using var client = HttpClientFactory.CreateClient();

            var domain = context.MergedJobDataMap["domain"]?.ToString();
            // A blank domain is normalized to null so BuildRequestToken leaves the domain form
            // field out entirely.
            if (string.IsNullOrWhiteSpace(domain)) domain = null;
            Config config = new()
            {
                Client = client,
                BaseUri = context.MergedJobDataMap["base_uri"]?.ToString(),
                BearerToken = null,
                BearerTokenIsNew = false,
                Username = context.MergedJobDataMap["username"]?.ToString(),
                Password = context.MergedJobDataMap["password"]?.ToString(),
                Domain = domain  // Optional domain for Active Directory authentication
            };

            // Reusing the stored token avoids a login on every run; if it has expired, the retry
            // loop below replaces it.
            if (lastRunData.ContainsKey(BearerTokenValue))
                config.BearerToken = lastRunData[BearerTokenValue].ToString();

            ForeignCfsSearch? firstSearch = null;
            // The loop runs at most twice. A cached token that fails the search is cleared and one
            // fresh token is fetched; if a freshly issued token also fails, the run ends with
            // empty results instead of looping.
            bool retry = true;
            while (retry)
            {
                retry = false;
                if (config.BearerToken == null)
                {
                    ForeignToken token;
                    try
                    {
                        // The token request posts the password in the form body; the password is
                        // also passed to the helper in a separate list.
                        token = await HttpUtils.FromRequestedJson<ForeignToken>(Logger, config.Client, 
                            BuildRequestToken(config), 
                            DefaultJsonOptions,
                            [config.Password]);
                        // If the response has no access token, BearerToken stays null and the
                        // search is sent with an empty bearer value.
                        config.BearerToken = token.Access_Token;
                        config.BearerTokenIsNew = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to get bearer token");
                        return new ConnectorRunResults();
                    }
                }
                try
                {
                    firstSearch = await HttpUtils.FromRequestedJson<ForeignCfsSearch>(Logger, config.Client, 
                        BuildRequestCfsCores(config), 
                        DefaultJsonOptions);
                }
                catch (Exception ex)
                {
                    // A failure with a token obtained in this same run cannot be fixed by logging
                    // in again, so the run gives up here.
                    if (config.BearerTokenIsNew)
                    {
                        Logger.Error(ex, "Maybe bad bearer token");
                        return new ConnectorRunResults();
                    }
                    config.BearerToken = null;
                    retry = true;
                }
            }
            // Reaching this point means the last search in the loop succeeded, so firstSearch has
            // been assigned. Next is treated as a complete URL for the following page; null means
            // there are no more pages.
            string? nextSearchFromDate = firstSearch!.Next;
            // Concat is deferred, so no list is built while paging; the chain is only enumerated
            // by ToList further down.
            var cfsCores = firstSearch!.Cfs_Cores ?? Enumerable.Empty<ForeignCfsCore>();
            ForeignCfsSearch nextSearch;
            while (nextSearchFromDate != null)
            {
                try
                {
                    nextSearch = await HttpUtils.FromRequestedJson<ForeignCfsSearch>(Logger, config.Client, 
                        BuildRequestCfsCores(config, nextSearchFromDate), 
                        DefaultJsonOptions);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to get subsequent page of CFS cores");
                    // A failed page ends paging, but the cores already collected are still
                    // converted and uploaded.
                    break;
                }
                nextSearchFromDate = nextSearch.Next;
                if (nextSearch.Cfs_Cores != null)
                    cfsCores = cfsCores.Concat(nextSearch.Cfs_Cores);
            }

            // Cores without a CfsNumber are dropped, because that number becomes SysId, the key
            // for the analytics URL and for every responder and note.
            var incidents = cfsCores.Where(cfs => cfs.CfsNumber != null)
                .Select(cfs => ConvertToIncident(cfs))
                .ToList();

            ForeignAnalytics analytics;
            foreach (var incident in incidents)
            {
                try
                {
                    analytics = await HttpUtils.FromRequestedJson<ForeignAnalytics>(Logger, config.Client, 
                        BuildRequestAnalytics(config, incident.SysId!), 
                        DefaultJsonOptions);
                }
                catch (Exception ex)
                {
                    // A failed analytics call only leaves that incident's unit times null; the
                    // incident itself is still uploaded.
                    Logger.Warning(ex, "While getting analytics for {CfsNumber}", incident.SysId);
                    continue;
                }
                if (analytics.Unit != null)
                {
                    AddUnitTimes(incident, analytics.Unit);
                }
            }

            Dictionary<string, dynamic>? updatedLastRunData = null;
            // The token is stored for the next run only when one is held.
            if (config.BearerToken != null)
            {
                updatedLastRunData = new() { [BearerTokenValue] = config.BearerToken };
            }
            return await DoPlainUpload(incidents, lastRunData, updatedLastRunData);
        }

        #region Custom Functions

        /// <summary>
        /// Builds the password-grant token request as a form-encoded POST to BaseUri plus
        /// /api/token.
        /// </summary>
        private HttpRequestMessage BuildRequestToken(Config config)
        {
            var message = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(config.BaseUri + "/api/token"),
                
            };
            // Build form values, including domain if provided
            var formValues = new Dictionary<string, string?>
            {
                { "grant_type", "password" },
                { "username", config.Username },
                { "password", config.Password }
            };
            
            // Add domain if configured (for Active Directory authentication)
            if (config.Domain != null)
            {
                formValues.Add("domain", config.Domain);
            }
            
            message.Content = new FormUrlEncodedContent(formValues);
            return message;
        }
        /// <summary>
        /// Builds the search POST. The ?? binds after the +, so either overrideUri (a page's Next
        /// link) or BaseUri plus the search path is used. The body always asks for the hour ending
        /// now and is rebuilt on every call, so later pages carry a slightly later window.
        /// </summary>
        private HttpRequestMessage BuildRequestCfsCores(Config config, string? overrideUri = null)
        {
            var message = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(overrideUri ?? config.BaseUri + "/api/cad/v1/cfs_core/search"),
                Content = JsonContent.Create(new
                {
                    from_date = DateTime.UtcNow.AddHours(-1),
                    to_date = DateTime.UtcNow
                }),
            };
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.BearerToken);
            return message;
        }
        /// <summary>
        /// GET for one call's analytics, addressed by its CFS number; uses whatever token Config
        /// holds at call time.
        /// </summary>
        private HttpRequestMessage BuildRequestAnalytics(Config config, string cfsNumber)
        {
            var message = new HttpRequestMessage()
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(config.BaseUri + "/api/cad/v1/cfs_analytics/" + cfsNumber)
            };
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.BearerToken);
            return message;
        }

        /// <summary>
        /// Maps one CAD core to a record. Most single-valued fields come from the first list
        /// element: the first case number, the first incident code, the first disposition whose
        /// IsPrimary is true, and the first command log entry tagged complete as ClosedAt.
        /// Call-handling times that the core does not carry are set to null.
        /// </summary>
        private CADIncidentRecord ConvertToIncident(ForeignCfsCore cfs)
        {
            CADIncidentRecord record = new()
            {
                Agency = cfs.DispatchAgency?.Abbreviation,
                AgencyType = cfs.DispatchAgency?.Name,
                CallTakerId = cfs.CallTaker?.UniqueIdentifier,
                CallTakerName = cfs.CallTaker?.Username,
                CallerName = cfs.Reporter?.FreeformFullName,
                CallerNumber = cfs.Reporter?.FromPhoneNumber,
                CaseNumber = cfs.Case?.FirstOrDefault()?.CaseNumber,
                ClosedAt = ParseDateTime(cfs.CommandLog?.Where(log => log.Tag == "complete").FirstOrDefault()?.Timestamp),
                Disposition = cfs.Disposition?.Where(dispo => dispo.IsPrimary == true).FirstOrDefault()?.Code,
                IncidentDate = ParseDateTime(cfs.IncidentDateTime),
                IncidentType = cfs.IncidentCode?.FirstOrDefault()?.Code,
                Latitude = cfs.Address?.Latitude,
                Location = cfs.Address?.Street != null && cfs.Address?.City != null
                    ? cfs.Address.Street + ", " + cfs.Address.City
                    : cfs.Address?.Street + cfs.Address?.City,
                Longitude = cfs.Address?.Longitude,
                Number = cfs.CfsNumber,
                Priority = cfs.Priority,
                SysId = cfs.CfsNumber,
                CallHangupTime = null,
                CallPickupTime = null,
                CallPosition = null,
                CallReceivedTime = null,
                CallSource = null,
                DispatchQueueAt = null,
                InitialIncidentType = null
            };

            // One responder per unit, with UnitName taken from the unit number; all four times
            // start null and are filled later by AddUnitTimes, which matches on UnitName.
            foreach (var responder in cfs.Unit ?? Enumerable.Empty<ForeignUnit>())
            {
                CADIncidentResponder convertedResponder = new()
                {
                    IncidentId = cfs.CfsNumber,
                    PersonnelId = responder.Responder?.Username,
                    UnitName = responder.UnitNumber,
                    DispatchedBy = cfs.DispatchAgency?.DispatchedBy,
                    ResponderId = responder.Responder?.Username,
                    DispatchedAt = null,
                    EnrouteAt = null,
                    ArrivedAt = null,
                    ClearedAt = null,
                };
                record.Responders.Add(convertedResponder);
            }

            // Only command log entries tagged log become notes; the complete entry was used for
            // ClosedAt above.
            foreach (var log in cfs.CommandLog?.Where(log => log.Tag == "log") ?? Enumerable.Empty<ForeignCommandLog>())
            {
                CADIncidentRecordNote convertedNote = new()
                {
                    NoteId = Guid.NewGuid().ToString(),
                    IncidentId = cfs.CfsNumber,
                    Note = log.Text,
                    NoteBy = log.Creator?.Username,
                    NoteAt = ParseDateTime(log.Timestamp),
                };
                record.Notes.Add(convertedNote);
            }

            return record;
        }

        /// <summary>
        /// Copies analytics unit times onto the responder with the same unit name. When two
        /// responders share a unit name, only the first receives times, and a repeated analytics
        /// unit overwrites that same responder's values.
        /// </summary>
        private void AddUnitTimes(CADIncidentRecord incident, IEnumerable<ForeignAnalyticsUnit> units)
        {
            foreach (var unit in units)
            {
                // Without a unit number no responder can be matched, so the unit is skipped.
                if (unit.UnitNumber == null)
                {
                    Logger.Verbose("Ignoring unit with no unit number for incident {SysId}", incident.SysId);
                    continue;
                }
                var target = incident.Responders.Where(responder => responder.UnitName == unit.UnitNumber).FirstOrDefault();
                if (target == null)
                {
                    Logger.Verbose("Failed to associate unit {UnitNumber} with any responder for incident {SysId}", unit.UnitNumber, incident.SysId);
                    continue;
                }
                // Each time is parsed on its own; a missing or unparsable value leaves that field
                // null without affecting the others.
                target.DispatchedAt = ParseDateTime(unit.UnitTimes?.Dispatched);
                target.EnrouteAt = ParseDateTime(unit.UnitTimes?.Enroute);
                target.ArrivedAt = ParseDateTime(unit.UnitTimes?.OnScene);
                target.ClearedAt = ParseDateTime(unit.UnitTimes?.Available);
            }
        }

        /// <summary>
        /// Parses with invariant culture and round-trip kind: a trailing Z gives a Utc value, a
        /// string with an offset is converted to local time, and a string with no zone stays
        /// Unspecified.
        /// </summary>
        DateTime? ParseDateTime(string? s)
        {
            if (s == null) return null;

            DateTime? r;
            try
            {
                r = DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            }
            catch (Exception ex)
            {
                // A bad timestamp is logged and becomes null, so it never causes the rest of the
                // record or responder to be lost.
                Logger.Warning(ex, "Failed to parse datetime {String}", s);
                r = null;
            }
            return r;
        }

        /// <summary>
        /// Per-run settings, plus the mutable token state read by every request builder.
        /// </summary>
        private class Config
        {
            public required HttpClient Client { get; set; }
            public required string BaseUri { get; set; }
            public required string? BearerToken { get; set; }
            /// <summary>
            /// True only when the token was fetched during this run; the retry logic uses it to
            /// decide whether logging in again is pointless.
            /// </summary>
            public required bool BearerTokenIsNew { get; set; }
            public required string? Username { get; set; }
            public required string? Password { get; set; }
            public required string? Domain { get; set; }  // Optional: For Active Directory (DOMAIN\username)
        }

        /// <summary>
        /// One page of search results; Next holds the URL of the following page.
        /// </summary>
        private class ForeignCfsSearch
        {
            public string? Previous { get; set; }
            public string? Next { get; set; }
            public List<ForeignCfsCore>? Cfs_Cores { get; set; }
        }

        /// <summary>
        /// Shape of one call for service as returned by the search endpoint; every member may be
        /// absent.
        /// </summary>
        private class ForeignCfsCore
        {
            public string? CfsNumber { get; set; }
            public ForeignDispatchAgency? DispatchAgency { get; set; }
            public string? IncidentDateTime { get; set; }
            public List<ForeignCase>? Case { get; set; }
            public List<ForeignIncidentCode>? IncidentCode { get; set; }
            public ForeignReporter? Reporter { get; set; }
            public List<ForeignDisposition>? Disposition { get; set; }
            public ForeignAddress? Address { get; set; }
            public string? Priority { get; set; }
            public ForeignCallTaker? CallTaker { get; set; }
            public List<ForeignCommandLog>? CommandLog { get; set; }
            public List<ForeignUnit>? Unit { get; set; }
        }

        private class ForeignDispatchAgency
        {
            public string? Abbreviation { get; set; }
            public string? Name { get; set; }
            public string? DispatchedBy { get; set; }
        }
        private class ForeignCase
        {
            public string? CaseNumber { get; set; }
        }
        private class ForeignIncidentCode
        {
            public string? Code { get; set; }
        }
        private class ForeignReporter
        {
            public string? FromPhoneNumber { get; set; }
            public string? FreeformFullName { get; set; }
        }
        private class ForeignDisposition
        {
            public string? Code { get; set; }
            public bool? IsPrimary { get; set; }
        }
        private class ForeignAddress
        {
            public string? Street { get; set; }
            public string? City { get; set; }
            /// <summary>
            /// Coordinates are kept as strings and copied to the record unchanged.
            /// </summary>
            public string? Latitude { get; set; }
            public string? Longitude { get; set; }
        }

        private class ForeignToken
        {
            public string? Access_Token { get; set; }
        }

        /// <summary>
        /// A unit attached to the call in the search result; its UnitNumber is the key later
        /// matched against the analytics units.
        /// </summary>
        private class ForeignUnit
        {
            public string? UnitNumber { get; set; }
            public ForeignResponder? Responder { get; set; }
        }
        private class ForeignResponder
        {
            public string? Username { get; set; }
        }
        private class ForeignCallTaker
        {
            public string? Username { get; set; }
            public string? UniqueIdentifier { get; set; }
        }

        /// <summary>
        /// Tag separates entries: complete supplies the close time and log supplies notes.
        /// </summary>
        private class ForeignCommandLog
        {
            public string? Timestamp { get; set; }
            public ForeignCommandLogCreator? Creator { get; set; }
            public string? Text { get; set; }
            public string? Tag { get; set; }
        }
        private class ForeignCommandLogCreator
        {
            public string? Username { get; set; }
        }

        /// <summary>
        /// Per-unit times from the analytics endpoint, matched to responders by UnitNumber.
        /// </summary>
        private class ForeignAnalyticsUnit
        {
            public string? UnitNumber { get; set; }
            public ForeignAnalyticsUnitTimes? UnitTimes { get; set; }
        }
        /// <summary>
        /// Dispatched, Enroute, OnScene and Available map to DispatchedAt, EnrouteAt, ArrivedAt and
        /// ClearedAt respectively.
        /// </summary>
        private class ForeignAnalyticsUnitTimes
        {
            public string? Dispatched { get; set; }
            public string? Enroute { get; set; }
            public string? OnScene { get; set; }
            public string? Available { get; set; }
        }

        /// <summary>
        /// Only the unit list of the analytics response is read; when it is null, no unit times are
        /// applied.
        /// </summary>
        private class ForeignAnalytics
        {
            public List<ForeignAnalyticsUnit>? Unit { get; set; }
        }

        #endregion
    }
}
