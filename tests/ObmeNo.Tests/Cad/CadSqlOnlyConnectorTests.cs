using ObmeNo.Connectors.CAD;
using Xunit;

namespace ObmeNo.Tests.Cad;

/// <summary>Connectors whose source (SQL Server, Oracle, Informix, Actian Zen, Service Bus) cannot run here.</summary>
[Collection("AgentHost")]
public class CadSqlOnlyConnectorTests
{
    [Fact]
    public async Task EachStartsFromItsDefinitionAndEndsItsRunOnTheMissingSettings()
    {
        string[] types = ["CSI_INFOSHARE", "CENTRAL_SQUARE_ONE_SOLUTION", "CUSHING", "CYRUN", "ENTERPOL", "HEXAGON", "HEXAGON_ON_CALL",
            "I3_VERTICALS_INTEROP", "LETG_CAD_SQL", "LOGIS_IDS", "MARK43", "MOTOROLA_PREMIER_ONE", "MOTOROLA_SPILLMAN_SQL", "NEXGEN",
            "OMNIGO", "PULSIUM", "RED_ALERT", "SQLSERVER", "TAC_PUBLIC_SAFETY_SQL", "TIBURON", "TYLER_NEW_WORLD_ENTERPRISE",
            "PERATON", "ZALROBEX", "VERSATERM_INFORMIX", "IMC_CAD", "CAD_365_LABS"];
        using var host = new CadAgentHost();
        var start = DateTime.UtcNow;

        await host.Start([.. types.Select((type, i) => CadAgentHost.Connector(100 + i, type, []))]);

        for (var i = 0; i < types.Length; i++)
            Assert.Equal(0, (await host.WaitForRun(100 + i, start)).NumRecordsUploaded);
        Assert.Empty(host.Cloud.Uploads);
    }

    [Fact]
    public void RowsMapToIncidentsWithTheirFallbacksAndTimeZone()
    {
        var eastern = TimeZoneInfo.CreateCustomTimeZone("m5", TimeSpan.FromHours(-5), "m5", "m5");
        var nexgen = NexGen.MapIncident(new NexGen.IncidentRow
        {
            SysId = " N1 ", IncidentNumber = "26-1", IncidentTypeActual = "FIRE", CallReceivedTime = "2026-01-02 03:04:05",
            ClosedAt = new DateTime(1, 1, 1), CallerName = " "
        }, eastern);
        var i3 = I3VerticalsInterOp.MapIncident(new I3VerticalsInterOp.IncidentRow
            { SysId = "7", Number = "cancelled", InvolvesLaw = true, InvolvesFir = false, InvolvesEms = true });

        Assert.Equal(("N1", "26-1", "FIRE"), (nexgen.SysId, nexgen.Number, nexgen.IncidentType));
        Assert.Equal(new DateTime(2026, 1, 2, 8, 4, 5), nexgen.CallReceivedTime);
        Assert.Null(nexgen.ClosedAt);
        Assert.Null(nexgen.CallerName);
        Assert.Null(i3.Number);
        Assert.Equal("LAW/EMS", i3.AgencyType);
    }

    [Fact]
    public void AStoredProcedureRowRepeatedOrWithoutACallIdLeavesOneIncidentPerCall()
    {
        var tyler = new TylerNewWorldEnterprise(null!, Serilog.Core.Logger.None, null!, null!);
        var config = new TylerNewWorldEnterprise.Config
        {
            ActionId = "1", UseAgencyDescriptionFn = false, AgencyFnDbPrefix = null, BeatAreaTypeId = null, UseOriDescription = false,
            UseOriDepartment = false, AppendORIID = false, LastTime = null, QueryIntervals = null, IgnoreIncludedAgencies = true,
            IncludedAgencies = [], IncludeExtraTimes = false, IncludeNatureOfCall = false, NatureLineDestination = "note",
            IncludePremiseAlerts = false, UseNameForNoteBy = false, UseIncidentUserIdAsCallTakerId = false, IncludeInitialLocation = false,
            UseClassOfServiceAsCallSource = false, StoredProcedure = "sollevia", CommandTimeout = null, TrainingCadNullIncident = false,
            UseInitialIncidentType = false, IncludeCallsWithoutIncident = false
        };

        var incidents = tyler.BuildIncidentsFromIdiosyncratic(config, [new() { SysId = "1" }, new() { SysId = "1" }, new() { SysId = null }, new() { SysId = "2" }],
            [], [], null, null);

        Assert.Equal(["1", "2"], incidents.Select(i => i.SysId));
    }
}
