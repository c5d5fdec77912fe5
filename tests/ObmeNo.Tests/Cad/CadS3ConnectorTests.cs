using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ObmeNo.Tests.Cad;

[Collection("AgentHost")]
public class CadS3ConnectorTests
{
    private const string Key = "synthetic-ready/run1/cad.jsonl";

    /// <summary>The S3 calls the connector makes, path-style, for one bucket holding <see cref="Key"/>.</summary>
    private static async Task ServeBucket(HttpListener listener, List<string> deleted, string between)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception e) when (e is ObjectDisposedException || !listener.IsListening) { return; }
            var path = context.Request.Url!.AbsolutePath;
            var body = context.Request.HttpMethod switch
            {
                "GET" when path == "/cad-bucket" || path == "/cad-bucket/" =>
                    $"""<ListBucketResult xmlns="http://s3.amazonaws.com/doc/2006-03-01/"><Name>cad-bucket</Name><KeyCount>1</KeyCount><IsTruncated>false</IsTruncated><Contents><Key>{Key}</Key><Size>1</Size></Contents></ListBucketResult>""",
                "GET" => $$"""
                    {"sysId":"S3-1","number":"1","closedAt":"2026-01-02T04:01:00"}
                    {{between}}
                    {"sysId":"S3-2","number":"2","closedAt":"2026-01-02T04:02:00"}
                    """,
                _ => null
            };
            if (context.Request.HttpMethod == "DELETE") lock (deleted) deleted.Add(path);
            context.Response.StatusCode = body == null ? 204 : 200;
            if (body != null) await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        }
    }

    /// <summary>Every valid record of the file is uploaded, also when a line between them is <paramref name="between"/>.</summary>
    [Theory]
    [InlineData("")]
    [InlineData("""{"sysId":"S3-9","number":""")]
    public async Task TheS3ConnectorUploadsTheStagedRecordsAndDeletesTheirFile(string between)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        var deleted = new List<string>();
        var serving = ServeBucket(listener, deleted, between);
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
        Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
        try
        {
            using var host = new CadAgentHost();
            var start = DateTime.UtcNow;
            await host.Start(CadAgentHost.Connector(3, "SYNTHETIC_CAD", new() { ["bucket"] = "cad-bucket", ["region"] = "us-east-1" }));
            var run = await host.WaitForRun(3, start);

            Assert.Equal(2, run.NumRecordsUploaded);
            Assert.Contains("\"SysId\":\"S3-2\"", host.Cloud.Uploads.Single().Body);
            Assert.Equal([$"/cad-bucket/{Key}"], deleted);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", null);
            listener.Stop();
            await serving;
        }
    }
}
