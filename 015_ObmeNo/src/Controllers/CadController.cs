/*
 * Receives CAD write commands (narrative, incident create, incident update, attachment) plus a
 * link call and a fetch call under the "cad" route, validates their JSON bodies and hands them to
 * ICadWriteDispatcher or IncidentFetchCoordinator. Each write action runs the same order:
 * TryAuthorize, null body or model state, operation id, its own field rules, then TooLong, then
 * builds a connector request with blank strings turned to null. ResultAsync turns the dispatcher's
 * CadWriteResponse into the HTTP status and body. The first failing check wins, answering 400 with
 * a CadWriteError of "invalid_request" and a message.
 */
using ObmeNo.Core.Connections;
using ObmeNo.Core.IncidentFetch;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System.Globalization;

namespace ObmeNo.Controllers;

[Route("cad")]
public class CadController : ControllerBase
{
    private readonly Serilog.ILogger _logger;
    private readonly IncidentFetchCoordinator _fetches;
    /// <summary>
    /// Identifies the calling connector from the request; both TryAuthorize and FetchIncident
    /// depend on it.
    /// </summary>
    private readonly LocalApiCallerKey _hubKey;
    private readonly ICadWriteDispatcher _writes;
    private readonly CadAttachmentOptions _attachmentOptions;

    /// <summary>
    /// All limits below count characters, except MaxWriteBodyBytes, which counts bytes.
    /// </summary>
    internal const int MaxOperationIdLength = 128;
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, used by RequestSizeLimit on every write action; attachment
    /// bodies describe the file by URL, size and hash, so they fit the same cap.
    /// </summary>
    internal const int MaxWriteBodyBytes = 1024 * 1024;
    internal const int MaxNameLength = 256;
    internal const int MaxFieldLength = 2048;
    internal const int MaxTextLength = 100000;
    internal const int MaxAttachmentIdLength = 128;
    internal const int MaxFileNameLength = 255;
    internal const int MaxDownloadUrlLength = 4096;

    public CadController(
        Serilog.ILogger logger, IncidentFetchCoordinator fetches, LocalApiCallerKey hubKey,
        ICadWriteDispatcher writes, CadAttachmentOptions? attachmentOptions = null)
    {
        _logger = logger;
        _fetches = fetches;
        _hubKey = hubKey;
        _writes = writes;
        // With no injected options a default CadAttachmentOptions is used, so AddAttachment can
        // read Enabled, DisabledReason and Allows without null checks.
        _attachmentOptions = attachmentOptions ?? new CadAttachmentOptions();
    }

    /// <summary>
    /// Adds a narrative line to an incident.
    /// </summary>
    [HttpPost("narrative")]
    [HubCallerOnly]
    [Microsoft.AspNetCore.Mvc.RequestSizeLimit(MaxWriteBodyBytes)]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status501NotImplemented)]
    public async Task<ActionResult> AddNarrative(
        [FromBody] CadNarrativeBody? body, CancellationToken cancellationToken)
    {
        // Authorization runs before any body check, so a caller without a hub connector gets 403
        // whatever it sent; refused is non-null exactly when this returns false.
        if (!TryAuthorize(out var connectorId, out var refused))
        {
            return refused!;
        }

        // A body that binds to null or fails model binding gets the generic invalid-body message
        // rather than a field-specific one.
        if (body is null || !ModelState.IsValid)
        {
            return InvalidBody();
        }

        var operationRefused = InvalidOperationId(body.OperationId);
        if (operationRefused is not null)
        {
            return operationRefused;
        }

        // Equal blank tests mean both are blank (true == true) or both are set (false == false);
        // only one set and one blank passes.
        if (string.IsNullOrWhiteSpace(body.CadIncidentId) == string.IsNullOrWhiteSpace(body.IncidentNumber))
        {
            return Invalid("Exactly one of cadIncidentId or incidentNumber is required.");
        }

        if (string.IsNullOrWhiteSpace(body.Text))
        {
            return Invalid("text is required.");
        }

        // Length checks come after the required checks, so a missing field reports as required;
        // null values are skipped.
        var tooLong = TooLong(
            ("cadIncidentId", body.CadIncidentId, MaxFieldLength),
            ("incidentNumber", body.IncidentNumber, MaxFieldLength),
            ("text", body.Text, MaxTextLength));
        if (tooLong is not null)
        {
            return tooLong;
        }

        // NullIfBlank sends the unused identifier as null rather than whitespace; Text goes
        // through as received, untrimmed.
        return await ResultAsync(_writes.AddNarrativeAsync(connectorId, new ConnectorCadNarrativeRequest
        {
            OperationId = body.OperationId,
            CadIncidentId = NullIfBlank(body.CadIncidentId),
            IncidentNumber = NullIfBlank(body.IncidentNumber),
            Text = body.Text
        }, cancellationToken));
    }

    [HttpPost("link")]
    public ActionResult LinkIncident([FromBody] CadLinkBody? body)
    {
        // Logs the requested incident id and answers 501 whatever the body holds; body may be
        // null, hence the null-conditional access.
        _logger.Information("CAD link requested for incident {IncidentId}", LogSafe.Value(body?.CadIncidentId));
        return NotImplementedForVendor();
    }

    /// <summary>
    /// Creates a CAD incident from a connector-shaped intake body.
    /// </summary>
    [HttpPost("incident/create")]
    [HubCallerOnly]
    [Microsoft.AspNetCore.Mvc.RequestSizeLimit(MaxWriteBodyBytes)]
    public async Task<ActionResult> CreateIncident(
        [FromBody] CadCreateIncidentBody? body, CancellationToken cancellationToken)
    {
        if (!TryAuthorize(out var connectorId, out var refused))
        {
            return refused!;
        }

        if (body is null || !ModelState.IsValid)
        {
            return InvalidBody();
        }

        var operationRefused = InvalidOperationId(body.OperationId);
        if (operationRefused is not null)
        {
            return operationRefused;
        }

        if (string.IsNullOrWhiteSpace(body.ProblemNatureName))
        {
            return Invalid("problemNatureName is required.");
        }

        // Example: latitude 40 with longitude missing gives false != true, so the pair is refused.
        if ((body.Latitude is null) != (body.Longitude is null))
        {
            return Invalid("latitude and longitude are set together or not at all.");
        }

        // After the pairing check, a null Latitude means Longitude is null too, so this demands a
        // location text or a full coordinate pair.
        if (string.IsNullOrWhiteSpace(body.Location) && body.Latitude is null)
        {
            return Invalid("location, or latitude and longitude, is required.");
        }

        // Example: latitude 91 falls outside the range pattern and is refused; an absent latitude
        // skips this check.
        if (body.Latitude is { } latitude and not (>= -90 and <= 90))
        {
            return Invalid("latitude must be between -90 and 90.");
        }

        if (body.Longitude is { } longitude and not (>= -180 and <= 180))
        {
            return Invalid("longitude must be between -180 and 180.");
        }

        // A blank phone is treated as absent and skips the E.164 test.
        var callbackPhone = NullIfBlank(body.CallbackPhone);
        if (callbackPhone is not null && !IsE164(callbackPhone))
        {
            return Invalid("callbackPhone must be in E.164 form, such as +15551234567.");
        }

        var tooLong = TooLong(
            ("agencyName", body.AgencyName, MaxNameLength),
            ("defaultAgencyName", body.DefaultAgencyName, MaxNameLength),
            ("problemNatureName", body.ProblemNatureName, MaxNameLength),
            ("location", body.Location, MaxFieldLength),
            ("callerLocation", body.CallerLocation, MaxFieldLength),
            ("callerName", body.CallerName, MaxFieldLength),
            ("methodOfCallReceived", body.MethodOfCallReceived, MaxFieldLength),
            ("referenceId", body.ReferenceId, MaxFieldLength),
            ("narrative", body.Narrative, MaxTextLength));
        if (tooLong is not null)
        {
            return tooLong;
        }

        // Every format requires minutes and ends in either a literal 'Z' or a zzz offset; seconds,
        // when given, come with a fraction of up to seven digits.
        DateTimeOffset? timeOccurred = null;
        var occurred = NullIfBlank(body.TimeOccurred);
        if (occurred is not null)
        {
            // The quoted 'Z' is matched as plain text and carries no offset, so AssumeUniversal is
            // what makes those values UTC instead of local time.
            if (!DateTimeOffset.TryParseExact(
                occurred, TimeOccurredFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return Invalid("timeOccurred must be an ISO 8601 time with an offset, such as 2026-10-13T18:00:00Z.");
            }

            // Normalizes to offset zero; for example, 18:00+02:00 becomes 16:00 UTC.
            timeOccurred = parsed.ToUniversalTime();
        }

        return await ResultAsync(_writes.CreateIncidentAsync(connectorId, new ConnectorCadCreateIncidentRequest
        {
            OperationId = body.OperationId,
            AgencyName = NullIfBlank(body.AgencyName),
            DefaultAgencyName = NullIfBlank(body.DefaultAgencyName),
            ProblemNatureName = body.ProblemNatureName,
            Location = NullIfBlank(body.Location),
            Latitude = body.Latitude,
            Longitude = body.Longitude,
            CallerLocation = NullIfBlank(body.CallerLocation),
            CallerName = NullIfBlank(body.CallerName),
            CallbackPhone = NullIfBlank(body.CallbackPhone),
            MethodOfCallReceived = NullIfBlank(body.MethodOfCallReceived),
            TimeOccurred = timeOccurred,
            Narrative = NullIfBlank(body.Narrative),
            ReferenceId = NullIfBlank(body.ReferenceId)
        }, cancellationToken));
    }

    /// <summary>
    /// Updates a CAD incident's problem nature by native reference.
    /// </summary>
    [HttpPost("incident/update")]
    [HubCallerOnly]
    [Microsoft.AspNetCore.Mvc.RequestSizeLimit(MaxWriteBodyBytes)]
    public async Task<ActionResult> UpdateIncident(
        [FromBody] CadUpdateIncidentBody? body, CancellationToken cancellationToken)
    {
        if (!TryAuthorize(out var connectorId, out var refused))
        {
            return refused!;
        }

        if (body is null || !ModelState.IsValid)
        {
            return InvalidBody();
        }

        var operationRefused = InvalidOperationId(body.OperationId);
        if (operationRefused is not null)
        {
            return operationRefused;
        }

        // ProblemNatureName is the only updatable field, so the "at least one field" rule below
        // amounts to requiring it.
        if (string.IsNullOrWhiteSpace(body.CadIncidentId))
        {
            return Invalid("cadIncidentId is required.");
        }

        if (string.IsNullOrWhiteSpace(body.ProblemNatureName))
        {
            return Invalid("At least one field to update is required.");
        }

        var tooLong = TooLong(
            ("cadIncidentId", body.CadIncidentId, MaxFieldLength),
            ("problemNatureName", body.ProblemNatureName, MaxNameLength));
        if (tooLong is not null)
        {
            return tooLong;
        }

        return await ResultAsync(_writes.UpdateIncidentAsync(connectorId, new ConnectorCadUpdateIncidentRequest
        {
            OperationId = body.OperationId,
            CadIncidentId = body.CadIncidentId,
            ProblemNatureName = body.ProblemNatureName
        }, cancellationToken));
    }

    /// <summary>
    /// Appends a file attachment to a CAD incident.
    /// </summary>
    [HttpPost("incident/attachment")]
    [HubCallerOnly]
    [Microsoft.AspNetCore.Mvc.RequestSizeLimit(MaxWriteBodyBytes)]
    public async Task<ActionResult> AddAttachment(
        [FromBody] CadAttachmentBody? body, CancellationToken cancellationToken)
    {
        if (!TryAuthorize(out var connectorId, out var refused))
        {
            return refused!;
        }

        if (body is null || !ModelState.IsValid)
        {
            return InvalidBody();
        }

        var operationRefused = InvalidOperationId(body.OperationId);
        if (operationRefused is not null)
        {
            return operationRefused;
        }

        if (string.IsNullOrWhiteSpace(body.CadIncidentId))
        {
            return Invalid("cadIncidentId is required.");
        }

        // Only ASCII letters and digits plus '-', '.', ':' and '_' pass; "img-01.jpg" is accepted,
        // "img 01" is refused for its space.
        var attachmentId = body.AttachmentId;
        if (attachmentId is null
            || attachmentId.Length is 0 or > MaxAttachmentIdLength
            || attachmentId.Any(c => !(char.IsAsciiLetterOrDigit(c) ||
                c is '-' or '.' or ':' or '_')))
        {
            return Invalid(
                $"attachmentId is required: up to {MaxAttachmentIdLength} letters, digits, '.', '_', ':' or '-'.");
        }

        // Refusing '/', '\\', control characters and the names "." and ".." leaves a bare file
        // name; spaces and other punctuation still pass.
        var fileName = body.FileName;
        if (fileName is null
            || fileName.Length is 0 or > MaxFileNameLength
            || fileName is "." or ".."
            || fileName.Any(c => c is '/' or '\\' || char.IsControl(c)))
        {
            return Invalid($"fileName is required: up to {MaxFileNameLength} characters, without a path.");
        }

        if (string.IsNullOrWhiteSpace(body.ContentType))
        {
            return Invalid("contentType is required.");
        }

        if (body.Bytes is null || body.Bytes < 1)
        {
            return Invalid("bytes is required and must be at least 1.");
        }

        var sha256 = body.Sha256;
        // Uri.IsHexDigit also accepts 'A' to 'F', so the char.IsUpper test is what enforces
        // lowercase.
        if (sha256 is null || sha256.Length != 64 || sha256.Any(c => !Uri.IsHexDigit(c) || char.IsUpper(c)))
        {
            return Invalid("sha256 is required as 64 lowercase hexadecimal characters.");
        }

        // Runs after the body checks, so a malformed body still gets 400 before a disabled agent
        // answers 501; this 501 carries a CadWriteError with the reason, unlike
        // NotImplementedForVendor.
        if (!_attachmentOptions.Enabled)
        {
            return StatusCode(StatusCodes.Status501NotImplemented,
                new CadWriteError("not_supported_by_vendor",
                    $"Attachments are disabled on this agent: {_attachmentOptions.DisabledReason}"));
        }

        var downloadUrl = body.DownloadUrl;
        // The string must parse as an absolute URI and pass _attachmentOptions.Allows; the parsed
        // Uri, not the raw string, is forwarded.
        if (downloadUrl is null
            || downloadUrl.Length is 0 or > MaxDownloadUrlLength
            || !Uri.TryCreate(downloadUrl, UriKind.Absolute, out var source)
            || !_attachmentOptions.Allows(source))
        {
            return Invalid(
                $"downloadUrl is required: an HTTPS storage URL of up to {MaxDownloadUrlLength} characters on an allowed host.");
        }

        var tooLong = TooLong(
            ("cadIncidentId", body.CadIncidentId, MaxFieldLength),
            ("contentType", body.ContentType, MaxNameLength));
        if (tooLong is not null)
        {
            return tooLong;
        }

        // Bytes.Value is non-null here because of the earlier bytes check.
        return await ResultAsync(_writes.AddAttachmentAsync(connectorId, new ConnectorCadAttachmentRequest
        {
            OperationId = body.OperationId,
            CadIncidentId = body.CadIncidentId,
            AttachmentId = attachmentId,
            FileName = fileName,
            ContentType = body.ContentType,
            Bytes = body.Bytes.Value,
            Sha256 = sha256,
            DownloadUrl = source
        }, cancellationToken));
    }

    /// <summary>
    /// Accepts a connector-supplied source CAD incident request.
    /// </summary>
    [HttpPost("incident/fetch")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status501NotImplemented)]
    public async Task<ActionResult> FetchIncident(
        [FromBody] CadFetchBody? body, CancellationToken cancellationToken)
    {
        // Logs before the hub check, so refused fetches are recorded too, with each value passed
        // through LogSafe.Value.
        _logger.Information(
            "CAD incident fetch requested for {IncidentId} as operation {OperationId}",
            LogSafe.Value(body?.CadIncidentId), LogSafe.Value(body?.OperationId));

        // Unlike TryAuthorize, this path accepts any connector id the key check returns, and the
        // 403 carries no body.
        if (!_hubKey.TryGetHubConnector(Request, out var callerConnectorId))
        {
            _logger.Warning("Refused a CAD incident fetch that did not come from the hub");
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        if (body is null)
        {
            // A null body answers with an anonymous "invalid_command" error, not a CadWriteError;
            // other body rules are left to the coordinator.
            return BadRequest(new { error = "invalid_command" });
        }

        var admission = await _fetches.AdmitAsync(callerConnectorId, body, cancellationToken);
        if (admission.Result != IncidentFetchAdmissionResult.Accepted)
        {
            _logger.Information(
                "CAD incident fetch {OperationId} not admitted: {Reason}",
                LogSafe.Value(body.OperationId), admission.Reason);
        }

        // Accepted maps to 202, Unsupported to 501, Invalid to 400 with the reason; any other
        // result answers 200 with accepted false and the reason.
        return admission.Result switch
        {
            IncidentFetchAdmissionResult.Accepted => StatusCode(
                StatusCodes.Status202Accepted,
                new CadFetchDispatchAccepted(true, null)),
            IncidentFetchAdmissionResult.Unsupported => NotImplementedForVendor(),
            IncidentFetchAdmissionResult.Invalid => BadRequest(new { error = admission.Reason }),
            _ => Ok(new CadFetchDispatchAccepted(false, admission.Reason))
        };
    }

    /// <summary>
    /// Shared by LinkIncident and an unsupported fetch; the anonymous error shape differs from
    /// CadWriteError.
    /// </summary>
    private ActionResult NotImplementedForVendor() =>
        StatusCode(StatusCodes.Status501NotImplemented,
            new { error = "not_supported_by_vendor" });

    /// <summary>
    /// Succeeds only when the hub key yields a connector id above zero; a zero or negative id is
    /// refused like a missing one.
    /// </summary>
    private bool TryAuthorize(out int connectorId, out ActionResult? refused)
    {
        refused = null;
        if (_hubKey.TryGetHubConnector(Request, out connectorId) && connectorId > 0)
        {
            return true;
        }

        _logger.Warning("Refused CAD write that did not come from the hub");
        refused = StatusCode(StatusCodes.Status403Forbidden,
            new CadWriteError("caller_not_authorized", null));
        return false;
    }

    /// <summary>
    /// Returns null when the id is present, not blank, at most 128 characters and free of control
    /// characters; a 129-character id or one with a tab is refused with the same message.
    /// </summary>
    private ActionResult? InvalidOperationId(string? operationId)
    {
        if (!string.IsNullOrWhiteSpace(operationId)
            && operationId.Length <= MaxOperationIdLength
            && !operationId.Any(char.IsControl))
        {
            return null;
        }

        return Invalid(
            $"operationId is required and is limited to {MaxOperationIdLength} characters.");
    }

    /// <summary>
    /// Checks fields in the order given and reports only the first that exceeds its limit; a null
    /// value compares as not over the limit.
    /// </summary>
    private ObjectResult? TooLong(params (string Name, string? Value, int Max)[] fields)
    {
        foreach (var (name, value, max) in fields)
        {
            if (value?.Length > max)
            {
                return Invalid($"{name} is limited to {max} characters.");
            }
        }

        return null;
    }

    private ObjectResult InvalidBody() =>
        Invalid("The request body is not valid JSON for this operation.");

    /// <summary>
    /// Every validation failure in the write actions funnels through here, giving one 400 shape
    /// with code "invalid_request".
    /// </summary>
    private ObjectResult Invalid(string message) =>
        StatusCode(StatusCodes.Status400BadRequest,
            new CadWriteError("invalid_request", message));

    /// <summary>
    /// Takes an already started task, so the dispatcher call is running before this awaits it; the
    /// dispatcher's status code and body pass through unchanged.
    /// </summary>
    private async Task<ActionResult> ResultAsync(Task<CadWriteResponse> response)
    {
        CadWriteResponse dispatched;
        try
        {
            dispatched = await response;
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            return new EmptyResult();
        }

        return StatusCode(dispatched.StatusCode, dispatched.Body);
    }

    /// <summary>
    /// E.164: a plus sign, a first digit that is not zero, then up to fifteen
    /// digits in all.
    /// </summary>
    private static bool IsE164(string value)
    {
        // Length 3 to 16 means the plus sign plus 2 to 15 digits; "+15551234567" (12 characters)
        // passes, "+0123" fails on its first digit and "+1" is too short.
        var length = value.Length;
        return length is >= 3 and <= 16
            && value[0] == '+'
            && value[1] is >= '1' and <= '9'
            && value.AsSpan(2).IndexOfAnyExceptInRange('0', '9') < 0;
    }

    private static readonly string[] TimeOccurredFormats =
    [
        "yyyy-MM-dd'T'HH:mm'Z'",
        "yyyy-MM-dd'T'HH:mmzzz",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz"
    ];

    /// <summary>
    /// Whitespace-only strings become null; any other value is returned as is, not trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
