/*
 * Fetches recent incidents from an HTTP CAD API, keeps the closed ones, converts them to
 * CADIncidentRecord objects and hands them to the base connector's DoPlainUpload. DoWork first
 * builds a ConnectorConfig from job data with ValidateConfiguration, then ProcessApiIncidents
 * requests a three-day window and fills a list owned by DoWork. The mapping helpers below turn
 * each API incident into a record with notes and responders. Fetch failures are logged and
 * rethrown to DoWork, which swallows them so the upload step still runs. Quartz's
 * DisallowConcurrentExecution keeps two runs of this job from overlapping.
 */
using System.Globalization;
using System.Text;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Newtonsoft.Json;
using Quartz;
using Quartz.Util;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// The time offsets are declared as strings and parsed to integers in ValidateConfiguration; the
/// fallback toggle defaults to false, so responders get no CreatedBy name unless it is turned on.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.0", "CAD_365_LABS_API")]
[ConnectorVariable("api.requesturl", false, typeof(string), "API Request URL")]
[ConnectorVariable("api.apikey", true, typeof(string), "API Key")]
[ConnectorVariable(
    "timeoffset.minutes",
    false,
    typeof(string),
    "Time Offset (Minutes, can be positive or negative)",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "timeoffset.seconds",
    false,
    typeof(string),
    "Time Offset (Seconds, can be positive or negative)",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "toggle.use_createdby_dispatchedby_fallback",
    false,
    typeof(bool),
    "Use CreatedBy as DispatchedBy Fallback",
    DefaultValue = "false",
    Scope = VariableScope.Both
)]
public class CAD365LabsApi(
    IHttpClientFactory httpClientFactory,
    ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory
) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Kept as a field because ProcessApiIncidents needs its own client, while the same parameter
    /// also goes to the base class.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;

    /// <summary>
    /// Returns early with empty results only when configuration is invalid; in every other case
    /// DoPlainUpload runs, even after an exception, with whatever records were collected before it.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(
        IJobExecutionContext context,
        Dictionary<string, object> lastRunData
    )
    {
        var results = new ConnectorRunResults();
        var incidentRecords = new List<CADIncidentRecord>();

        try
        {
            Logger.Information("Running CAD365LabsApi connector");

            if (!ValidateConfiguration(context, out var config))
            {
                // No upload is attempted here, unlike the error path further down.
                return results;
            }

            Logger.Debug(
                "Configuration validated successfully. requestUrl: {RaseUrl}",
                config!.RequestUrl
            );

            // Process incidents
            await ProcessApiIncidents(incidentRecords, config);

            Logger.Information(
                "Completed CAD365LabsApi connector execution. Retrieved {Count} incident records",
                incidentRecords.Count
            );
        }
        catch (Exception ex)
        {
            // Catching everything here is what lets the upload below run after a failed fetch; a
            // failed HTTP call leaves the list empty.
            Logger.Error(ex, "Unexpected error during CAD365LabsApi connector execution");
        }

        // Upload data
        return await DoPlainUpload(incidentRecords, lastRunData);
    }

    /// <summary>
    /// Returns false with a null config only when a required key is missing; bad offset values only
    /// log a warning and fall back to zero.
    /// </summary>
    private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
    {
        Logger.Debug("Validating CAD 365LabsApi connector configuration");

        if (
            !QuartzUtils.CheckParams(Logger, context, ["api.requesturl", "api.apikey"])
        )
        {
            config = null;
            Logger.Error("Required configuration parameters are missing. Stopping job.");
            return false;
        }

        // CheckParams passing is taken to mean both keys have values, hence the null-forgiving
        // operators.
        var requestUrl = context.MergedJobDataMap.GetString("api.requesturl")!;
        var apiKey = context.MergedJobDataMap.GetString("api.apikey")!;
        var timeOffsetMinutes = context.MergedJobDataMap.GetString("timeoffset.minutes");
        var timeOffsetSeconds = context.MergedJobDataMap.GetString("timeoffset.seconds");

        // Parse time offsets with validation
        int minutes = 0;
        int seconds = 0;

        // An empty or absent value is not an error and leaves the offset at zero; only text that
        // fails int parsing logs a warning.
        if (
            !string.IsNullOrEmpty(timeOffsetMinutes)
            && !int.TryParse(timeOffsetMinutes, out minutes)
        )
        {
            Logger.Warning(
                "Failed to parse time offset minutes value: {TimeOffsetMinutes}",
                timeOffsetMinutes
            );
            minutes = 0; // Reset to 0 if parsing fails
        }

        if (
            !string.IsNullOrEmpty(timeOffsetSeconds)
            && !int.TryParse(timeOffsetSeconds, out seconds)
        )
        {
            Logger.Warning(
                "Failed to parse time offset seconds value: {TimeOffsetSeconds}",
                timeOffsetSeconds
            );
            seconds = 0; // Reset to 0 if parsing fails
        }

        // The TimeSpan constructor totals mixed signs, so minutes "-90" and seconds "30" give
        // minus 1 hour 29 minutes 30 seconds.
        var timeOffset = new TimeSpan(0, minutes, seconds);
        Logger.Debug(
            "Using time offset of {TimeOffset} ({Minutes} minutes, {Seconds} seconds)",
            timeOffset,
            minutes,
            seconds
        );

        // Trimming the trailing slash means a configured URL ending in "/api/" produces
        // ".../api?..." when the query string is appended.
        config = new ConnectorConfig(
            requestUrl.TrimEnd('/'),
            apiKey,
            timeOffset,
            QuartzUtils.IsConnectorParameterTrue(context, "toggle.use_createdby_dispatchedby_fallback")
        );

        return true;
    }

    /// <summary>
    /// Appends into the caller's list, so records mapped before a failure stay in it; per-incident
    /// errors are logged and skipped, while request and parse errors are rethrown.
    /// </summary>
    private async Task ProcessApiIncidents(List<CADIncidentRecord> incidents, ConnectorConfig config)
    {
        using var httpClient = _httpClientFactory.CreateClient();

        try
        {
            Logger.Debug("Connecting to API at {BaseUrl}", config.RequestUrl);

            // Calculate date range for API call
            var now = DateTime.UtcNow;
            // The window runs from one day before to one day after the current UTC time. It is
            // sent as dates only, so the API sees three calendar days.
            var startDate = now.AddDays(-1); // Yesterday
            var endDate = now.AddDays(1); // Tomorrow

            // The "M-d-yyyy" format writes month and day without leading zeros, and the dashes are
            // literals, so the result does not change with the current culture. The values are not
            // URL-encoded; all of them are fixed text or digits.
            var queryParams = new List<string>
            {
                "IncludeSystemComments=false",
                "UseResponseClosed=false",
                $"StartDate={startDate:M-d-yyyy}",
                $"EndDate={endDate:M-d-yyyy}",
            };

            var url = $"{config.RequestUrl}?{string.Join("&", queryParams)}";
            Logger.Debug("Fetching incidents from {StartDate} to {EndDate}", startDate, endDate);

            var request = new HttpRequestMessage(HttpMethod.Get, url);

            // Add API key header
            if (!string.IsNullOrEmpty(config.ApiKey))
            {
                // The key goes in a header named SecretKey; an empty key sends the request without
                // it.
                request.Headers.Add("SecretKey", config.ApiKey);
            }

            Logger.Debug("Making API request to: {Url}", url);

            var response = await httpClient.SendAsync(request);
            // A non-success status throws HttpRequestException, which the catch below logs and
            // rethrows to DoWork.
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync();
            // The body must be a JSON array of incidents; a bare JSON null gives null and is
            // handled next, while an object body throws and reaches the general catch.
            var apiResponse = JsonConvert.DeserializeObject<List<Azure365LabsApiIncident>>(responseContent);

            if (apiResponse is null)
            {
                Logger.Warning("API returned null response");
                return;
            }

            Logger.Debug("Retrieved {Count} incidents from API", apiResponse.Count);

            // Process each incident
            foreach (var apiIncident in apiResponse)
            {
                try
                {
                    // Skip open incidents
                    if (string.IsNullOrEmpty(apiIncident.EndedAt))
                    {
                        Logger.Verbose("Skipping incident {Id} - not yet closed", apiIncident.Id);
                        continue;
                    }

                    var incidentRecord = MapApiIncidentToCADRecord(apiIncident, config.TimeOffset, config.UseCreatedByDispatchedByFallback);
                    incidents.Add(incidentRecord);

                    Logger.Verbose("Successfully processed incident {Id}", apiIncident.Id);
                }
                catch (Exception ex)
                {
                    // One bad incident is logged and skipped, and the loop goes on with the rest.
                    Logger.Error(
                        ex,
                        "Error processing incident {Id}: {Error}",
                        apiIncident.Id,
                        ex.Message
                    );
                }
            }
        }
        catch (HttpRequestException ex)
        {
            Logger.Error(ex, "HTTP error calling API: {Error}", ex.Message);
            throw;
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient reports a timeout as TaskCanceledException, so it is caught apart from
            // HTTP status errors.
            Logger.Error(ex, "API request timeout: {Error}", ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to process API incidents: {Error}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Builds one record from one API incident. Every timestamp goes through ParseDateTime with the
    /// same offset, so unparseable times become null instead of failing the incident.
    /// </summary>
    private CADIncidentRecord MapApiIncidentToCADRecord(
        Azure365LabsApiIncident apiIncident,
        TimeSpan timeOffset,
        bool useCreatedByDispatchedByFallback
    )
    {
        // Extract agency from first unit
        string? agency = null;
        // The agency comes from the first unit only; if that unit has no Agency, the record's
        // agency stays null even when later units have one.
        if (apiIncident.Units?.Any() == true)
        {
            agency = apiIncident.Units.FirstOrDefault()?.Agency;
        }

        // Extract caller info from calls
        var callerNumber = apiIncident.PhoneNumber;
        var callerName = apiIncident.Name;
        var callReceivedTime = apiIncident.StartedAt;
        var callTakenBy = apiIncident.Calls?.FirstOrDefault()?.TakenBy;
        // When any call exists, the first call's StartedAt replaces the incident's StartedAt as
        // the received time, even when that call's value is empty.
        if (apiIncident.Calls?.Count > 0)
        {
            callReceivedTime = apiIncident.Calls.FirstOrDefault()?.StartedAt;
        }

        // If CallerNumber is empty, populate with first call.PhoneNumber
        if (string.IsNullOrEmpty(callerNumber) && apiIncident.Calls?.Any() == true)
        {
            callerNumber = apiIncident.Calls.FirstOrDefault()?.PhoneNumber;
        }

        // CallTakerId and CallTakerName get the same value: the first call's TakenBy, or the
        // incident's CreatedBy when TakenBy is empty.
        var incidentRecord = new CADIncidentRecord
        {
            SysId = apiIncident.Id,
            Number = apiIncident.IncidentNumber,
            IncidentType = apiIncident.IncidentType,
            CallerNumber = callerNumber,
            CallerName = callerName,
            Agency = agency,
            IncidentDate = ParseDateTime(apiIncident.StartedAt, timeOffset),
            Priority = MapPriority(apiIncident.Priority),
            CallTakerId = string.IsNullOrEmpty(callTakenBy) ? apiIncident.CreatedBy : callTakenBy,
            CallTakerName = string.IsNullOrEmpty(callTakenBy) ? apiIncident.CreatedBy : callTakenBy,
            CallReceivedTime = ParseDateTime(callReceivedTime, timeOffset),
            ClosedAt = ParseDateTime(apiIncident.EndedAt, timeOffset),
        };

        // Set location information
        if (apiIncident.Location != null)
        {
            incidentRecord.Location = BuildLocationString(apiIncident.Location);

            // Set coordinates separately
            if (apiIncident.Location.Latitude.HasValue)
            {
                // Coordinates are written only when both are present, using invariant culture, so
                // 41.5 is always written as "41.5" and never "41,5".
                if (apiIncident.Location.Longitude.HasValue)
                {
                    incidentRecord.Latitude = apiIncident.Location.Latitude.Value.ToString(
                        CultureInfo.InvariantCulture
                    );
                    incidentRecord.Longitude = apiIncident.Location.Longitude.Value.ToString(
                        CultureInfo.InvariantCulture
                    );
                }
            }
        }

        // Set disposition from dispositions array (use first one)
        if (apiIncident.Dispositions?.Any() == true)
        {
            // Only the first disposition's Reason is kept; later dispositions and the Code field
            // are not copied.
            incidentRecord.Disposition = apiIncident.Dispositions.First().Reason;
        }

        // Process comments as notes
        if (apiIncident.Comments?.Any() == true)
        {
            foreach (var comment in apiIncident.Comments)
            {
                // Comments arrive as plain strings, so notes have no author or timestamp.
                var note = new CADIncidentRecordNote
                {
                    IncidentId = incidentRecord.SysId,
                    Note = comment,
                    NoteBy = null,
                    NoteAt = null,
                };
                incidentRecord.Notes.Add(note);
            }
        }

        // Process units as responders
        if (apiIncident.Units?.Any() == true)
        {
            foreach (var unit in apiIncident.Units)
            {
                // Every unit becomes one responder, with its assigned, en route, on scene and
                // cleared times mapped to the dispatch timeline.
                var responder = new CADIncidentResponder
                {
                    IncidentId = incidentRecord.SysId,
                    UnitName = unit.Name,
                    DispatchedBy = GetDispatchedBy(
                        apiIncident,
                        unit,
                        useCreatedByDispatchedByFallback
                    ),
                    DispatchedAt = ParseDateTime(unit.AssignedAt, timeOffset),
                    EnrouteAt = ParseDateTime(unit.EnRouteAt, timeOffset),
                    ArrivedAt = ParseDateTime(unit.OnSceneAt, timeOffset),
                    ClearedAt = ParseDateTime(unit.ClearedAt, timeOffset),
                };
                incidentRecord.Responders.Add(responder);
            }
        }

        return incidentRecord;
    }

    /// <summary>
    /// Joins the non-empty parts with single spaces: Address "12 Main St", ApartmentNumber "4B",
    /// City "Springfield", State "IL" gives "12 Main St Apt 4B Springfield IL". With no parts it
    /// returns an empty string.
    /// </summary>
    private static string BuildLocationString(Azure365LabsApiLocation location)
    {
        var locationParts = new List<string>();

        if (!string.IsNullOrEmpty(location.Address))
            locationParts.Add(location.Address);
        if (!string.IsNullOrEmpty(location.ApartmentNumber))
            locationParts.Add($"Apt {location.ApartmentNumber}");
        if (!string.IsNullOrEmpty(location.City))
            locationParts.Add(location.City);
        if (!string.IsNullOrEmpty(location.State))
            locationParts.Add(location.State);

        return string.Join(" ", locationParts);
    }

    /// <summary>
    /// Prefers the unit's first official whose name is not blank after trimming. Officials [null, "
    /// ", " Smith "] gives "Smith". Only when none qualifies and the toggle is on does it fall back
    /// to the trimmed CreatedBy. Otherwise it returns null.
    /// </summary>
    internal static string? GetDispatchedBy(
        Azure365LabsApiIncident apiIncident,
        Azure365LabsApiUnit unit,
        bool useCreatedByDispatchedByFallback
    )
    {
        var firstOfficial = unit.Officials
            ?.Select(value => value?.Trim())
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

        if (!string.IsNullOrWhiteSpace(firstOfficial))
        {
            return firstOfficial;
        }

        if (!useCreatedByDispatchedByFallback)
        {
            return null;
        }

        var createdBy = apiIncident.CreatedBy?.Trim();
        if (!string.IsNullOrWhiteSpace(createdBy))
        {
            return createdBy;
        }

        return null;
    }

    /// <summary>
    /// Normalises the casing of the three known levels, so "HIGH" becomes "High". Any other text,
    /// such as "Critical", passes through unchanged, and empty input gives null.
    /// </summary>
    private static string? MapPriority(string? priority)
    {
        if (string.IsNullOrEmpty(priority))
            return null;

        var mappedPriority = priority.ToLowerInvariant() switch
        {
            "high" => "High",
            "medium" => "Medium",
            "low" => "Low",
            _ => priority,
        };

        return mappedPriority;
    }

    /// <summary>
    /// Parses with invariant culture, sets the kind to Unspecified and adds the configured offset.
    /// A parsed 10:00 with an offset of -90 minutes becomes 08:30. A string that carries a zone or
    /// "Z" is first converted to the machine's local time by TryParse, and blank or unparseable
    /// input gives null.
    /// </summary>
    private static DateTime? ParseDateTime(string? dateStr, TimeSpan timeOffset)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
            return null;

        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
        {
            return DateTime.SpecifyKind(result, DateTimeKind.Unspecified).Add(timeOffset);
        }

        return null;
    }

    /// <summary>
    /// Built only by ValidateConfiguration; RequestUrl never ends in a slash.
    /// </summary>
    private record ConnectorConfig(
        string RequestUrl,
        string ApiKey,
        TimeSpan TimeOffset,
        bool UseCreatedByDispatchedByFallback
    );
}
/// <summary>
/// Newtonsoft fills these from the API's JSON by property name. Timestamps stay strings here and
/// are converted only during mapping, so a malformed time does not break deserialization.
/// </summary>
public class Azure365LabsApiIncident
{
    public List<Azure365LabsApiCall>? Calls { get; set; }
    public List<string>? Comments { get; set; }
    public string? CreatedBy { get; set; }
    public List<Azure365LabsApiDisposition>? Dispositions { get; set; }
    public string? EndedAt { get; set; }
    public string? Id { get; set; }
    public string? IncidentNumber { get; set; }
    public string? IncidentType { get; set; }
    public Azure365LabsApiLocation? Location { get; set; }
    public string? Name { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Priority { get; set; }
    public int? PriorityLevel { get; set; }
    public string? StartedAt { get; set; }
    public List<Azure365LabsApiUnit>? Units { get; set; }
    public string? Source { get; set; }
}

/// <summary>
/// Mapping reads only the first call, taking its time, taker and phone number.
/// </summary>
public class Azure365LabsApiCall
{
    public string? PhoneNumber { get; set; }
    public string? StartedAt { get; set; }
    public string? TakenBy { get; set; }
}

public class Azure365LabsApiDisposition
{
    public string? Code { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// Latitude and Longitude are nullable, and mapping writes them only when both are present.
/// </summary>
public class Azure365LabsApiLocation
{
    public string? Address { get; set; }
    public string? ApartmentNumber { get; set; }
    public string? BuildingNumber { get; set; }
    public string? City { get; set; }
    public string? CrossStreet { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string? State { get; set; }
}

/// <summary>
/// Officials drives the DispatchedBy choice; the four timestamp strings become the responder's
/// times.
/// </summary>
public class Azure365LabsApiUnit
{
    public string? Agency { get; set; }
    public string? AssignedAt { get; set; }
    public string? ClearedAt { get; set; }
    public string? EnRouteAt { get; set; }
    public bool? IsPrimary { get; set; }
    public string? Name { get; set; }
    public List<string>? Officials { get; set; }
    public string? OnSceneAt { get; set; }
    public string? Status { get; set; }
    public string? StatusChangedAt { get; set; }
}
