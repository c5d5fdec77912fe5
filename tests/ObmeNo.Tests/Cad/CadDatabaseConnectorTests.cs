using System.Data.Odbc;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Quartz;
using Xunit;

namespace ObmeNo.Tests.Cad;

[Collection("AgentHost")]
public class CadDatabaseConnectorTests
{
    /// <summary>JUSTICE_DATA_SOLUTIONS on a fresh database of the server CAD_TEST_POSTGRES names (an Npgsql connection string).</summary>
    [CadServerFact("CAD_TEST_POSTGRES")]
    public async Task ThePostgreSqlConnectorUploadsTheCallsOfItsWindowWithTheirOfficers()
    {
        var server = await JusticeDataSolutionsDatabase("""
                INSERT INTO tdt_core.person VALUES (1, 'Olga', 'Officer');
                INSERT INTO tdt_core.officer VALUES (1, 'U77', 1);
                INSERT INTO tdt_recman.callmaster (id, callno, calltype, agencyid, calldate, timereceived, cleardate, timecleared, comment) VALUES
                  ('J1', 'C1', 'THEFT', 1, (localtimestamp - interval '30 minutes')::date, (localtimestamp - interval '30 minutes')::time, current_date, localtime, 'first'),
                  ('J2', 'C2', 'ALARM', 1, (localtimestamp - interval '20 minutes')::date, (localtimestamp - interval '20 minutes')::time, current_date, localtime, 'second'),
                  ('OLD', 'C0', 'NOISE', 1, current_date - 3, '00:00', current_date - 3, '01:00', 'outside the window');
                INSERT INTO tdt_recman.callofficer (callid, officerid, dispatchdate, timedispatched, arrivedate, timearrived) VALUES
                  ('J1', 1, (localtimestamp - interval '29 minutes')::date, (localtimestamp - interval '29 minutes')::time,
                   (localtimestamp - interval '25 minutes')::date, (localtimestamp - interval '25 minutes')::time);
                """);
        using var host = new CadAgentHost();
        var start = DateTime.UtcNow;

        await host.Start(
            CadAgentHost.Connector(4, "JUSTICE_DATA_SOLUTIONS", new() { ["db.host"] = $"{server.Host}:{server.Port}", ["db.user"] = server.Username!,
                ["db.password"] = server.Password!, ["db.database"] = server.Database }),
            CadAgentHost.Connector(5, "JUSTICE_DATA_SOLUTIONS", new() { ["db.host"] = $"{server.Host}:{server.Port}", ["db.user"] = server.Username!,
                ["db.password"] = "wrong", ["db.database"] = server.Database }));
        var run = await host.WaitForRun(4, start);
        await host.WaitForRun(5, start);

        Assert.Equal(2, run.NumRecordsUploaded);
        var upload = host.Cloud.Uploads.Single();
        Assert.Equal("Bearer token-4", upload.Token);
        var j1 = Newtonsoft.Json.Linq.JObject.Parse(upload.Body.Split('\n').Single(l => l.Contains("\"J1\"")));
        Assert.Equal("U77", j1["Responders"]![0]!["UnitName"]!.ToString());
        Assert.NotEqual(Newtonsoft.Json.Linq.JTokenType.Null, j1["Responders"]![0]!["ArrivedAt"]!.Type);
        Assert.Equal("first", j1["Notes"]![0]!["Note"]!.ToString());
    }

    /// <summary>VERSATERM's views-mode backfill on a fresh database of the server CAD_TEST_POSTGRES names.</summary>
    [CadServerFact("CAD_TEST_POSTGRES")]
    public async Task TheViewsBackfillUploadsNothingWhileItsUnitsCannotBeRead()
    {
        var server = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("CAD_TEST_POSTGRES"));
        var database = "cad" + Guid.NewGuid().ToString("N")[..8];
        await using (var admin = new NpgsqlConnection(server.ConnectionString))
            await admin.ExecuteAsync($"CREATE DATABASE {database}");
        server.Database = database;
        await using var db = new NpgsqlConnection(server.ConnectionString);
        await db.ExecuteAsync("""
            CREATE TABLE sollevia_calls(sysid text, "Number" text, "IncidentType" text, "CallerNumber" text, "CallerName" text, "Agency" text,
              "AgencyType" text, incidentdate timestamp, "Disposition" text, "Location" text, "Latitude" text, "Longitude" text, "CallPosition" text,
              "CallTakerId" text, "CallTakerName" text, "CallSource2" text, "CallReceivedTime" timestamp, "CallPickupTime" timestamp,
              "CallHangupTime" timestamp, "ClosedAt" timestamp);
            CREATE TABLE sollevia_remarks("NoteId" int, sysid text, "Note" text, "NoteBy" text, "NoteAt" timestamp);
            INSERT INTO sollevia_calls (sysid, "Number", "ClosedAt") VALUES ('V1', '26-1', '2026-01-01 10:00');
            """);
        using var host = new CadAgentHost();
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(7, "VERSATERM", new() { ["db.host"] = $"{server.Host}:{server.Port}", ["db.user"] = server.Username!,
            ["db.password"] = server.Password!, ["db.database"] = database, ["querytype.useviews"] = "true", ["query.time_fixed"] = "true",
            ["query.time_begin"] = "2026-01-01 00:00", ["query.time_end"] = "2026-01-02 00:00" }));
        var failed = await host.WaitForRun(7, start);
        Assert.Empty(host.Cloud.Uploads);

        await db.ExecuteAsync("""
            CREATE TABLE sollevia_units(sysid text, "PersonnelId" text, "UnitName" text, "DispatcherId" text, "DispatchedAt" timestamp,
              "EnrouteAt" timestamp, "ArrivedAt" timestamp, "ClearedAt" timestamp);
            INSERT INTO sollevia_units (sysid, "UnitName") VALUES ('V1', 'E1');
            """);
        await host.Services.GetRequiredService<IScheduler>().TriggerJob(new JobKey("VERSATERM:7", "Connectors"));
        await host.WaitForRun(7, failed.LastRunEndAt!.Value);
        var v1 = Newtonsoft.Json.Linq.JObject.Parse(host.Cloud.Uploads.Single().Body);
        Assert.Equal("E1", v1["Responders"]![0]!["UnitName"]!.ToString());
    }

    /// <summary>SHIELDWARE through its default ODBC driver name on the MySQL-dialect server CAD_TEST_MARIADB names
    /// (an ODBC connection string with Server, Port, User and Password; .ci/run registers odbc-mariadb under that name).</summary>
    [CadServerFact("CAD_TEST_MARIADB")]
    public async Task TheOdbcConnectorUploadsFiledCallsWithTheirServicesMerged()
    {
        var server = new OdbcConnectionStringBuilder(Environment.GetEnvironmentVariable("CAD_TEST_MARIADB"));
        // The connector's SQL names the swcad database.
        const string database = "swcad";
        server.Driver = "MySQL ODBC 3.51 Driver";
        await using (var db = new OdbcConnection(server.ConnectionString))
        {
            db.Open();
            foreach (var sql in new[]
            {
                $"DROP DATABASE IF EXISTS {database}", $"CREATE DATABASE {database}", $"USE {database}",
                "CREATE TABLE call_reporting (`Call Number` text, `Actual Call Type` text, `Call Type` text, `Date Time Reported` datetime, Location text, `Call Source` text, `Call Taker` text, `Call Taker Desc` text, `Police Agency` text, `Police Priority` text, Disposition text, `Fire Agency` text, `Fire Priority` text, `Fire Disposition` text, `Ambulance Agency` text, `Ambulance Priority` text, `Ambulance Disposition` text, `Other Agency` text, `Other Priority` text, `Other Disposition` text, `RP PHONE` text, `RP Work Phone` text, `RP Cell Phone` text)",
                "CREATE TABLE cadlog (`Call Number` text, `Transaction Code` text, `Date Time Stamp` datetime, `Workstation Number` text, `Unit ID` text, `User Id` text)",
                "CREATE TABLE call_reporting_remarks (`Call Number` text, `Remark Number` text, Remark text, `Date Time Updated` datetime, `Updated By` text)",
                "CREATE TABLE call_reporting_units (`Call Number` text, `Unit ID` text, `Officer 1` text, `Officer 2` text, `Date Time Dispatched` datetime, `Time Enroute` datetime, `Time Arrived` datetime, `Time Cleared` datetime)",
                "INSERT INTO call_reporting (`Call Number`, `Actual Call Type`, `Police Agency`, `Police Priority`, Disposition, `Ambulance Agency`, `Ambulance Priority`, `Ambulance Disposition`, `RP Cell Phone`) VALUES ('S1', 'FIGHT', 'SPD', '2', 'RPT', 'EMS', '1', 'TX', '555'), ('S2', 'NOISE', 'SPD', '3', 'GOA', NULL, NULL, NULL, NULL)",
                "INSERT INTO cadlog VALUES ('S1', '215', NOW(), 'WS1', 'U1', 'd1'), ('S1', '223', NOW(), 'WS1', NULL, 'd1'), ('S1', '171', NOW(), NULL, 'U1', 'd1'), ('S1', '171', NOW(), NULL, 'U2', 'd1'), ('S2', '215', NOW(), 'WS2', NULL, 'd2'), ('S2', '203', NOW() - INTERVAL 3 HOUR, 'WS2', NULL, 'd2')",
                "INSERT INTO call_reporting_units (`Call Number`, `Unit ID`, `Officer 1`, `Officer 2`) VALUES ('S1', 'U1', 'A', 'B'), ('S1', 'U2', 'C', NULL)",
                "INSERT INTO call_reporting_remarks VALUES ('S1', '1', 'crowd', NOW(), 'ct1')"
            })
                await db.ExecuteAsync(sql);
        }
        using var host = new CadAgentHost();
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(6, "SHIELDWARE", new() { ["db.server"] = $"{server["Server"]};Port={server["Port"]}",
            ["db.database"] = database, ["db.user"] = (string)server["User"], ["db.password"] = (string)server["Password"],
            ["db.dsn"] = null, ["db.driver"] = null, ["db.option"] = null, ["useinitialincidenttype"] = null }));
        var run = await host.WaitForRun(6, start);

        Assert.Equal(1, run.NumRecordsUploaded);
        var s1 = Newtonsoft.Json.Linq.JObject.Parse(host.Cloud.Uploads.Single().Body);
        Assert.Equal(("S1", "SPD,EMS", "Police,Ambulance", "2,1", ",,555", "WS1"), (s1["SysId"]!.ToString(), s1["Agency"]!.ToString(),
            s1["AgencyType"]!.ToString(), s1["Priority"]!.ToString(), s1["CallerNumber"]!.ToString(), s1["CallPosition"]!.ToString()));
        Assert.Equal(["A,B", "C"], s1["Responders"]!.Select(r => r["PersonnelId"]!.ToString()).Order());
        Assert.Equal("crowd", s1["Notes"]![0]!["Note"]!.ToString());
    }

    /// <summary>JUSTICE_DATA_SOLUTIONS with a call that is still open and has no address row.</summary>
    [CadServerFact("CAD_TEST_POSTGRES")]
    public async Task ThePostgreSqlConnectorUploadsAnOpenCallWithoutAddressAtItsLocationCode()
    {
        var server = await JusticeDataSolutionsDatabase("""
                INSERT INTO tdt_recman.callmaster (id, callno, calltype, agencyid, calldate, timereceived, locationcode) VALUES
                  ('J3', 'C3', 'THEFT', 1, (localtimestamp - interval '30 minutes')::date, (localtimestamp - interval '30 minutes')::time, 'MALL');
                """);
        using var host = new CadAgentHost();
        var start = DateTime.UtcNow;

        await host.Start(CadAgentHost.Connector(4, "JUSTICE_DATA_SOLUTIONS", new() { ["db.host"] = $"{server.Host}:{server.Port}", ["db.user"] = server.Username!,
            ["db.password"] = server.Password!, ["db.database"] = server.Database }));
        await host.WaitForRun(4, start);

        var j3 = Newtonsoft.Json.Linq.JObject.Parse(host.Cloud.Uploads.Single().Body);
        Assert.Equal(("J3", "MALL"), (j3["SysId"]!.ToString(), j3["Location"]!.ToString()));
    }

    /// <summary>A fresh database of the server CAD_TEST_POSTGRES names, with the JUSTICE_DATA_SOLUTIONS tables, agency 1 and <paramref name="rows"/>.</summary>
    private static async Task<NpgsqlConnectionStringBuilder> JusticeDataSolutionsDatabase(string rows)
    {
        var server = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("CAD_TEST_POSTGRES"));
        var database = "cad" + Guid.NewGuid().ToString("N")[..8];
        await using (var admin = new NpgsqlConnection(server.ConnectionString))
            await admin.ExecuteAsync($"CREATE DATABASE {database}");
        server.Database = database;
        await using var db = new NpgsqlConnection(server.ConnectionString);
        await db.ExecuteAsync("""
            CREATE SCHEMA tdt_recman; CREATE SCHEMA tdt_core;
            CREATE TABLE tdt_core.agency(id int, agencycode text, agencytype text);
            CREATE TABLE tdt_core.addr(id int, block text, streetdir text, street text, streettype text);
            CREATE TABLE tdt_core.person(id int, firstname text, lastname text);
            CREATE TABLE tdt_core.officer(id int, badgeno text, personid int);
            CREATE TABLE tdt_core.phone(id int, area text, local text, num text);
            CREATE TABLE tdt_recman.callmaster(id text, callno text, calltype text, agencyid int, calltoaddrid int, dispatcherid int,
              callerid int, calltophoneid int, calldate date, timereceived time, calldispocode text, locationcode text, latitude text,
              longitude text, howreceived text, cleardate date, timecleared time, comment text);
            CREATE TABLE tdt_recman.callofficer(callid text, officerid int, dispatchdate date, timedispatched time, enroutedate date,
              timeenrouted time, arrivedate date, timearrived time, cleardate date, timecleared time);
            INSERT INTO tdt_core.agency VALUES (1, 'CPD', 'POLICE');
            """ + rows);
        return server;
    }
}
