using Microsoft.Data.SqlClient;
using Quartz;
using Serilog;

namespace ObmeNo.Core.Utils;

/// <summary>
///     Provides utility methods for opening SQL Server connections and checking their parameters.
/// </summary>
public class SQLUtils
{
    /// <summary>
    ///     Defines the key under which the host or server address is stored in configuration dictionaries.
    /// </summary>
    /// <remarks>
    ///     Consumers use this constant to read or update the database host value.
    /// </remarks>
    public const string HOST_KEY = "db.host";

    /// <summary>
    ///     Defines the key under which the database user name is stored in configuration dictionaries.
    /// </summary>
    /// <remarks>
    ///     Consumers use this constant to read or update the database user value.
    /// </remarks>
    public const string USER_KEY = "db.user";

    /// <summary>
    ///     Defines the key under which the database name is stored in configuration dictionaries.
    /// </summary>
    /// <remarks>
    ///     Consumers use this constant to read or update the database name value.
    /// </remarks>
    public const string DB_KEY = "db.database";

    /// <summary>
    ///     Defines the key under which the database user's password is stored in configuration dictionaries.
    /// </summary>
    /// <remarks>
    ///     Consumers use this constant to read or update the database user’s password value.
    /// </remarks>
    public const string PASSWORD_KEY = "db.password";

    /// <summary>
    ///     Defines the key under which the parameter name is stored in configuration dictionaries.
    /// </summary>
    /// <remarks>
    ///     Consumers use this constant to read or update the parameter name value.
    /// </remarks>
    public const string SPNAME_KEY = "db.spname";

    /// <summary>
    ///     Specifies the configuration key for indicating whether Windows Integrated Security should be used to connect to
    ///     SQL Server.
    /// </summary>
    /// <remarks>
    ///     When this key is set to <see langword="true" />, the SQL Server connection will use the current Windows account for
    ///     authentication instead of explicit SQL Server credentials. This eliminates the need to specify a user name or
    ///     password in the connection configuration.
    /// </remarks>
    public const string INTEGRATED_SECURITY = "db.integratedsecurity";

    /// <summary>
    ///     Specifies the database source name (DSN) used to identify the target data source for connections.
    /// </summary>
    /// <remarks>
    ///     This constant is used as a key when configuring or reading the DSN setting, typically within configuration
    ///     dictionaries or connection parameter maps.
    /// </remarks>
    public const string DSN_KEY = "db.dsn";

    /// <summary>
    ///     Specifies the configuration key indicating whether the SQL Server is reached through an availability group.
    /// </summary>
    /// <remarks>
    ///     When enabled, the connection string requests multi-subnet failover and read-only application intent.
    /// </remarks>
    public const string AVAILABILITY_GROUP = "db.availabilitygroup";

    /// <summary>
    ///     Defines the configuration key used to specify whether encryption should be enabled for all SQL Server connections.
    /// </summary>
    /// <remarks>
    ///     Use this constant when configuring or retrieving the encryption setting for SQL Server connections.
    /// </remarks>
    public const string ENCRYPT_KEY = "db.encrypt";

    /// <summary>
    ///     Defines the configuration key indicating whether NTLM authentication should be forced when connecting to
    ///     SQL Server.
    /// </summary>
    /// <remarks>
    ///     When enabled, a placeholder server SPN is set in the connection string so that Kerberos cannot be negotiated.
    /// </remarks>
    public const string FORCE_NTLM_KEY = "db.forcentlm";

    /// <summary>
    /// Builds a SQL Server connection string from the merged job data map and opens it; the caller
    /// owns and must dispose the returned connection. Host, database, user and password are
    /// inserted verbatim, so a value containing ';' adds or overrides connection string keywords.
    /// </summary>
    public static SqlConnection OpenMSSQLConnection(ILogger logger, IJobExecutionContext context)
    {
        var isSecure = false;
        // TryGetString leaves securityString null when the key is absent, so a missing or blank
        // value keeps SQL authentication; a non-boolean value throws from ConvertToBool.
        context.MergedJobDataMap.TryGetString(INTEGRATED_SECURITY, out var securityString);
        if (!string.IsNullOrWhiteSpace(securityString)) isSecure = Utils.ConvertToBool(securityString);

        var isAG = false;
        context.MergedJobDataMap.TryGetString(AVAILABILITY_GROUP, out var aGString);
        if (!string.IsNullOrWhiteSpace(aGString)) isAG = Utils.ConvertToBool(aGString);
        // Unlike the two flags above, encrypt and forcentlm are read through the connector helper.
        var Encrypt = QuartzUtils.IsConnectorParameterTrue(context, ENCRYPT_KEY);
        var ForceNTLM = QuartzUtils.IsConnectorParameterTrue(context, FORCE_NTLM_KEY);

        string connectionString;
        // With integrated security the user and password keys are ignored entirely, even if set.
        if (isSecure)
            connectionString =
                $"Server={context.MergedJobDataMap.Get(HOST_KEY)};Database={context.MergedJobDataMap.Get(DB_KEY)};Integrated Security=true";
        else
            connectionString =
                $"Server={context.MergedJobDataMap.Get(HOST_KEY)};Database={context.MergedJobDataMap.Get(DB_KEY)};User Id={context.MergedJobDataMap.Get(USER_KEY)};Password={context.MergedJobDataMap.Get(PASSWORD_KEY)}";

        // Multi-subnet failover lets the client try every listener IP in parallel; read-only
        // intent routes the session to a readable secondary, so writes through this connection can
        // fail.
        if (isAG) connectionString += ";multisubnetfailover=true;applicationintent=readonly";

        if (Encrypt) connectionString += ";encrypt=true";

        // A server SPN that matches no registered account keeps Kerberos from being negotiated,
        // leaving NTLM.
        if (ForceNTLM) connectionString += ";ServerSPN=fake";

        logger.Verbose("Opening SQL Server connection");
        SqlConnection openConnection;
        try
        {
            // Constructing inside the try means a malformed connection string is logged as well as
            // an open failure; the exception is rethrown unchanged and nothing is returned.
            openConnection = new SqlConnection(connectionString);
            openConnection.Open();
        }
        catch (Exception e)
        {
            logger.Error(e, "Error while opening SQL Server connection");
            throw;
        }

        return openConnection;
    }

    /// <summary>
    ///     Validates that the required SQL Server connection parameters are present in the specified Quartz job execution
    ///     context.
    /// </summary>
    /// <remarks>
    ///     This method checks for the presence of host, database, and, if required, user and password values in the
    ///     context's merged job data map. If required parameters are missing, a descriptive error is logged.
    /// </remarks>
    /// <param name="logger">The logger used to report errors if required configuration values are missing.</param>
    /// <param name="context">
    ///     The Quartz job execution context containing the merged job data map with SQL Server connection
    ///     settings.
    /// </param>
    /// <returns>
    ///     <see langword="true" /> if all required SQL Server connection parameters are present; otherwise,
    ///     <see langword="false" />.
    /// </returns>
    public static bool CheckSQLConfiguration(ILogger logger, IJobExecutionContext context)
    {
        // The indexer yields null for a missing key, and ?.ToString() keeps a missing key from
        // throwing.
        var host = context.MergedJobDataMap[HOST_KEY]?.ToString();
        var user = context.MergedJobDataMap[USER_KEY]?.ToString();
        var password = context.MergedJobDataMap[PASSWORD_KEY]?.ToString();
        var database = context.MergedJobDataMap[DB_KEY]?.ToString();

        // Parsed the same way as in OpenMSSQLConnection so both agree on when credentials are
        // required.
        var isSecure = false;
        context.MergedJobDataMap.TryGetString(INTEGRATED_SECURITY, out var securityString);
        if (!string.IsNullOrWhiteSpace(securityString)) isSecure = Utils.ConvertToBool(securityString);

        // Host and database are always required; user and password only without integrated
        // security. Whitespace-only values pass this check.
        if (string.IsNullOrEmpty(host) || (!isSecure && (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) ||
                                           string.IsNullOrEmpty(database)))
        {
            // Only whether a password exists is logged, never the password itself.
            logger.Error(
                "Incorrect configuration: Host: {host} IntegratedSecurity: {integratedSecurity} User: {user}, Database: {database}, Password set: {passwordExists}",
                host, isSecure, user, database, !string.IsNullOrEmpty(password)
            );
            return false;
        }

        return true;
    }
}
