/*
 * Moves staged synthetic call recordings from S3 into CFS, one staging file at a time. DoWork
 * builds an S3 client and lists every matching metadata key under the prefix. For each key it
 * parses the JSON and streams the referenced recording to a temporary file. It then uploads that
 * file with the info mapped by BuildCfsAudioInfo and deletes the staging key. Each key ends up as
 * one success or failure record, except malformed metadata, which is skipped and left in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using ObmeNo.Connectors.SyntheticData;
using ObmeNo.Core.Jobs;
using Quartz;

namespace ObmeNo.Connectors.AudioRecorder;

/// <summary>
/// Loads synthetic VLR call audio + metadata from S3 and uploads it to the CFS
/// audio endpoint.
///
///   - reads {prefix}/.../call-metadata.json and radio-metadata.json staging files
///   - downloads the recording referenced by the metadata
///   - uploads the recording together with the mapped call information
///   - deletes the metadata staging file once the upload succeeded
///
/// AWS_ENDPOINT_URL, when set, overrides the S3 service URL.
/// </summary>
[DisallowConcurrentExecution]
[ObmeNo.Core.Connector("1.0.1", "SYNTHETIC_VLR")]
[ObmeNo.Core.ConnectorVariable("bucket", false, typeof(string), "gw-synthetic S3 bucket name")]
[ObmeNo.Core.ConnectorVariable("prefix", false, typeof(string), "Staging prefix (default: synthetic-ready)")]
[ObmeNo.Core.ConnectorVariable("region", false, typeof(string), "AWS region (default: us-gov-west-1)")]
public class SyntheticVLR : AudioRecorderJob
{
    /// <summary>
    /// Web defaults match property names case-insensitively and expect camelCase, so a JSON key
    /// such as "callId" binds to CallId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The leading slash means a key matches only when its last segment is the metadata name,
    /// optionally with a numeric suffix. For example "synthetic-ready/x/radio-metadata-2.json"
    /// matches, but "synthetic-ready/x/my-call-metadata.json" does not.
    /// </summary>
    private static readonly Regex MetadataKeyRegex = new(
        @"/(?:call-metadata|radio-metadata)(?:-\d+)?\.json$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static bool IsSyntheticMetadataKey(string key) => MetadataKeyRegex.IsMatch(key);

    public SyntheticVLR(
        IHttpClientFactory httpClientFactory,
        Func<ObmeNo.Models.Data.AppDBContext> dbContextFactory,
        ObmeNo.Core.AppConnectService appConnectService,
        Serilog.ILogger logger)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    public override async Task<ObmeNo.Core.ConnectorRunResults> DoWork(
        IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running Synthetic VLR S3 connector");

        // Only bucket is mandatory; without it the run returns an empty result rather than
        // failing.
        if (!ObmeNo.Core.Utils.QuartzUtils.CheckParams(Logger, context, "bucket"))
            return new ObmeNo.Core.ConnectorRunResults();

        var bucket = ObmeNo.Core.Utils.QuartzUtils.TrimmedParam(context, "bucket")!;
        var prefix = ObmeNo.Core.Utils.QuartzUtils.TrimmedParam(context, "prefix") ?? "synthetic-ready";
        var region = ObmeNo.Core.Utils.QuartzUtils.TrimmedParam(context, "region") ?? "us-gov-west-1";

        using var s3 = CreateS3Client(region);
        // All pages are listed before any processing, so staging files written during the run wait
        // for the next run.
        var metadataKeys = await ListStagingKeys(s3, bucket, prefix, IsSyntheticMetadataKey);
        Logger.Information("Found {Count} audio metadata staging files", metadataKeys.Count);

        var results = new ObmeNo.Core.ConnectorRunResults();

        foreach (var metaKey in metadataKeys)
        {
            try
            {
                var metaJson = await DownloadText(s3, bucket, metaKey);
                var meta = JsonSerializer.Deserialize<SyntheticVlrMetadata>(metaJson, JsonOptions);
                // Metadata without an audio key, audio bucket or call id produces no record, and
                // its staging file is not deleted, so it is skipped again on every later run.
                if (meta?.AudioS3Key == null || meta.AudioS3Bucket == null || meta.CallId == null)
                {
                    Logger.Warning("Skipping malformed VLR metadata at {Key}", metaKey);
                    continue;
                }

                // A GUID name keeps concurrent or repeated downloads apart; the .webm extension
                // matches the content type given to the upload.
                var tempPath = Path.Combine(Path.GetTempPath(), $"synth-{Guid.NewGuid()}.webm");
                try
                {
                    await DownloadToFile(s3, meta.AudioS3Bucket, meta.AudioS3Key, tempPath);

                    var info = BuildCfsAudioInfo(meta);
                    await UploadAudioFile(info, tempPath, "audio/webm");

                    // Success is recorded before the delete, so a delete failure cannot turn an
                    // accepted upload into a failure.
                    results.ProcessedRecords.Add(new ObmeNo.Core.ConnectorProcessedRecord()
                    {
                        Id = meta.CallId,
                        ProcessedAt = DateTime.UtcNow,
                        Status = ObmeNo.Core.ConnectorProcessedRecord.RecordStatus.SUCCESS
                    });

                    // The staging prefix is a transient handoff area: once the
                    // recording has been accepted by CFS the metadata file is
                    // removed so it is not picked up again.
                    try
                    {
                        await s3.DeleteObjectAsync(bucket, metaKey);
                        Logger.Verbose("Deleted VLR staging file {Key}", metaKey);
                    }
                    catch (Exception deleteEx)
                    {
                        // If the delete fails the staging file stays listed, and the same call
                        // will be uploaded again on the next run.
                        Logger.Warning(deleteEx, "Failed to delete VLR staging file {Key} (non-fatal)", metaKey);
                    }
                }
                finally
                {
                    // Runs whether the download or the upload threw, so temporary files do not
                    // pile up.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process VLR staging file {Key}", metaKey);
                // No Id is set because the metadata may not have been parsed when the failure
                // occurred.
                results.ProcessedRecords.Add(new ObmeNo.Core.ConnectorProcessedRecord()
                {
                    ProcessedAt = DateTime.UtcNow,
                    Status = ObmeNo.Core.ConnectorProcessedRecord.RecordStatus.FAILURE
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Map a synthetic VLR metadata record to the CFSAudioInfo shape.
    /// </summary>
    internal static ObmeNo.Models.AppConnect.AudioRecording.CFSAudioInfo BuildCfsAudioInfo(SyntheticVlrMetadata meta)
    {
        // Radio records report their Channel as Position. Their times fall back to the
        // transmission window: a radio record with only TransmissionStartAt "2024-01-01T10:00:00Z"
        // gets the same parsed value for both CallReceivedAt and CallPickupTime. CallHangupTime
        // comes from TransmissionEndAt.
        return new ObmeNo.Models.AppConnect.AudioRecording.CFSAudioInfo
        {
            CallId = meta.CallId!,
            Position = meta.Type == "RADIO" ? meta.Channel : meta.Position,
            Extension = meta.Extension,
            CallReceivedAt = TryParseDateTime(meta.CallReceivedAt ?? meta.TransmissionStartAt),
            CallPickupTime = TryParseDateTime(meta.CallPickupTime ?? meta.TransmissionStartAt),
            CallHangupTime = TryParseDateTime(meta.CallHangupTime ?? meta.TransmissionEndAt),
            AniCallerNumber = meta.AniCallerNumber,
            AliAddress = meta.AliAddress,
            AniCoords = meta.AniCoords,
            CallTakerChannelNum = meta.CallTakerChannelNum,
            CallType = meta.CallType,
            TransferredToCallId = meta.TransferredToCallId,
            TransferredFromCallId = meta.TransferredFromCallId
        };
    }

    /// <summary>
    /// An empty or unparseable timestamp becomes null instead of throwing, so one bad field does
    /// not fail the whole upload; parsing uses the current culture.
    /// </summary>
    private static DateTime? TryParseDateTime(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return DateTime.TryParse(value, out var dt) ? dt : null;
    }

    private static AmazonS3Client CreateS3Client(string region)
    {
        // Path-style addressing puts the bucket name in the URL path instead of the host name,
        // which S3-compatible endpoints set through AWS_ENDPOINT_URL commonly require.
        var config = new AmazonS3Config
        {
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            ForcePathStyle = true
        };

        var endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
        if (!string.IsNullOrEmpty(endpoint)) config.ServiceURL = endpoint;

        return new AmazonS3Client(config);
    }

    private static async Task<List<string>> ListStagingKeys(IAmazonS3 s3, string bucket, string prefix, Func<string, bool> matches)
    {
        var keys = new List<string>();
        string? continuationToken = null;

        do
        {
            // The trailing slash limits the listing to that folder, so "synthetic-ready" does not
            // also pick up keys under "synthetic-ready-old/".
            var listRequest = new ListObjectsV2Request
            {
                BucketName = bucket,
                Prefix = prefix + "/",
                ContinuationToken = continuationToken
            };

            var response = await s3.ListObjectsV2Async(listRequest);
            // A page with no objects can return null S3Objects, which is treated as empty.
            keys.AddRange((response.S3Objects ?? []).Where(o => matches(o.Key)).Select(o => o.Key));
            // IsTruncated is nullable; only an explicit true continues paging, so a null value
            // ends the loop instead of repeating the request.
            continuationToken = response.IsTruncated == true ? response.NextContinuationToken : null;
        }
        while (continuationToken != null);

        return keys;
    }

    private static async Task<string> DownloadText(IAmazonS3 s3, string bucket, string key)
    {
        using var response = await s3.GetObjectAsync(bucket, key);
        // The whole metadata object is read into memory as text, which assumes staging files are
        // small JSON documents.
        using var reader = new StreamReader(response.ResponseStream);
        return await reader.ReadToEndAsync();
    }

    private static async Task DownloadToFile(IAmazonS3 s3, string bucket, string key, string localPath)
    {
        using var response = await s3.GetObjectAsync(bucket, key);
        // File.Create overwrites any existing file at the path, and the stream is copied without
        // buffering the recording in memory.
        await using var fs = File.Create(localPath);
        await response.ResponseStream.CopyToAsync(fs);
    }
}
