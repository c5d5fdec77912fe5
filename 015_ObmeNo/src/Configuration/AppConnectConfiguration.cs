namespace ObmeNo.Configuration;

/// <summary>
/// Retry and timeout settings for the cloud calls, bound from the "AppConnect" section.
/// </summary>
public class AppConnectConfiguration
{
    public const string SectionName = "AppConnect";

    public RetryPolicyConfiguration RetryPolicy { get; set; } = new();

    public TimeoutConfiguration Timeout { get; set; } = new();

    public class RetryPolicyConfiguration
    {
        public int MaxRetryAttempts { get; set; } = 3;
        public double BaseDelaySeconds { get; set; } = 2;
        public double MaxDelaySeconds { get; set; } = 30;
    }

    public class TimeoutConfiguration
    {
        public int RequestTimeoutMs { get; set; } = 100000;
        public int ConnectionTimeoutMs { get; set; } = 60000;
    }
}
