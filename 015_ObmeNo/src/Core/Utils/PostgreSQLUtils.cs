/*
 * Opens Npgsql connections from the db.* settings in a Quartz job's merged data map, or from
 * explicit arguments, and can force SSL on or off. The context overload needs host, user, password
 * and database to be non-null and throws ApplicationException otherwise. The explicit overload
 * builds a key=value connection string and opens it. When useSsl is set, it first appends SslMode;
 * if that open fails with an error message that mentions SslMode or SSL, it retries once with the
 * SSL keyword instead.
 */
using Quartz;
using Serilog;
using Npgsql;

namespace ObmeNo.Core.Utils;

public static class PostgreSQLUtils
{
    private const string HostKey = "db.host";
    private const string UserKey = "db.user";
    private const string DbKey = "db.database";
    private const string PasswordKey = "db.password";

    public static NpgsqlConnection OpenPostgreSQLConnection(ILogger logger, IJobExecutionContext context, bool? useSsl = null)
    {
        string? host = context.MergedJobDataMap.GetString(HostKey);
        string? user = context.MergedJobDataMap.GetString(UserKey);
        string? password = context.MergedJobDataMap.GetString(PasswordKey);
        string? database = context.MergedJobDataMap.GetString(DbKey);

        // Null is the only value rejected here, so an empty string passes through into the
        // connection string.
        if (host == null || user == null || password == null || database == null)
        {
            logger.Warning("Invalid connection string configuration, one of the needed parameters is not set");
            throw new ApplicationException("Invalid connection string configuration");
        }

        return OpenPostgreSQLConnection(logger, host, user, password, database, useSsl);
    }

    public static NpgsqlConnection OpenPostgreSQLConnection(ILogger logger, string host, string user, string password, string database, bool? useSsl = null)
    {
        // Each pair ends with a semicolon, so the SSL options below can be appended directly.
        string connectionString = $"Server={host};Database={database};User Id={user};Password={password};";
        logger.Verbose("Opening PostgreSQL connection");

        NpgsqlConnection? connection = null;
        // A null useSsl adds no SSL keyword, and the provider's default applies.
        if (useSsl != null)
        {
            try
            {
                // Try SslMode first
                string connectionStringWithSsl = connectionString + $"SslMode={(useSsl.Value ? "Require" : "Disable")};";
                connection = new NpgsqlConnection(connectionStringWithSsl);
                connection.Open();
                return connection;
            } catch (Exception ex) when (ex.Message.Contains("SslMode") || ex.Message.Contains("SSL"))
            {
                // If SslMode fails, try legacy SSL parameter as fallback
                logger.Warning("Modern SSL configuration failed, trying legacy SSL parameter: {Error}", ex.Message);
                // The failed first connection is disposed before the retry replaces it.
                connection?.Dispose();

                try
                {
                    // With useSsl true, the first attempt ended with SslMode=Require and this
                    // retry ends with SSL=true.
                    string legacyConnectionString = connectionString + $"SSL={(useSsl.Value ? "true" : "false")};";
                    connection = new NpgsqlConnection(legacyConnectionString);
                    connection.Open();
                    return connection;
                } catch (Exception legacyEx)
                {
                    logger.Error(legacyEx, "Legacy SSL configuration also failed");
                    // Only the legacy failure is logged and rethrown here. A first-attempt error
                    // whose message mentions neither SslMode nor SSL does not match the filter and
                    // leaves the method without being logged here.
                    throw;
                }
            }
        }
        else
        {
            try
            {
                connection = new NpgsqlConnection(connectionString);
                connection.Open();
            } catch (Exception ex)
            {
                logger.Error(ex, "Error while opening PostgreSQL connection");
                throw;
            }

            return connection;
        }
    }

    // Helper method to mask password in connection string for logging
    private static string MaskPassword(string connectionString)
    {
        string pattern = @"(Password\s*=\s*)([^;]+)";
        string maskedConnectionString = System.Text.RegularExpressions.Regex.Replace(
            connectionString,
            pattern,
            match =>
            {
                string passwordValue = match.Groups[2].Value;
                string maskedPassword = new string('X', passwordValue.Length);
                return match.Groups[1].Value + maskedPassword;
            },
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
        );

        return maskedConnectionString;
    }
}
