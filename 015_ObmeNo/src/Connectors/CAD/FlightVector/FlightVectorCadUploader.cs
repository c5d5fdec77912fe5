/*
 * Serializes one CAD incident to JSON and uploads it through a presigned URL obtained from
 * AppConnectService, tracking progress in a ConnectorItemLog row keyed by connector Id and
 * incident SysId. UploadAsync first looks up the newest log for that pair and skips the incident
 * if it already has an UploadedAt time. Otherwise it reuses that row, or inserts and saves a new
 * one, before any upload work starts. The JSON is written to a uniquely named temp file, a temp
 * upload URL is requested with the connector token, and the file is sent there. Each outcome sets
 * the log Status, saves it and returns a matching FlightVectorUploadResult, and the temp file is
 * then deleted.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Serilog;

namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed class FlightVectorCadUploader : IFlightVectorCadUploader
{
    private readonly AppConnectService _appConnectService;
    /// <summary>
    /// Called once per upload so each call gets its own context, which is disposed when UploadAsync
    /// returns.
    /// </summary>
    private readonly Func<AppDBContext> _dbContextFactory;
    private readonly ILogger _logger;

    public FlightVectorCadUploader(AppConnectService appConnectService, Func<AppDBContext> dbContextFactory, ILogger logger)
    {
        _appConnectService = appConnectService;
        _dbContextFactory = dbContextFactory;
        _logger = logger;
    }

    public async Task<FlightVectorUploadResult> UploadAsync(CADIncidentRecord incident, ConnectorDto connector, CancellationToken cancellationToken = default)
    {
        // SysId is the log key, so without it the method fails before touching the database.
        if (string.IsNullOrWhiteSpace(incident.SysId))
        {
            return FlightVectorUploadResult.Failed("Incident SysId is required.");
        }

        await using var appDbContext = _dbContextFactory();
        // Ordering by CreatedAt descending picks the latest row when several exist for the same
        // key.
        ConnectorItemLog? existingLog = await appDbContext.ConnectorItemLogs
            .Where((ConnectorItemLog x) => x.ConnectorId == connector.Id && x.Key == incident.SysId)
            .OrderByDescending((ConnectorItemLog x) => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // A row without UploadedAt, such as one marked "Upload failed", falls through and is
        // reused, so a retry updates it instead of adding another.
        if (existingLog?.UploadedAt != null)
        {
            _logger.Verbose("FlightVector CAD incident {SysId} has already been uploaded for connector {ConnectorName}", incident.SysId, connector.Name);
            return FlightVectorUploadResult.SkippedAlreadyUploaded();
        }

        ConnectorItemLog uploadLog = existingLog ?? new ConnectorItemLog
        {
            ConnectorId = connector.Id,
            CreatedAt = DateTime.Now,
            Key = incident.SysId,
            UploadedAt = null,
            Status = "Begin uploading"
        };

        // Saved immediately so the attempt is recorded even if a later step throws.
        if (existingLog == null)
        {
            appDbContext.ConnectorItemLogs.Add(uploadLog);
            await appDbContext.SaveChangesAsync(cancellationToken);
        }

        // The N format gives 32 hex digits with no hyphens, so concurrent uploads never share a
        // file.
        string tempFilePath = Path.Combine(Path.GetTempPath(), $"flightvector-{Guid.NewGuid():N}.json");

        try
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                DateFormatString = "yyyy-MM-ddTHH:mm:ss"
            };
            string str = JsonConvert.SerializeObject(incident, settings);

            await File.WriteAllTextAsync(tempFilePath, str + Environment.NewLine, cancellationToken);

            TempUploadUrlResponse tempUploadUrlResponse = await _appConnectService.GetCadBrokerTempUpload(connector.Token, "application/json", cancellationToken);

            // A null response and a missing URL are both treated as failure, and the finally block
            // still removes the temp file.
            if (tempUploadUrlResponse?.URL == null)
            {
                uploadLog.Status = "Failed to get CAD broker temp upload URL";
                await appDbContext.SaveChangesAsync(cancellationToken);
                return FlightVectorUploadResult.Failed(uploadLog.Status);
            }

            await _appConnectService.UploadFileToPresignedUrl(tempUploadUrlResponse.URL, tempFilePath, "application/json");

            uploadLog.UploadedAt = DateTime.Now;
            uploadLog.Status = "Uploaded";
            await appDbContext.SaveChangesAsync(cancellationToken);

            _logger.Verbose("Uploaded FlightVector CAD incident {SysId} for connector {ConnectorName}", incident.SysId, connector.Name);
            return FlightVectorUploadResult.Uploaded();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to upload FlightVector CAD incident {SysId} for connector {ConnectorName}", incident.SysId, connector.Name);
            // UploadedAt stays null, so the next call for this incident retries using this row.
            uploadLog.Status = "Upload failed";
            await appDbContext.SaveChangesAsync(cancellationToken);
            return FlightVectorUploadResult.Failed(ex.Message);
        }
        finally
        {
            // Delete errors are only logged so they cannot replace the result already being
            // returned.
            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to delete temp FlightVector upload file {TempPath}", tempFilePath);
            }
        }
    }
}
