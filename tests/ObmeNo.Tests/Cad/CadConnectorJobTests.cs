using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Xunit;

namespace ObmeNo.Tests.Cad;

[Collection("AgentHost")]
public class CadConnectorJobTests
{
    /// <summary>A CAD job whose source hands back the records it is given, through the base class's upload.</summary>
    private sealed class Source(IHttpClientFactory http, Func<AppDBContext> db, AppConnectService cloud)
        : CADConnectorJob(http, db, cloud, Serilog.Log.Logger)
    {
        public List<CADIncidentRecord> Records { get; set; } = [];
        public override Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData) =>
            DoPlainUpload(Records, lastRunData, recordsRead: Records.Count);
    }

    private static CADIncidentRecord Record(string id, int closedHour, string? correlationKey = null) =>
        new() { SysId = id, CorrelationKey = correlationKey, ClosedAt = new DateTime(2026, 1, 2, closedHour, 0, 0) };

    [Fact]
    public async Task UploadsSkipWhatWasUploadedRetryWhatFailedAndMoveTheCursorOnlyOnSuccess()
    {
        using var host = new CadAgentHost();
        host.CreateClient();
        var job = new Source(host.Services.GetRequiredService<IHttpClientFactory>(), host.Services.GetRequiredService<Func<AppDBContext>>(),
            host.Services.GetRequiredService<AppConnectService>());
        job.UpdateConfiguration(CadAgentHost.Connector(7, "TEST", []));
        IEnumerable<string> Sent(int upload) => host.Cloud.Uploads[upload].Body.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JObject.Parse(l)["SysId"]!.ToString());

        job.Records = [Record("A", 10, "K"), Record("B", 11)];
        var first = await job.DoWork(null!, []);
        job.Records = [Record("A", 10, "K"), Record("C", 12)];
        host.Cloud.RefuseUploads = true;
        var refused = await job.DoWork(null!, first.Data);
        host.Cloud.RefuseUploads = false;
        job.Records = [Record("C", 12), Record("D", 9, "K")];
        var retried = await job.DoWork(null!, refused.Data);

        Assert.Equal(["A", "B"], Sent(0));
        Assert.Equal(new DateTime(2026, 1, 2, 11, 0, 0), first.Data["LAST_CLOSED_TIME_QUERIED"]);
        Assert.All(refused.ProcessedRecords, r => Assert.Equal(ConnectorProcessedRecord.RecordStatus.FAILURE, r.Status));
        Assert.Equal(first.Data["LAST_CLOSED_TIME_QUERIED"], refused.Data["LAST_CLOSED_TIME_QUERIED"]);
        Assert.Equal((1, 0, 1), (refused.PipelineCounts!.RecordsDeduped, refused.PipelineCounts.RecordsUploaded, refused.PipelineCounts.RecordsFailed));
        Assert.Equal(2, host.Cloud.Uploads.Count);
        Assert.Equal(["C", "D"], Sent(1));
        Assert.Equal("A", JObject.Parse(host.Cloud.Uploads[1].Body.Split('\n')[1])["RelatedSysId"]!.ToString());
        Assert.Equal(new DateTime(2026, 1, 2, 12, 0, 0), retried.Data["LAST_CLOSED_TIME_QUERIED"]);
        Assert.Equal((0, 2, 0), (retried.PipelineCounts!.RecordsDeduped, retried.PipelineCounts.RecordsUploaded, retried.PipelineCounts.RecordsFailed));
    }
}
