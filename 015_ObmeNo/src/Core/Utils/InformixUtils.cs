/*
 * Opens ODBC connections through a DSN, taking the user, password and DSN either directly or from
 * a Quartz job's merged data map.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using Quartz;
using Serilog;

namespace ObmeNo.Core.Utils;

public class InformixUtils
{
    public const string UserKey = "db.user";
    public const string PasswordKey = "db.password";
    public const string DsnKey = "db.dsn";

    /// <summary>
    /// Reads the three settings from the merged data map without validating them and passes them to
    /// the string overload.
    /// </summary>
    public static OdbcConnection OpenInformixConnection(ILogger logger, IJobExecutionContext context)
    {
        var user = context.MergedJobDataMap.GetString(UserKey);
        var password = context.MergedJobDataMap.GetString(PasswordKey);
        var dsn = context.MergedJobDataMap.GetString(DsnKey);

        return OpenInformixConnection(logger, user, password, dsn);
    }

    public static OdbcConnection OpenInformixConnection(ILogger logger, string user, string password, string dsn)
    {
        var connectionString = $"DSN={dsn};UID={user};PWD={password}";
        logger.Verbose("Opening Informix ODBC connection");

        // On failure the error is logged and rethrown; on success the open connection is returned
        // and the caller is responsible for closing it.
        try
        {
            var conn = new OdbcConnection(connectionString);
            conn.Open();
            return conn;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error while opening Informix ODBC connection");
            throw;
        }
    }
}
