using System.Net;
using ObmeNo.Capture;
using Xunit;

namespace ObmeNo.Tests.Capture;

public sealed class CaptureDeliveryRulesTests
{
    [Theory]
    [InlineData(HttpStatusCode.Accepted, CaptureDeliveryOutcome.Accepted)]
    [InlineData(HttpStatusCode.OK, CaptureDeliveryOutcome.Retryable)]
    [InlineData(HttpStatusCode.BadRequest, CaptureDeliveryOutcome.Failed)]
    [InlineData(HttpStatusCode.RequestEntityTooLarge, CaptureDeliveryOutcome.Failed)]
    [InlineData(HttpStatusCode.UnsupportedMediaType, CaptureDeliveryOutcome.Failed)]
    [InlineData(HttpStatusCode.UnprocessableEntity, CaptureDeliveryOutcome.Failed)]
    [InlineData(HttpStatusCode.Unauthorized, CaptureDeliveryOutcome.Retryable)]
    [InlineData(HttpStatusCode.ServiceUnavailable, CaptureDeliveryOutcome.Retryable)]
    public void Transmission_status_is_classified(HttpStatusCode status, CaptureDeliveryOutcome expected)
    {
        var result = EncodedRadioTransport.ClassifyResponse(status);
        Assert.Equal(expected, result.Outcome);
        Assert.True(result.HttpAttempted);
    }

    [Fact]
    public async Task Attempt_budget_holds_and_a_crashed_attempt_is_recovered_without_a_new_count()
    {
        var spool = Directory.CreateTempSubdirectory().FullName;
        var deadline = DateTimeOffset.UtcNow.AddMinutes(5);
        var first = new FileLiveDeliveryStateStore(spool, "https://127.0.0.1:50443", ownerId: "first");
        Assert.True(await first.TryReserveHttpAttemptAsync("r1", deadline, 1, default));
        // In flight: a second reservation is refused.
        Assert.False(await first.TryReserveHttpAttemptAsync("r1", deadline, 1, default));

        // A restart (another owner) finds the attempt in flight and keeps its slot for recovery.
        var restarted = new FileLiveDeliveryStateStore(spool, "https://127.0.0.1:50443", ownerId: "second");
        var state = await restarted.GetAsync("r1", default);
        Assert.False(state.HttpAttemptInFlight);
        Assert.True(state.HttpAttemptRecoveryPending);
        Assert.True(await restarted.TryReserveHttpAttemptAsync("r1", deadline, 1, default));
        Assert.Equal(1, (await restarted.GetAsync("r1", default)).HttpAttempts);

        // The budget of one is spent once the recovered attempt ends.
        await restarted.ScheduleRetryAsync("r1", _ => DateTimeOffset.MinValue, default);
        Assert.False(await restarted.TryReserveHttpAttemptAsync("r1", deadline, 1, default));
    }
}
