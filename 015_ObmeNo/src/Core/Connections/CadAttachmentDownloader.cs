using System.Net.Http;
using System.Security.Cryptography;
using ObmeNo.Core.Staging;
using SolleVia.DataAgent.Workers.CST.Core;
using Serilog;

namespace ObmeNo.Core.Connections;

/// <summary>
/// Copies a presigned CAD attachment URL to the staging folder, checking the URL against
/// <see cref="CadAttachmentOptions"/> and the file against the attachment policy (type, size,
/// signature) and the request's size and SHA-256.
/// </summary>
public sealed class CadAttachmentDownloader
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AgentStagingFolder _folder;
    private readonly CadAttachmentOptions _options;
    private readonly ILogger _logger;

    public CadAttachmentDownloader(IHttpClientFactory httpClientFactory, AgentStagingFolder folder, CadAttachmentOptions options, ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        _folder = folder;
        _options = options;
        _logger = logger.ForContext<CadAttachmentDownloader>();
    }

    public string StagingDirectory => _folder.Directory;

    public bool Enabled => _options.Enabled;

    public string? DisabledReason => _options.DisabledReason;

    public void PrepareStaging() => _folder.Prepare();

    /// <summary>
    /// Downloads the attachment. A refused or failed download comes back as
    /// <see cref="CadAttachmentDownload.Failure"/>, never as an exception (cancellation aside).
    /// </summary>
    public async Task<CadAttachmentDownload> DownloadAsync(ConnectorCadAttachmentRequest request, AttachmentPolicy policy, CancellationToken cancellationToken)
    {
        if (!_options.Allows(request.DownloadUrl))
            return Fail(ConnectorCadWriteOutcome.Rejected, "attachment_url_refused", "The attachment URL is not an allowed HTTPS host.");

        var type = policy.Find(request.ContentType);
        if (type is null)
            return Fail(ConnectorCadWriteOutcome.Rejected, "attachment_type_refused", $"The attachment type {request.ContentType} is not accepted.");

        if (request.Bytes < 1 || request.Bytes > policy.MaxBytes)
            return Fail(ConnectorCadWriteOutcome.Rejected, "attachment_too_large", $"The attachment must be between 1 and {policy.MaxBytes} bytes.");

        var path = _folder.NewPath();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(_options.DownloadTimeout);

            var client = _httpClientFactory.CreateClient("CadAttachmentDownload");
            using var response = await client.GetAsync(request.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                _folder.Delete(path, request.OperationId);
                return Fail(ConnectorCadWriteOutcome.Unavailable, "attachment_download_failed", $"The attachment download answered {(int)response.StatusCode}.");
            }

            var header = new byte[policy.SignatureLength];
            var headerLength = 0;
            long length = 0;
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(timeout.Token))
            await using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    length += read;
                    if (length > request.Bytes)
                        break;
                    var copy = Math.Min(read, header.Length - headerLength);
                    if (copy > 0)
                    {
                        Array.Copy(buffer, 0, header, headerLength, copy);
                        headerLength += copy;
                    }
                    sha256.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                }
            }

            string? problem = null;
            if (length != request.Bytes)
                problem = "The downloaded attachment does not have the stated size.";
            else if (!string.Equals(Convert.ToHexString(sha256.GetHashAndReset()), request.Sha256, StringComparison.OrdinalIgnoreCase))
                problem = "The downloaded attachment does not match its SHA-256.";
            else if (!type.StartsWithSignature(header, headerLength))
                problem = "The downloaded attachment's content is not the declared type.";

            if (problem is not null)
            {
                _folder.Delete(path, request.OperationId);
                return Fail(ConnectorCadWriteOutcome.Rejected, "attachment_invalid", problem);
            }

            return new CadAttachmentDownload(new StagedAttachment(path, type, _folder, request.OperationId), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _folder.Delete(path, request.OperationId);
            _logger.Warning("CAD attachment {AttachmentId} for operation {OperationId} could not be downloaded ({ErrorType})",
                request.AttachmentId, request.OperationId, ex.GetType().Name);
            return Fail(ConnectorCadWriteOutcome.Unavailable, "attachment_download_failed", "The attachment could not be downloaded.");
        }
        catch
        {
            _folder.Delete(path, request.OperationId);
            throw;
        }
    }

    private static CadAttachmentDownload Fail(ConnectorCadWriteOutcome outcome, string code, string message)
        => new(null, new ConnectorCadAttachmentResult { Outcome = outcome, ErrorCode = code, Message = message });
}

/// <summary>Either a staged file or the finished result that says why there is none.</summary>
public sealed record CadAttachmentDownload(StagedAttachment? Staged, ConnectorCadAttachmentResult? Failure);

/// <summary>A downloaded attachment in the staging folder; disposing it deletes the file.</summary>
public sealed class StagedAttachment : IAsyncDisposable
{
    private readonly AgentStagingFolder _folder;
    private readonly string _operationId;

    internal StagedAttachment(string path, AttachmentType type, AgentStagingFolder folder, string operationId)
    {
        Path = path;
        Type = type;
        _folder = folder;
        _operationId = operationId;
    }

    public string Path { get; }

    public AttachmentType Type { get; }

    public ValueTask DisposeAsync()
    {
        _folder.Delete(Path, _operationId);
        return ValueTask.CompletedTask;
    }
}
