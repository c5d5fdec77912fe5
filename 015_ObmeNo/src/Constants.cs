namespace ObmeNo;

public static class Constants
{
    public const string DataDogApiKey = "YOUR_DATADOG_API_KEY";
    /// <summary>
    /// This is the --env default and the initial Environment value in the parser.
    /// </summary>
    public const string Environment = "prod";
    /// <summary>
    /// This is the us-gov Coach host and the initial Host in the parser. The data center lookup
    /// then overwrites it.
    /// </summary>
    public const string Host = "https://app.datacenter-one.example";
    public const string RealtimeHost = "https://realtime.datacenter-one.example";

    /// <summary>Connections API host. Null in the ca data center, which has no such host.</summary>
    public const string ConnectionsHost = "https://api.datacenter-one.example";

    /// <summary>
    /// This must be a key of both DataCenters and ConnectionsHosts, because the --data-center
    /// default and the host lookups use it as a key.
    /// </summary>
    public const string DefaultDataCenter = "us-gov";

    /// <summary>
    /// The data centers. Each maps onto the two hosts an agent connects to and the per-region
    /// S3 bucket hosts.
    /// </summary>
    public static readonly Dictionary<string, (string Coach, string Assist, string CadBucket, string FtpBucket, string S3Host)> DataCenters =
        new()
        {
            ["us-gov"] = (
                Coach: Host,
                Assist: RealtimeHost,
                CadBucket: "example-cad-incidents.s3-fips.us-gov-west-1.amazonaws.com",
                FtpBucket: "example-coach-temp-upload-storage.s3-fips.us-gov-west-1.amazonaws.com",
                S3Host: "s3-fips.us-gov-west-1.amazonaws.com"
            ),
            ["ca"] = (
                Coach: "https://app.datacenter-two.example",
                Assist: "https://realtime.datacenter-two.example",
                CadBucket: "example-caprod-cad-incidents.s3-fips.ca-central-1.amazonaws.com",
                FtpBucket: "example-caprod-coach-temp-upload-storage.s3-fips.ca-central-1.amazonaws.com",
                S3Host: "s3-fips.ca-central-1.amazonaws.com"
            ),
        };

    /// <summary>The Connections host for each data center, null for ca.</summary>
    public static readonly Dictionary<string, string?> ConnectionsHosts =
        new()
        {
            ["us-gov"] = ConnectionsHost,
            ["ca"] = null,
        };
}
