/*
 * Builds and opens ODBC connections from settings in a Quartz job's merged data map, either
 * through a DSN or through a driver-based connection string. It also converts timestamps to and
 * from a 12-character cursor string. CheckConfiguration checks the same keys that OpenConnection
 * reads, so calling it first lets a job fail with a logged error instead of a connection
 * exception.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using Quartz;
using Serilog;

namespace ObmeNo.Core.Utils;

public class ImcUtils
{
    public const string DsnKey = "db.dsn";
    public const string UserKey = "db.user";
    public const string PasswordKey = "db.password";
    public const string ServerKey = "db.server";
    public const string DatabaseKey = "db.database";
    public const string DriverKey = "db.driver";
    public const string DefaultDriver = "Actian Zen ODBC Interface";

    public static OdbcConnection OpenConnection(ILogger logger, IJobExecutionContext context)
    {
        var uid = context.MergedJobDataMap.GetString(UserKey);
        var pwd = context.MergedJobDataMap.GetString(PasswordKey);
        var dsn = context.MergedJobDataMap.GetString(DsnKey);
        var server = context.MergedJobDataMap.GetString(ServerKey);
        var database = context.MergedJobDataMap.GetString(DatabaseKey);

        string connectionString;
        // A non-empty DSN takes priority, and the server, database and driver settings are then
        // ignored.
        if (!string.IsNullOrEmpty(dsn))
        {
            connectionString = $"DSN={dsn};UID={uid};PWD={pwd}";
            logger.Verbose("Opening IMC connection via DSN");
        }
        else
        {
            // Falls back to DefaultDriver when the map gives null for the driver key. The tripled
            // braces in the next line emit the driver name wrapped in single literal braces.
            var driver = context.MergedJobDataMap.GetString(DriverKey) ?? DefaultDriver;
            connectionString = $"Driver={{{driver}}};ServerName={server};DBQ={database};UID={uid};PWD={pwd};";
            logger.Verbose("Opening IMC connection via direct connection string");
        }

        try
        {
            var conn = new OdbcConnection(connectionString);
            conn.Open();
            logger.Verbose("Opened IMC ODBC connection");
            return conn;
        }
        catch (Exception ex)
        {
            // The exception is logged and then rethrown, so callers still see the failure.
            logger.Error(ex, "Error opening IMC ODBC connection");
            throw;
        }
    }

    public static bool CheckConfiguration(ILogger logger, IJobExecutionContext context)
    {
        context.MergedJobDataMap.TryGetString(UserKey, out var uid);
        context.MergedJobDataMap.TryGetString(PasswordKey, out var pwd);
        context.MergedJobDataMap.TryGetString(DsnKey, out var dsn);
        context.MergedJobDataMap.TryGetString(ServerKey, out var server);
        context.MergedJobDataMap.TryGetString(DatabaseKey, out var database);

        if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(pwd))
        {
            logger.Error("IMC: UID and Password are required");
            return false;
        }

        // Server and database are only usable together; having one without the other counts as
        // having neither.
        var hasDsn = !string.IsNullOrEmpty(dsn);
        var hasConnStr = !string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database);

        if (!hasDsn && !hasConnStr)
        {
            logger.Error("IMC: Either DSN or Server+Database must be provided");
            return false;
        }

        return true;
    }

    internal static string FormatCursor(DateTime dt) => dt.ToString("yyyyMMddHHmm");

    /// <summary>
    /// Reverses FormatCursor by splitting a 12-character cursor into its 8-character date part and
    /// 4-character time part. Any other length yields the fixed fallback pair instead of throwing,
    /// while a null cursor throws on the Length check.
    /// </summary>
    internal static (string Date, string Time) SplitCursor(string cursor)
    {
        return cursor.Length == 12
            ? (cursor[..8], cursor[8..])
            : ("19000101", "0000");
    }
}
