/*
 * Opens ODBC connections from the db.* settings in a job's Quartz merged data map, using either a
 * named DSN or a driver-based connection string, and validates those settings. A non-empty DSN
 * takes precedence; otherwise server and database must both be set, and driver and option take
 * defaults when absent. Both paths build a string and share OpenConnection, which opens the
 * connection, or logs and rethrows on failure. CheckODBCConfiguration applies the same
 * DSN-or-server-and-database rule and also requires user and password, which the open path itself
 * does not enforce.
 */
using Quartz;
using Serilog;
using System.Data.Odbc;

namespace ObmeNo.Core.Utils;

public class ShieldwareUtils
{
    public const string UserKey = "db.user";
    public const string PasswordKey = "db.password";
    public const string DsnKey = "db.dsn";
    public const string ServerKey = "db.server";
    public const string DatabaseKey = "db.database";
    public const string DriverKey = "db.driver";
    public const string OptionKey = "db.option";

    public static OdbcConnection OpenShieldwareConnection(ILogger logger, IJobExecutionContext context)
    {
        string? user = context.MergedJobDataMap.GetString(UserKey);
        string? password = context.MergedJobDataMap.GetString(PasswordKey);
        string? dsn = context.MergedJobDataMap.GetString(DsnKey);
        string? server = context.MergedJobDataMap.GetString(ServerKey);
        string? database = context.MergedJobDataMap.GetString(DatabaseKey);

        // For example, a non-empty dsn still takes this path even when server and database are
        // also set, and those two are ignored.
        if (!string.IsNullOrEmpty(dsn))
        {
            return OpenShieldwareConnection(logger, user, password, dsn);
        }
        else if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database))
        {
            string driver = context.MergedJobDataMap.GetString(DriverKey) ?? "MySQL ODBC 3.51 Driver";
            string option = context.MergedJobDataMap.GetString(OptionKey) ?? "3";
            return OpenShieldwareConnectionDirect(logger, user, password, server, database, driver, option);
        }
        else
        {
            throw new InvalidOperationException("Either DSN or Server+Database must be provided");
        }
    }

    public static OdbcConnection OpenShieldwareConnection(ILogger logger, string? user, string? password, string? dsn)
    {
        // A null user or password is interpolated as empty text.
        var connectionString = $"DSN={dsn};UID={user};PWD={password}";
        logger.Verbose("Opening Shieldware ODBC connection using DSN");
        return OpenConnection(logger, connectionString);
    }

    public static OdbcConnection OpenShieldwareConnectionDirect(ILogger logger, string? user, string? password, string? server, string? database, string driver = "MySQL ODBC 3.51 Driver", string option = "3")
    {
        // The tripled braces produce a literal pair of braces around the driver name; for example,
        // driver D gives Driver={D};.
        var connectionString = $"Driver={{{driver}}};Server={server};Database={database};User={user};Password={password};Option={option};";
        logger.Verbose("Opening Shieldware ODBC connection using direct connection string");
        return OpenConnection(logger, connectionString);
    }

    private static OdbcConnection OpenConnection(ILogger logger, string connectionString)
    {
        OdbcConnection connection;

        try
        {
            // On success the caller owns the returned open connection and must dispose it.
            connection = new OdbcConnection(connectionString);
            connection.Open();
            logger.Verbose("Successfully opened Shieldware ODBC connection");
        } catch (Exception ex)
        {
            logger.Error(ex, "Error while opening Shieldware ODBC connection");
            throw;
        }

        return connection;
    }

    public static bool CheckODBCConfiguration(ILogger logger, IJobExecutionContext context)
    {
        // The TryGetString results are ignored; a missing key leaves the value null, which the
        // emptiness tests below treat as unset.
        context.MergedJobDataMap.TryGetString(UserKey, out var user);
        context.MergedJobDataMap.TryGetString(PasswordKey, out var password);
        context.MergedJobDataMap.TryGetString(DsnKey, out var dsn);
        context.MergedJobDataMap.TryGetString(ServerKey, out var server);
        context.MergedJobDataMap.TryGetString(DatabaseKey, out var database);

        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
        {
            logger.Error("User and Password are required");
            return false;
        }

        bool hasDsn = !string.IsNullOrEmpty(dsn);
        bool hasServerDatabase = !string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database);

        if (!hasDsn && !hasServerDatabase)
        {
            // The log includes user, DSN, server and database, but only whether a password is set.
            logger.Error("Either DSN or Server+Database must be provided. User: {user}, DSN: {dsn}, Server: {server}, Database: {database}, Password set: {passwordExists}",
                user, dsn, server, database, !string.IsNullOrEmpty(password));
            return false;
        }

        // Reports which path OpenShieldwareConnection will take, using the same DSN-first
        // precedence.
        if (hasDsn)
        {
            logger.Information("Using DSN connection method");
        }
        else
        {
            logger.Information("Using direct connection string method");
        }

        return true;
    }
}
