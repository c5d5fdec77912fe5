/*
 * Exposes a local HTTP setup API for certificate pairing between a Capture and a DataAgent
 * installation, plus a background loop that rechecks certificate renewal each minute. The
 * controller is a thin pass-through: each action forwards the request values to one PairingManager
 * call and returns its result as the response body. Mutating requests carry the revision the
 * client last read from the status endpoint, and the manager receives it unchanged. The renewal
 * service shares the same PairingManager and logs a warning only when the combined failure and
 * expiry picture changes.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Antiforgery;
using SolleVia.Capture.Pairing;
using ObmeNo.Capture;
using Microsoft.AspNetCore.Mvc;

namespace SolleVia.Capture.Setup;

/// <summary>
/// The body cap is 32 * 1024 = 32768 bytes; the generated script refuses pairing files over 24576
/// bytes, leaving room for the JSON wrapper added by the approve request.
/// </summary>
[ApiController][Route("~/api/capture-setup")][LocalSetupAccess][RequireCaptureSetupEnabled][RequestSizeLimit(32 * 1024)]
public sealed class PairingApiController(PairingManager pairing):ControllerBase
{
 private PairingManager _pairing=pairing;
 /// <summary>
 /// Every request record starts with Revision, so each state-changing call is tied to the status
 /// snapshot the client based it on.
 /// </summary>
 public sealed record RevisionRequest(long Revision);public sealed record PrepareRequest(long Revision,string? Endpoint,int LifetimeDays);public sealed record ApprovalRequest(long Revision,PairingDocument Document,string Fingerprint,bool Migration);public sealed record ReceiptRequest(long Revision,MigrationReceipt Receipt);public sealed record RetireRequest(long Revision,Guid InstanceId,string Fingerprint);
 /// <summary>
 /// GetAndStoreTokens writes the cookie half of the antiforgery pair to the response and returns
 /// the request half; the script keeps the cookie in its web session and echoes the token as the
 /// X-XSRF-TOKEN header on every POST.
 /// </summary>
 [HttpGet("authorization")][AllowWhenCaptureSetupDisabled]public object Authorization([FromServices]IAntiforgery antiforgery)=>new{token=antiforgery.GetAndStoreTokens(HttpContext).RequestToken};
 [HttpGet]public object Status()=>_pairing.Status();
 /// <summary>
 /// Endpoint and lifetime are passed unchecked; the script prompts for 365, 730 or 1095 days but
 /// this action does not enforce that range.
 /// </summary>
 [HttpPost("prepare")]public object Prepare(PrepareRequest request)=>_pairing.Prepare(request.Revision,request.Endpoint,request.LifetimeDays);
 [HttpPost("renew")]public object Renew(RevisionRequest request)=>_pairing.Renew(request.Revision);
 /// <summary>
 /// pending defaults to false, so a plain GET exports the current pairing document rather than a
 /// pending one.
 /// </summary>
 [HttpGet("export")]public object Export([FromQuery]bool pending=false)=>_pairing.Export(pending);
 /// <summary>
 /// The origin always uses localhost with the port this connection arrived on, whatever host name
 /// the caller used, so the script talks to the same listener on the service computer; the
 /// placeholder __ORIGIN__ is replaced before the text is encoded as UTF-8 and sent as
 /// capture-setup.ps1.
 /// </summary>
 [HttpGet("script")]public IActionResult Script(){var origin=$"{HttpContext.Request.Scheme}://localhost:{HttpContext.Connection.LocalPort}/api/capture-setup";var script=@"# Run on the installed service computer.
# This calls the same local API as the UI; it never changes execution policy.
param(
    [ValidateSet('Prepare','Import','PairLocal','ConfigureDelivery','Enroll','Renew')]
    [string] $Action = 'Prepare',
    [string] $PairingFile,
    [string] $ExportPath = './public-pairing.json'
)
$ErrorActionPreference = 'Stop'
$setupOrigin = '__ORIGIN__'
$session = [Microsoft.PowerShell.Commands.WebRequestSession]::new()
$authorization = Invoke-RestMethod ""$setupOrigin/authorization"" -WebSession $session
function Read-Setup([string] $Route = '') {
    Invoke-RestMethod ""$setupOrigin$Route"" -WebSession $session
}
function Write-Setup([string] $Route, $Value) {
    Invoke-RestMethod ""$setupOrigin$Route"" -Method Post -WebSession $session -Headers @{ 'X-XSRF-TOKEN' = $authorization.token } -ContentType 'application/json' -Body ($Value | ConvertTo-Json -Depth 12 -Compress)
}
function Confirm-Setup([string] $Message) {
    if ((Read-Host ""$Message Type YES to continue"") -cne 'YES') { throw 'Setup cancelled. No further changes applied.' }
}
$status = Read-Setup
switch ($Action) {
    'Prepare' {
        $endpoint = $status.endpoint
        if ($status.application -eq 'capture') { $endpoint = Read-Host 'Capture HTTPS delivery address, including port' }
        $days = [int](Read-Host 'Certificate lifetime in days (365, 730, or 1095)')
        $status = Write-Setup '/prepare' @{ revision = $status.revision; endpoint = $endpoint; lifetimeDays = $days }
    }
    'Import' {
        if (-not $PairingFile -or (Get-Item -LiteralPath $PairingFile).Length -gt 24576) { throw 'Choose a public pairing file no larger than 24 KB.' }
        $peer = Write-Setup '/preview' (Get-Content -Raw -LiteralPath $PairingFile | ConvertFrom-Json)
        Write-Host ""Peer: $($peer.application) $($peer.instanceId) $($peer.endpoint)""
        Write-Host ""Fingerprint: $($peer.fingerprint)""
        $fingerprint = Read-Host 'Enter the fingerprint shown on the other application'
        $status = Write-Setup '/approve' @{ revision = $status.revision; document = $peer; fingerprint = $fingerprint; migration = $false }
    }
    'PairLocal' {
        if ($status.application -ne 'dataagent') { throw 'Run PairLocal from the DataAgent script.' }
        $peer = Read-Setup '/local'
        Confirm-Setup ""Approve the installed Capture service $($peer.instanceId)?""
        $null = Write-Setup '/local' @{ expectedInstanceId = $peer.instanceId; revision = $status.revision }
        Write-Host 'Review and activate the delivery listener in Capture before enrollment.'
    }
    'ConfigureDelivery' {
        if ($status.application -ne 'capture') { throw 'Run ConfigureDelivery from the Capture script.' }
        $delivery = Read-Setup '/delivery'
        $bind = Read-Host 'Local listening IP (127.0.0.1 for same-computer setup)'
        Confirm-Setup ""Enable managed mTLS delivery at $($status.endpoint), listening on $bind? Existing consumers must trust this certificate.""
        $null = Write-Setup '/delivery' @{ baseRevision = $delivery.savedRevision; bindAddress = $bind; confirmListenerChange = $true }
        Write-Host 'Listener settings saved. Review the required restart in the Capture UI.'
    }
    'Enroll' {
        if ($status.application -ne 'dataagent') { throw 'Run Enroll from the DataAgent script.' }
        $bindings = Read-Setup '/bindings'
        $status.peers | Select-Object instanceId, endpoint | Format-Table
        $captureId = [guid](Read-Host 'Approved Capture installation ID')
        $peer = $status.peers | Where-Object { [guid]$_.instanceId -eq $captureId } | Select-Object -First 1
        if (-not $peer) { throw 'Approve this Capture before enrollment.' }
        Write-Host ""Agent ID: $($status.instanceId), certificate reference: $($status.certificateReference)""
        $connectionId = [guid](Read-Host 'Connection ID from Connections administration')
        $tenantId = [long](Read-Host 'Expected tenant ID')
        $cloudOrigin = Read-Host 'HTTPS Connections base URL'
        Confirm-Setup 'Save this binding and attempt enrollment with its one-time code?'
        $secret = Read-Host 'Enrollment code (not saved in this script)' -AsSecureString
        $secretPointer = [Runtime.InteropServices.Marshal]::SecureStringToBSTR($secret)
        try {
            $enrollmentCode = [Runtime.InteropServices.Marshal]::PtrToStringBSTR($secretPointer)
            $value = @{ binding = @{ connectionId = $connectionId; tenantId = $tenantId; agentId = $status.instanceId; captureInstanceId = $captureId; certificateReference = $status.certificateReference; enrollmentCode = $enrollmentCode; localEndpoint = @{ endpoint = $peer.endpoint } }; connectionsBaseUrl = $cloudOrigin; enabled = $true; requestTimeoutSeconds = 60; deliveryDeadlineSeconds = 300; maxAttempts = 3 }
            $null = Write-Setup '/bindings' @{ revision = $bindings.revision; value = $value }
        } finally {
            [Runtime.InteropServices.Marshal]::ZeroFreeBSTR($secretPointer)
            $enrollmentCode = $null
            $value = $null
            $secret.Dispose()
        }
        Write-Host 'Enrollment requested. Check cloud authorization and delivery separately in the UI. If the result is uncertain, issue a new enrollment code.'
    }
    'Renew' { $status = Write-Setup '/renew' @{ revision = $status.revision } }
}
if ($Action -eq 'Prepare') {
    if (Test-Path -LiteralPath $ExportPath) { Confirm-Setup ""Replace the public pairing file at $ExportPath?"" }
    Read-Setup '/export' | ConvertTo-Json | Set-Content -LiteralPath $ExportPath -Encoding UTF8
    Write-Host 'Public pairing file exported. Compare fingerprints before approving it on the other computer.'
}";return File(System.Text.Encoding.UTF8.GetBytes(script.Replace("__ORIGIN__",origin)),"text/plain","capture-setup.ps1");}
 /// <summary>
 /// The expected peer is the opposite application: a Capture instance only previews DataAgent
 /// documents and any other instance previews Capture documents, checked against the current UTC
 /// time. When Validate returns, the document is echoed unchanged so the script can send it back
 /// inside the approve request.
 /// </summary>
 [HttpPost("preview")]public object Preview(PairingDocument document){PairingProtocol.Validate(document,_pairing.Status().Application=="capture"?"dataagent":"capture",DateTimeOffset.UtcNow);return document;}
 /// <summary>
 /// Migration is forwarded as given; the script's Import action always sends false.
 /// </summary>
 [HttpPost("approve")]public object Approve(ApprovalRequest request)=>_pairing.Approve(request.Revision,request.Document,request.Fingerprint,request.Migration);
 /// <summary>
 /// The peer id comes from the route, constrained to a GUID, while the revision comes from the
 /// body.
 /// </summary>
 [HttpPost("peers/{id:guid}/remove")]public object Remove(Guid id,RevisionRequest request)=>_pairing.Remove(request.Revision,id);
 /// <summary>
 /// The migration routes stage, receipt, activate and finalize each map to one manager call; any
 /// ordering between them is left to PairingManager.
 /// </summary>
 [HttpPost("migration/stage")]public object Stage(RevisionRequest request)=>_pairing.StageIssuer(request.Revision);
 [HttpPost("migration/receipt")]public object Receipt(ReceiptRequest request)=>_pairing.AcceptReceipt(request.Revision,request.Receipt);
 [HttpPost("migration/activate")]public object Activate(RevisionRequest request)=>_pairing.ActivateIssuer(request.Revision);
 [HttpPost("migration/finalize")]public object FinalizeMigration(RevisionRequest request)=>_pairing.FinalizeIssuer(request.Revision);
 [HttpPost("migration/retire-peer")]public object Retire(RetireRequest request)=>_pairing.RetirePeerIssuer(request.Revision,request.InstanceId,request.Fingerprint);
}
/// <summary>
/// A null provisioned delegate means the check always runs; a delegate returning false pauses
/// checks without ending the loop.
/// </summary>
public sealed class PairingRenewalService(PairingManager pairing,Microsoft.Extensions.Logging.ILogger<PairingRenewalService> logger,Func<bool>? provisioned=null):Microsoft.Extensions.Hosting.BackgroundService
{
 /// <summary>
 /// lastWarning holds the last composed failure/leaf/issuer key so the same condition is logged
 /// once, not every minute.
 /// </summary>
 private PairingManager _pairing=pairing;private Microsoft.Extensions.Logging.ILogger<PairingRenewalService> _logger=logger;private Func<bool>? _provisioned=provisioned;private string? lastWarning;
 /// <summary>
 /// The key is rebuilt on every pass and stored even when nothing is wrong, so a condition that
 /// clears and later returns is logged again. Only I/O, cryptographic, access and PairingException
 /// failures are caught; any other exception ends ExecuteAsync. A caught failure leaves lastWarning
 /// untouched. Cancellation surfaces through Task.Delay and stops the loop. Example: leaf 20 days,
 /// issuer 200 days, no failure gives key ":30:365" and one warning.
 /// </summary>
 protected override async Task ExecuteAsync(CancellationToken stoppingToken){while(!stoppingToken.IsCancellationRequested){try{if(_provisioned?.Invoke()==false){await Task.Delay(TimeSpan.FromMinutes(1),stoppingToken);continue;}_pairing.CheckRenewal();var status=_pairing.Status();var leaf=WarningWindow(status.Leaf?.DaysRemaining,7,30,60);var issuer=WarningWindow(status.Issuer?.DaysRemaining,30,90,180,365);var warning=$"{status.Failure}:{leaf}:{issuer}";if(warning!=lastWarning){if(status.Failure!=null||leaf!=null||issuer!=null)Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger,"Capture certificate attention required: failure {FailureCode}, leaf expiry window {LeafDays}, issuer expiry window {IssuerDays}. Open Capture setup",status.Failure,leaf,issuer);}lastWarning=warning;}catch(Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or PairingException){Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger,"Capture certificate check failed ({FailureType}); open Capture setup to repair it",ex.GetType().Name);}await Task.Delay(TimeSpan.FromMinutes(1),stoppingToken);}}
 /// <summary>
 /// Returns the first threshold in argument order that days does not exceed, so with ascending
 /// thresholds it picks the tightest window: days 20 with 7, 30, 60 gives 30; days 5 gives 7; days
 /// 100 gives null; a negative value gives the first threshold.
 /// </summary>
 private static int? WarningWindow(int? days,params int[] thresholds){return days==null?null:thresholds.Where(value=>days<=value).Cast<int?>().FirstOrDefault();}
}
