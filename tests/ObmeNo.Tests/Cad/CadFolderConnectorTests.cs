using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Models.Data;
using Quartz;
using Xunit;

namespace ObmeNo.Tests.Cad;

[Collection("AgentHost")]
public class CadFolderConnectorTests
{
    private static string Incident(int n) => $"""
        <Incident><SysId>FW-{n}</SysId><Number>26-{n}</Number><IncidentType>MEDICAL</IncidentType><Agency>EMS</Agency>
          <CallReceivedTime>2026-01-02T03:0{n}:00</CallReceivedTime><ClosedAt>2026-01-02T04:0{n}:00</ClosedAt>
          <Notes><CADIncidentRecordNote><Note>note {n}</Note><NoteAt>2026-01-02T03:0{n}:30</NoteAt></CADIncidentRecordNote></Notes>
        </Incident>
        """;

    [Fact]
    public async Task AFolderConnectorUploadsItsIncidentsOnceAndThenOnlyTheNewOne()
    {
        using var host = new CadAgentHost();
        var folder = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "drop")).FullName;
        var empty = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "empty")).FullName;
        File.WriteAllText(Path.Combine(folder, "1.xml"), Incident(1));
        File.WriteAllText(Path.Combine(folder, "2.xml"), Incident(2));
        var start = DateTime.UtcNow;

        await host.Start(
            CadAgentHost.Connector(1, "FIRSTWATCH", new() { ["directory"] = folder }),
            CadAgentHost.Connector(2, "FIRSTWATCH", new() { ["directory"] = empty }));
        var first = await host.WaitForRun(1, start);
        var emptyRun = await host.WaitForRun(2, start);

        File.WriteAllText(Path.Combine(folder, "3.xml"), Incident(3));
        await host.Services.GetRequiredService<IScheduler>().TriggerJob(new JobKey("FIRSTWATCH:1", "Connectors"));
        var second = await host.WaitForRun(1, first.LastRunEndAt!.Value);

        Assert.Equal(2, first.NumRecordsUploaded);
        Assert.Equal(0, emptyRun.NumRecordsUploaded);
        Assert.DoesNotContain(host.Cloud.Uploads, u => u.Token == "Bearer token-2");
        var lines = host.Cloud.Uploads.Select(u => u.Body.Split('\n', StringSplitOptions.RemoveEmptyEntries)).ToList();
        Assert.Equal(2, lines.Count);
        Assert.Equal(["FW-1", "FW-2"], lines[0].Select(l => Newtonsoft.Json.Linq.JObject.Parse(l)["SysId"]!.ToString()).Order());
        Assert.Contains("\"CallReceivedTime\":\"2026-01-02T03:01:00\"", lines[0].Single(l => l.Contains("FW-1")));
        Assert.Equal("FW-3", Newtonsoft.Json.Linq.JObject.Parse(lines[1].Single())["SysId"]!.ToString());
        Assert.Contains("2026-01-02T04:03:00", second.Data);
        using var db = host.Services.GetRequiredService<AppDBContext>();
        Assert.Equal(3, db.ConnectorItemLogs.Count(l => l.ConnectorId == 1 && l.UploadedAt != null));
    }

    [Fact]
    public async Task AFolderConnectorUploadsTheIncidentsBesideAFileCutShort()
    {
        using var host = new CadAgentHost();
        var folder = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "drop")).FullName;
        File.WriteAllText(Path.Combine(folder, "1.xml"), "<CFS><CFSNumber>SS-1</CFSNumber><ClosedOn>2026-01-02T04:01:00</ClosedOn></CFS>");
        File.WriteAllText(Path.Combine(folder, "2.xml"), "<CFS><CFSNumber>SS-2</CFSNumber><Clos");
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(1, "SOUTHERN_SOFTWARE", new() { ["directory"] = folder }));
        var run = await host.WaitForRun(1, start);

        Assert.Equal(1, run.NumRecordsUploaded);
        Assert.Equal("SS-1", Newtonsoft.Json.Linq.JObject.Parse(host.Cloud.Uploads.Single().Body)["SysId"]!.ToString());
    }

    [Fact]
    public async Task ACentralSquareProXmlConnectorKeepsItsFileWhenTheUploadIsRefused()
    {
        using var host = new CadAgentHost();
        var folder = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "pro")).FullName;
        var file = Path.Combine(folder, "1.xml");
        File.WriteAllText(file, """
            <Event><EventDetails><CadInciNumber>P-1</CadInciNumber><EventStartTime>2026-01-02T03:00:00</EventStartTime>
              <EventCompletedTime>2026-01-02T04:00:00</EventCompletedTime></EventDetails></Event>
            """);
        host.Cloud.RefuseUploads = true;
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(3, "CENTRAL_SQUARE_PRO_XML", new() { ["directory"] = folder, ["delete_files"] = "true" }));
        await host.WaitForRun(3, start);

        Assert.True(File.Exists(file));
    }

    private static string DispatchNowIncident(string id) => $"""<Root><NewObjects><Response SequenceNumber="{id}"/></NewObjects></Root>""";

    [Fact]
    public async Task DispatchNowKeepsTheFilesOfARefusedUpload()
    {
        using var host = new CadAgentHost();
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(host.StateDirectory, "drop")).FullName, "1.xml");
        File.WriteAllText(file, DispatchNowIncident("DN-1"));
        host.Cloud.RefuseUploads = true;
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(1, "DISPATCH_NOW", new() { ["directory"] = Path.GetDirectoryName(file), ["delete_files"] = "true" }));
        await host.WaitForRun(1, start);

        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task ALockedDispatchNowFileIsSkippedAndTheOthersAreUploaded()
    {
        using var host = new CadAgentHost();
        var folder = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "drop")).FullName;
        File.WriteAllText(Path.Combine(folder, "1.xml"), DispatchNowIncident("DN-1"));
        File.WriteAllText(Path.Combine(folder, "2.xml"), DispatchNowIncident("DN-2"));
        using var locked = new FileStream(Path.Combine(folder, "2.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(1, "DISPATCH_NOW", new() { ["directory"] = folder }));
        await host.WaitForRun(1, start);

        Assert.Equal("DN-1", Newtonsoft.Json.Linq.JObject.Parse(host.Cloud.Uploads.Single().Body)["SysId"]!.ToString());
    }

    [Fact]
    public async Task FirstWatchKeepsTheFilesOfARefusedUpload()
    {
        using var host = new CadAgentHost();
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(host.StateDirectory, "drop")).FullName, "1.xml");
        File.WriteAllText(file, Incident(1));
        host.Cloud.RefuseUploads = true;
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(1, "FIRSTWATCH", new() { ["directory"] = Path.GetDirectoryName(file), ["delete_files"] = "true" }));
        await host.WaitForRun(1, start);

        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task HexagonXmlKeepsEveryUnitOfTheEvent()
    {
        using var host = new CadAgentHost();
        var folder = Directory.CreateDirectory(Path.Combine(host.StateDirectory, "drop")).FullName;
        File.WriteAllText(Path.Combine(folder, "1.xml"), """
            <Root><EVENT><EID>E1</EID></EVENT><AEVEN><NUM_1>H-1</NUM_1></AEVEN>
              <UN_HI_LIST><UN_HI><EID>E1</EID><UNID>M1</UNID></UN_HI><UN_HI><EID>E1</EID><UNID>M2</UNID></UN_HI></UN_HI_LIST></Root>
            """);
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(1, "HEXAGON_XML", new() { ["directory"] = folder, ["require_closed"] = null, ["use_first_common_event_call"] = null }));
        await host.WaitForRun(1, start);

        var responders = Newtonsoft.Json.Linq.JObject.Parse(host.Cloud.Uploads.Single().Body)["Responders"]!;
        Assert.Equal(["M1", "M2"], responders.Select(r => r["UnitName"]!.ToString()));
    }
}
