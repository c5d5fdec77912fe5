/*
 * Opens an Oracle connection from the db.* settings in a Quartz job's merged data map, and checks
 * those settings for a job. The context overload only reads the values and passes them to the
 * explicit-argument overload. That overload does no checks of its own, so CheckOracleConfiguration
 * is the only place where a missing host, service name, user or password is caught.
 */
using Oracle.ManagedDataAccess.Client;
using Quartz;
using Serilog;

namespace ObmeNo.Core.Utils;

public class OracleUtils
{
    public const string HOST_KEY = "db.host";
    public const string PORT_KEY = "db.port";
    public const string SERVICE_NAME_KEY = "db.servicename";
    public const string USER_KEY = "db.user";
    public const string PASSWORD_KEY = "db.password";

    public static OracleConnection OpenOracleConnection(ILogger logger, IJobExecutionContext context)
    {
        string? host = context.MergedJobDataMap.GetString(HOST_KEY);
        // Port is the only setting with a fallback, and CheckOracleConfiguration does not look at
        // it.
        string port = context.MergedJobDataMap.GetString(PORT_KEY) ?? "1521"; // Default port if not set
        string? serviceName = context.MergedJobDataMap.GetString(SERVICE_NAME_KEY);
        string? user = context.MergedJobDataMap.GetString(USER_KEY);
        string? password = context.MergedJobDataMap.GetString(PASSWORD_KEY);

        return OpenOracleConnection(logger, host, port, serviceName, user, password);
    }

    public static OracleConnection OpenOracleConnection(ILogger logger, string? host, string port, string? serviceName, string? user, string? password)
    {
        var connectionString = BuildConnectionString(host, port, serviceName, user, password).ConnectionString;
        logger.Verbose("Opening Oracle connection");
        OracleConnection connection = new(connectionString);
        try
        {
            connection.Open();
        } catch (Exception ex)
        {
            try
            {
                // Dispose to prevent a leak on a failed open. Cleanup is best-effort; an
                // exception here must not mask the underlying open failure, so it is
                // suppressed.
                connection.Dispose();
            } catch (Exception disposeEx)
            {
                logger.Verbose(disposeEx, "Suppressed exception during connection disposal after open failure");
            }
            logger.Error(ex, "Error while opening Oracle connection");
            // The open failure is logged here and rethrown unchanged, so callers see the
            // provider's own exception.
            throw;
        }

        // The caller owns the returned open connection and must dispose it.
        return connection;
    }

    internal static OracleConnectionStringBuilder BuildConnectionString(
        string? host, string? port, string? serviceName, string? user, string? password)
    {
        // The data source is a full connect descriptor that names a service. A null host or
        // service name is interpolated as empty text, and a null user or password becomes an empty
        // string.
        return new OracleConnectionStringBuilder
        {
            DataSource = $"(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port}))(CONNECT_DATA=(SERVICE_NAME={serviceName})))",
            UserID = user ?? string.Empty,
            Password = password ?? string.Empty
        };
    }

    public static bool CheckOracleConfiguration(ILogger logger, IJobExecutionContext context)
    {
        string? host = context.MergedJobDataMap[HOST_KEY]?.ToString();
        string? serviceName = context.MergedJobDataMap[SERVICE_NAME_KEY]?.ToString();
        string? user = context.MergedJobDataMap[USER_KEY]?.ToString();
        string? password = context.MergedJobDataMap[PASSWORD_KEY]?.ToString();

        // All four values must be non-empty. The log records host, service name and user, but only
        // whether a password exists.
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(serviceName) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
        {
            logger.Error("Incorrect Oracle configuration: Host: {host} ServiceName: {serviceName} User: {user} Password set: {passwordExists}",
                host, serviceName, user, !string.IsNullOrEmpty(password));
            return false;
        }

        return true;
    }
}
