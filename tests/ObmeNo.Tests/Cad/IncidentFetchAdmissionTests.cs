using ObmeNo.Controllers;
using ObmeNo.Core.IncidentFetch;
using ObmeNo.Core.RecordFetcher;
using Xunit;

namespace ObmeNo.Tests.Cad;

public sealed class IncidentFetchAdmissionTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Theory]
    [InlineData("bad/id", null, null, 300, null, "Invalid", "invalid_command")]
    [InlineData("op", "/cad/v1/incident-fetches/other/result", null, 300, null, "Invalid", "invalid_command")]
    [InlineData("op", null, "SOME_OTHER_CAD", 300, null, "Unsupported", "not_supported_by_vendor")]
    [InlineData("op", null, null, 20, null, "Refused", "deadline_exceeded")]
    [InlineData("op", null, null, 300, "missing", "Refused", "connector_not_configured")]
    [InlineData("op", null, null, 300, "disabled", "Refused", "native_report_fetch_disabled")]
    [InlineData("op", null, null, 300, "no-grant", "Refused", "upload_not_granted")]
    [InlineData("op", null, null, 300, null, "Accepted", null)]
    public async Task AFetchIsAdmittedOnlyWhenItsShapeConnectorDeadlineSettingsAndGrantAllow(
        string operationId, string? resultPath, string? type, int deadlineSeconds, string? owner, string result, string? reason)
    {
        var coordinator = Coordinator(owner == "missing" ? null : owner == "disabled" ? "false" : "true");
        var body = Body(operationId, "a1", type ?? "ARMS_API", deadlineSeconds, resultPath, owner != "no-grant");

        var admission = await coordinator.AdmitAsync(2, body, default);

        Assert.Equal((result, reason), (admission.Result.ToString(), admission.Reason));
    }

    [Fact]
    public async Task TheSameAttemptAgainIsAcceptedAnotherIsInProgressAndAFullQueueIsBusy()
    {
        var coordinator = Coordinator("true", maximumQueued: 1);

        var first = await coordinator.AdmitAsync(2, Body("op1", "a1"), default);
        var again = await coordinator.AdmitAsync(2, Body("op1", "a1"), default);
        var other = await coordinator.AdmitAsync(2, Body("op1", "a2"), default);
        var full = await coordinator.AdmitAsync(2, Body("op2", "a1"), default);

        Assert.Equal([IncidentFetchAdmission.Accepted, IncidentFetchAdmission.Accepted], [first, again]);
        Assert.Equal(["fetch_in_progress", "agent_busy"], [other.Reason, full.Reason]);
    }

    private static CadFetchBody Body(string operationId, string attempt, string type = "ARMS_API", int deadlineSeconds = 300,
        string? resultPath = null, bool grant = true) =>
        new(operationId, attempt, 7, type, "1", "101", Now.AddSeconds(deadlineSeconds),
            resultPath ?? $"/cad/v1/incident-fetches/{operationId}/result",
            grant ? new CadFetchUploadGrant("incident-fetch", Now.AddMinutes(5), 1000, 1, "http://127.0.0.1:9/upload/k", "k") : null);

    private static IncidentFetchCoordinator Coordinator(string? enabled, int maximumQueued = 32) =>
        new([new RecordFetcherIncidentFetchConnector(null!, null!, "http://127.0.0.1:9/", Serilog.Core.Logger.None)],
            new Owners(enabled), null!, new IncidentFetchStaging(Path.GetTempPath(), Serilog.Core.Logger.None),
            TimeProvider.System, Serilog.Core.Logger.None, maximumQueued);

    private sealed class Owners(string? enabled) : IFetchConnectorDirectory
    {
        public Task<FetchConnector?> FindAsync(int connectorId, CancellationToken cancellationToken) =>
            Task.FromResult(enabled is null ? null : new FetchConnector("t", new IncidentFetchSettings(
                new Dictionary<string, string> { ["native_report_fetch_enabled"] = enabled, ["recordfetcher_profile"] = "arms" })));
    }
}
