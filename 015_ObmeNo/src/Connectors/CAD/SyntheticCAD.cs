/*
 * Lists the S3 objects under a prefix whose keys end in cad.jsonl, parses each line of each object
 * into a CADIncidentRecord, and uploads all of them in one DoPlainUpload call. Each SysId is
 * mapped to the key it came from, so the upload results can be traced back to objects to delete.
 * Objects that fail to download, or whose incidents never report success, stay in the bucket and
 * are read again on the next run.
 */
using System.Text.Json;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// CAD connector that reads zalvotec JSONL exports from S3 (cad.jsonl),
/// batch-uploads them, and deletes files after confirmed delivery.
/// </summary>
[DisallowConcurrentExecution]
[Connector("2.0.0", "SYNTHETIC_CAD")]
[ConnectorVariable("bucket", false, typeof(string), "zalvotec S3 bucket name")]
[ConnectorVariable("prefix", false, typeof(string), "Staging prefix (default: synthetic-ready)")]
[ConnectorVariable("region", false, typeof(string), "AWS region (default: us-gov-west-1)")]
public class SyntheticCAD : CADConnectorJob
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading each
    /// JSON line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public SyntheticCAD(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService,
        Func<AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running Synthetic CAD S3 connector");

        // If the bucket check fails, the run returns empty results without creating an S3 client.
        if (!QuartzUtils.CheckParams(Logger, context, "bucket"))
        {
            return new ConnectorRunResults();
        }

        string bucket = QuartzUtils.TrimmedParam(context, "bucket")!;
        // The prefix should have no trailing slash, because ListStagingKeys appends one:
        // "synthetic-ready" lists under "synthetic-ready/".
        string prefix = QuartzUtils.TrimmedParam(context, "prefix") ?? "synthetic-ready";
        string region = QuartzUtils.TrimmedParam(context, "region") ?? "us-gov-west-1";

        using AmazonS3Client s3 = CreateS3Client(region);

        // Poll for CAD staging files
        List<string> keys = await ListStagingKeys(s3, bucket, prefix, "cad.jsonl");
        Logger.Information("Found {Count} CAD staging files", keys.Count);

        if (keys.Count == 0)
        {
            return new ConnectorRunResults();
        }

        // Parse all records from all files
        List<CADIncidentRecord> incidents = [];
        Dictionary<string, string> keysByIncident = [];

        foreach (string key in keys)
        {
            try
            {
                string content = await DownloadText(s3, bucket, key);

                // Trimming entries drops the '\r' of CRLF line endings, and blank lines are
                // removed.
                foreach (string line in content.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // A line that is not valid JSON is logged and skipped, and the rest of the file is still read.
                    // Records already added from the file are kept and uploaded.
                    CADIncidentRecord? incident;
                    try
                    {
                        incident = JsonSerializer.Deserialize<CADIncidentRecord>(line, JsonOptions);
                    }
                    catch (JsonException ex)
                    {
                        Logger.Warning(ex, "Skipping malformed CAD record in {Key}", key);
                        continue;
                    }
                    // A record without a SysId cannot be matched to an upload result, so it would
                    // never lead to its object being deleted.
                    if (incident?.SysId == null)
                    {
                        Logger.Warning("Skipping malformed CAD record in {Key}", key);
                        continue;
                    }

                    incidents.Add(incident);
                    // If a SysId appears in several objects, the later key overwrites the earlier
                    // one, while the incidents list keeps every copy.
                    keysByIncident[incident.SysId] = key;
                }
            }
            catch (Exception ex)
            {
                // A failed download adds no incidents from that object, so its key is never
                // deleted and it is retried next run.
                Logger.Error(ex, "Failed to download/parse CAD staging file {Key}", key);
            }
        }

        if (incidents.Count == 0)
        {
            return new ConnectorRunResults();
        }

        // Batch upload via base class
        var results = await DoPlainUpload(incidents, lastRunData);

        // Delete staging files for incidents that succeeded
        HashSet<string> successSysIds = results.ProcessedRecords
            .Where(r => r.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS && r.Id != null)
            .Select(r => r.Id!)
            .ToHashSet();

        // An object is deleted when any SysId mapped to it succeeded. Distinct stops an object
        // that holds several successful incidents from being deleted more than once.
        IEnumerable<string> keysToDelete = keysByIncident
            .Where(kv => successSysIds.Contains(kv.Key))
            .Select(kv => kv.Value)
            .Distinct();

        foreach (string key in keysToDelete)
        {
            try
            {
                await s3.DeleteObjectAsync(bucket, key);
                Logger.Verbose("Deleted CAD staging file {Key}", key);
            }
            catch (Exception ex)
            {
                // The object stays in place, so its records are read and uploaded again on the
                // next run.
                Logger.Warning(ex, "Failed to delete CAD staging file {Key} (non-fatal)", key);
            }
        }

        return results;
    }

    private static AmazonS3Client CreateS3Client(string region)
    {
        AmazonS3Config config = new()
        {
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            ForcePathStyle = true
        };

        // When this variable is set, requests go to that URL instead of the region's default
        // endpoint. ForcePathStyle puts the bucket name in the URL path rather than in the host
        // name.
        string? endpointUrl = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
        if (!string.IsNullOrEmpty(endpointUrl))
        {
            config.ServiceURL = endpointUrl;
        }

        return new AmazonS3Client(config);
    }

    private static async Task<List<string>> ListStagingKeys(IAmazonS3 s3, string bucket, string prefix, string suffix)
    {
        List<string> keys = [];
        string? continuationToken = null;

        // ListObjectsV2 returns results in pages, so the loop keeps requesting with the
        // continuation token until a response is not truncated.
        do
        {
            ListObjectsV2Request request = new()
            {
                BucketName = bucket,
                Prefix = prefix + "/",
                ContinuationToken = continuationToken
            };

            ListObjectsV2Response response = await s3.ListObjectsV2Async(request);

            keys.AddRange(response.S3Objects
                .Where(o => o.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(o => o.Key));

            // The comparison with true treats a null IsTruncated as the last page.
            continuationToken = response.IsTruncated == true ? response.NextContinuationToken : null;
        }
        while (continuationToken != null);

        return keys;
    }

    private static async Task<string> DownloadText(IAmazonS3 s3, string bucket, string key)
    {
        using GetObjectResponse response = await s3.GetObjectAsync(bucket, key);
        using StreamReader reader = new(response.ResponseStream);
        // Each object is read whole into memory before it is split into lines.
        return await reader.ReadToEndAsync();
    }
}
