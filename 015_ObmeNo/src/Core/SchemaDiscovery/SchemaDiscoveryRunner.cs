/*
 * Opens a SQL Server connection from the fields of a request, runs a two-part catalog inventory
 * script, and copies the result sets it returns into a SchemaDiscoveryResult. A lighter path only
 * checks that the connection opens. Both public methods build the connection string through
 * BuildConnectionString and, on any exception, reduce it to a fixed message through
 * MapSqlException before logging host, port, database and whether a password was given. RunAsync
 * must run the first script and then the second on the same open connection, because the second
 * reads temporary tables that the first creates. Rows become name-keyed dictionaries via
 * ReadCurrentRow, gathered by ReadRowsAsync for the eight fixed sets and by
 * ReadSampleResultSetAsync for each sample set.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using ObmeNo.Models.SchemaDiscovery;

namespace ObmeNo.Core.SchemaDiscovery;

/// <summary>
/// Connects to a customer-hosted SQL Server and runs the schema-discovery SQL
/// inventory used to map CAD source columns. Returns the full result
/// sets so the worker can persist them for developer review.
/// </summary>
public class SchemaDiscoveryRunner
{
    /// <summary>
    /// Used only in the two failure paths. It receives host, port, database name, a
    /// password-present flag, the exception type name and the curated message, and never the
    /// password itself or the exception object.
    /// </summary>
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Applied to each of the two commands separately, so a full run may spend up to this many
    /// seconds on the first script and again on the second. It does not govern opening the
    /// connection, which SqlClient bounds with the connection string's own connect timeout rather
    /// than CommandTimeout.
    /// </summary>
    private const int CommandTimeoutSeconds = 120;

    /// <summary>
    /// Only stores the logger. No connection or other per-run state is kept on the instance, and
    /// each call to RunAsync or TestConnectionAsync opens and disposes its own connection.
    /// </summary>
    public SchemaDiscoveryRunner(Serilog.ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Run the discovery SQL against the requested database and collect the
    /// result sets. Credentials are consumed here and never returned.
    /// </summary>
    public async Task<SchemaDiscoveryResult> RunAsync(SchemaDiscoveryRequest request, CancellationToken cancellationToken)
    {
        // Started before the connection string is built, so ElapsedMs covers building the string,
        // opening, both scripts and all reading on success. On a failure it covers everything up
        // to the point of failure plus logging.
        var stopwatch = Stopwatch.StartNew();
        // Created outside the try so that the catch and finally blocks can still set Success,
        // ErrorMessage and ElapsedMs. Lists assigned before a failure remain on it, so a failed
        // run may still carry some result sets, and an empty list does not by itself indicate
        // failure.
        var result = new SchemaDiscoveryResult();

        // Every step that can throw sits inside this block: building the string, opening,
        // executing and reading. RunAsync therefore reports problems through the returned result
        // instead of throwing them. A cancellation surfacing as an exception is caught here as
        // well and reported as a failure with the generic message unless it arrives as a
        // SqlException.
        try
        {
            // The builder holds the password in memory. Only its ConnectionString text is handed
            // to the connection, and neither the builder nor that text is stored on the result or
            // written to the log.
            var builder = BuildConnectionString(request);
            // Disposed when control leaves the try block, whether the scripts finish or throw. The
            // temporary tables the first script creates belong to this session, so they exist only
            // while this one connection is open.
            await using var connection = new SqlConnection(builder.ConnectionString);
            // If the server rejects the login or the database name, the exception is thrown here
            // and mapped by MapSqlException to a short message. The token lets a caller abandon a
            // slow open.
            await connection.OpenAsync(cancellationToken);

            // The discovery script contains a `GO` batch separator, which
            // SqlCommand cannot parse (it is an SSMS/SQLCMD-only terminator).
            // Split it into sequential halves: chunk 1 (the schema-discovery
            // batch, result sets 1-8) and chunk 2 (the dynamic sample rows,
            // result sets 9+). The temp tables defined in chunk 1 persist for
            // the session, so it is reused safely.
            await using var chunk1Command = new SqlCommand(DiscoverySqlChunk1, connection)
            {
                CommandTimeout = CommandTimeoutSeconds,
            };
            // The returned reader is already positioned on the first result set, so the first
            // ReadRowsAsync needs no NextResultAsync. The using block closes this reader before
            // the second command executes. That order matters because a connection without
            // multiple active result sets can have only one open reader at a time.
            await using (var chunk1Reader = await chunk1Command.ExecuteReaderAsync(cancellationToken))
            {
                // Result set 1 is a single row: database and server names, product version, level
                // and edition, local and UTC collection times, and the script's rows-per-sample
                // setting.
                result.DatabaseContext = await ReadRowsAsync(chunk1Reader, cancellationToken);

                // Each NextResultAsync moves to the next SELECT of the first script. The sequence
                // of reads here must match the script's SELECT order, sets 1 through 8, exactly.
                // Inserting, removing or reordering a SELECT in the script without changing these
                // assignments would put sets into the wrong properties.
                await chunk1Reader.NextResultAsync(cancellationToken);
                // Result set 2 is the fixed list of target model fields, ordered by area then
                // field name. It comes from a VALUES list inside the script, so it is the same for
                // every database.
                result.SolleviaTargetFields = await ReadRowsAsync(chunk1Reader, cancellationToken);

                await chunk1Reader.NextResultAsync(cancellationToken);
                // Result set 3 has one row per user table or view. It carries the five role
                // scores, the chosen role guess, approximate row count, column count, the distinct
                // hint text its columns matched and the names of columns that matched any hint. It
                // is ordered by role, then by total score descending.
                result.ScoredObjectSummary = await ReadRowsAsync(chunk1Reader, cancellationToken);

                await chunk1Reader.NextResultAsync(cancellationToken);
                // Result set 4 has one row per column of every user table and view, with columns
                // that have field hints listed first. Its size grows with the schema, so on wide
                // databases this is usually the largest set.
                result.ColumnInventoryWithHints = await ReadRowsAsync(chunk1Reader, cancellationToken);

                await chunk1Reader.NextResultAsync(cancellationToken);
                // Result set 5 has one row per column pair of each foreign key whose parent and
                // referenced objects are both user objects. A multi-column key appears as several
                // rows sharing one key name.
                result.ForeignKeys = await ReadRowsAsync(chunk1Reader, cancellationToken);

                await chunk1Reader.NextResultAsync(cancellationToken);
                // Result set 6 lists index columns for objects whose role guess is not unknown.
                // The script drops index rows without a name, and included columns appear with
                // their flag set rather than a key position.
                result.IndexesOnCandidateObjects = await ReadRowsAsync(chunk1Reader, cancellationToken);

                await chunk1Reader.NextResultAsync(cancellationToken);
                // Result set 7 lists the objects the second script will sample, in SampleOrder.
                // The same SampleOrder values are echoed in each sample set's context column,
                // which lets a reader match every entry in SampleResults back to this manifest.
                result.SampleTargetManifest = await ReadRowsAsync(chunk1Reader, cancellationToken);

                await chunk1Reader.NextResultAsync(cancellationToken);
                // Result set 8 has, for each object with a positive incident score, a 0/1 flag per
                // location sub-field hint and a count of the fifteen granular flags. It also
                // carries a summary chosen from whether that count is zero and whether a composite
                // address column exists.
                result.Cp124LocationReadiness = await ReadRowsAsync(chunk1Reader, cancellationToken);
            }

            // Runs on the same connection only after the first reader has been closed. The script
            // reads #SampleTargets and #Columns, so running it first, or on a new connection,
            // would fail because those session temporary tables would not exist.
            await using var chunk2Command = new SqlCommand(DiscoverySqlChunk2, connection)
            {
                CommandTimeout = CommandTimeoutSeconds,
            };
            // Unlike the first script, the number of sets here depends on the data. There is at
            // most one per sample target, and each holds either sampled rows or a single error
            // row.
            await using (var chunk2Reader = await chunk2Command.ExecuteReaderAsync(cancellationToken))
            {
                // FieldCount is checked before the first read because the second script can
                // produce no result set at all. This happens, for example, when #SampleTargets is
                // empty; in that case nothing is added to SampleResults.
                while (chunk2Reader.FieldCount > 0)
                {
                    // ReadSampleResultSetAsync reads every row of the current set, so the
                    // NextResultAsync that follows always moves to the next target's set instead
                    // of skipping rows.
                    result.SampleResults.Add(await ReadSampleResultSetAsync(chunk2Reader, cancellationToken));
                    // The loop ends when no further set exists or the next one has no columns. For
                    // example, with three sampleable targets the loop adds three entries and exits
                    // when NextResultAsync returns false after the third.
                    if (!await chunk2Reader.NextResultAsync(cancellationToken) || chunk2Reader.FieldCount == 0)
                    {
                        break;
                    }
                }
            }

            // Reached only when both scripts executed and all their sets were read without an
            // exception. A sampling failure caught inside the script still counts as success here
            // and shows up as a sample_error entry in SampleResults.
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Only a SqlException carries a server error number worth mapping. Any other
            // exception, such as a cancellation or an invalid argument while building the string,
            // gets the generic wording. The exception's own message is never copied to the result.
            var curated = ex is SqlException sqlEx
                ? MapSqlException(sqlEx)
                : "Failed to connect to or query the SQL Server instance. Check the connection details and try again.";

            // Log only non-sensitive connection descriptors - never the password.
            _logger.Warning(
                "Schema discovery failed for {Host}:{Port} db={Database} hasPassword={HasPassword} exceptionType={ExceptionType}: {CuratedMessage}",
                request.Host,
                request.Port,
                request.Database,
                !string.IsNullOrEmpty(request.Password),
                ex.GetType().FullName,
                curated);

            // Any sets already read before the exception stay on the result, so callers must check
            // Success rather than infer failure from empty lists.
            result.Success = false;
            // Always one of the fixed sentences from this method or MapSqlException, so no
            // server-side text, stack detail or credential reaches the caller through the result.
            result.ErrorMessage = curated;
        }
        finally
        {
            // The finally block runs on both paths, so ElapsedMs is set after a failure too and
            // includes the time spent mapping and logging it.
            stopwatch.Stop();
            result.ElapsedMs = stopwatch.ElapsedMilliseconds;
        }

        // The same object is returned on success and failure; connection and query errors never
        // escape as exceptions from the try block.
        return result;
    }

    /// <summary>
    /// Opens a short-lived connection to the supplied host/database using the
    /// supplied credentials and reports whether the connection succeeded. The
    /// password is never logged or returned.
    /// </summary>
    public async Task<SchemaDiscoveryConnectionTestResult> TestConnectionAsync(SchemaDiscoveryRequest request, CancellationToken cancellationToken)
    {
        // ElapsedMs is read while the stopwatch is still running, at the moment each result is
        // built. It covers building the string and opening, or failing to open, the connection.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Shares BuildConnectionString with RunAsync, so a test and a full run use identical
            // data source, database and authentication settings for the same request.
            var builder = BuildConnectionString(request);
            await using var connection = new SqlConnection(builder.ConnectionString);
            // Only the open is exercised and no command is sent. A passing test shows that the
            // login and database were accepted, not that the account can read the catalog views
            // and tables the discovery script queries.
            await connection.OpenAsync(cancellationToken);

            // The await using disposes the connection as this return completes, so the test never
            // leaves a connection open after reporting success.
            return new SchemaDiscoveryConnectionTestResult
            {
                Success = true,
                ElapsedMs = stopwatch.ElapsedMilliseconds,
            };
        }
        catch (Exception ex)
        {
            // Same mapping as RunAsync. Only the generic fallback wording differs, mentioning
            // connecting alone since no query runs on this path.
            var curated = ex is SqlException sqlEx
                ? MapSqlException(sqlEx)
                : "Failed to connect to the SQL Server instance. Check the connection details and try again.";

            // Log only non-sensitive connection descriptors - never the password.
            _logger.Warning(
                "Schema discovery connection test failed for {Host}:{Port} db={Database} hasPassword={HasPassword} exceptionType={ExceptionType}: {CuratedMessage}",
                request.Host,
                request.Port,
                request.Database,
                !string.IsNullOrEmpty(request.Password),
                ex.GetType().FullName,
                curated);

            // Failure is returned rather than thrown, so callers always receive a result object,
            // including when the open was cancelled.
            return new SchemaDiscoveryConnectionTestResult
            {
                Success = false,
                ErrorMessage = curated,
                ElapsedMs = stopwatch.ElapsedMilliseconds,
            };
        }
    }

    /// <summary>Builds the SQL Server connection string from the request.</summary>
    internal static SqlConnectionStringBuilder BuildConnectionString(SchemaDiscoveryRequest request)
    {
        // Port is optional. With a value, DataSource becomes host and port joined by a comma, the
        // form SqlClient uses for a TCP port; for example, host db01 with port 1433 gives
        // db01,1433. With a null Port the host text is used unchanged.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = request.Port is int port
                ? $"{request.Host},{port}"
                : request.Host,
            InitialCatalog = request.Database,
        };

        // The two authentication modes are exclusive. With integrated security on, the request's
        // User and Password are not copied into the builder at all.
        if (request.IntegratedSecurity)
        {
            // The login uses the Windows identity of the process running this code, not any
            // account named in the request.
            builder.IntegratedSecurity = true;
        }
        else
        {
            // A null user or password is written as an empty string, so the builder always
            // receives a string for both properties whenever SQL authentication is chosen.
            builder.UserID = request.User ?? string.Empty;
            builder.Password = request.Password ?? string.Empty;
        }

        // Returned as a builder rather than a string. Both public methods read only its
        // ConnectionString, and the builder goes out of scope with their local variable.
        return builder;
    }

    /// <summary>
    /// Reads every remaining row of the reader's current result set in server order and leaves the
    /// reader at the end of that set, without advancing to the next one. An empty set yields an
    /// empty list, never null, which is why the fixed result properties are always assigned lists
    /// on success.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(SqlDataReader reader, CancellationToken cancellationToken)
    {
        var rows = new List<Dictionary<string, object?>>();
        // The token is passed to each row read, so a cancellation can interrupt a long set
        // partway; the resulting exception is caught by RunAsync like any other failure.
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(ReadCurrentRow(reader));
        }
        return rows;
    }

    /// <summary>
    /// Converts one result set of the second script into a SampleResultSet. The script can emit two
    /// shapes, sampled rows or a one-row error report, and this method tells them apart by their
    /// columns alone.
    /// </summary>
    private static async Task<SampleResultSet> ReadSampleResultSetAsync(SqlDataReader reader, CancellationToken cancellationToken)
    {
        // Only the error SELECT in the script's CATCH block has an ErrorNumber column, so its
        // presence marks the set as an error. The match ignores case, so a sampled table with its
        // own column of that name, in any casing, is also classed as sample_error.
        var isError = HasColumn(reader, "ErrorNumber");
        // Kind is fixed from the columns before any row is read. A sampled table with no rows is
        // therefore recorded as sample_rows with an empty Rows list and null SampleOrder,
        // RoleGuess and SourceObject.
        var sampleResult = new SampleResultSet
        {
            Kind = isError ? "sample_error" : "sample_rows",
        };

        // Every row of the set is kept. The script caps sample sets at its row limit, and an error
        // set has exactly one row.
        while (await reader.ReadAsync(cancellationToken))
        {
            // ReadCurrentRow turns DBNull into null and, for repeated column names, keeps the
            // later value. So if a sampled table has its own column named like a context column,
            // that table value is what the lookups below see.
            var row = ReadCurrentRow(reader);
            sampleResult.Rows.Add(row);

            // Surface the per-sample context from the first row for convenience.
            if (sampleResult.SampleOrder is null)
            {
                // SolleViaSampleOrder comes from an int variable in the script, so the boxed value
                // is an int and converts to int?. Any other type would produce null here rather
                // than throw.
                sampleResult.SampleOrder = row.TryGetValue("SolleViaSampleOrder", out var order) ? order as int? : null;
                // The context columns carry the same values on every row of a set, so only the
                // first row is needed. Because the guard tests SampleOrder alone, a first row
                // whose order value is null or not an int leaves the guard open, and role and
                // source are read again from the next row.
                sampleResult.RoleGuess = row.TryGetValue("SolleViaRoleGuess", out var role) ? role as string : null;
                // The as cast yields null for a missing, null or non-string value instead of
                // throwing, so an odd value never aborts reading the set.
                sampleResult.SourceObject = row.TryGetValue("SolleViaSourceObject", out var source) ? source as string : null;
            }
        }

        return sampleResult;
    }

    /// <summary>
    /// Scans the current result set's column names with an ordinal, case-insensitive comparison and
    /// returns on the first match. A set with no columns returns false.
    /// </summary>
    private static bool HasColumn(SqlDataReader reader, string columnName)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The dictionary uses the default case-sensitive comparer. If a result set has two columns
    /// with the same name, the later column's value overwrites the earlier one. This can happen
    /// when a sampled table has a column named like one of the SolleVia context columns.
    /// </summary>
    private static Dictionary<string, object?> ReadCurrentRow(SqlDataReader reader)
    {
        // A fresh dictionary is created for each row, so no row shares storage with another. Keys
        // are the column names exactly as the reader reports them.
        var row = new Dictionary<string, object?>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            // GetValue returns the provider's CLR value for the column type, for example DateTime
            // for datetime and decimal for decimal, so rows keep typed values rather than text.
            var value = reader.GetValue(i);
            // DBNull becomes a plain null so consumers need no DBNull checks. Assigning through
            // the indexer instead of Add is what lets a repeated column name overwrite the earlier
            // value rather than throw.
            row[reader.GetName(i)] = value is DBNull ? null : value;
        }
        return row;
    }

    /// <summary>
    /// Maps a SQL Server exception to a curated short message. The raw
    /// exception is kept server-side for logs only - never surfaced verbatim.
    /// </summary>
    private static string MapSqlException(SqlException ex)
    {
        // Switches on SqlException.Number, the number of the first error in the exception's error
        // collection. Each listed number gets its own wording, and any number not listed falls to
        // the generic sentence, so the raw server text is never returned.
        return ex.Number switch
        {
            4060 => "Cannot open the specified database. Check the database name and that the account has access.",
            18456 => "Login failed. Check the username and password.",
            // SQL_CONNECT_TIMEOUT_ERROR (-2) is the error number SqlClient reports for an
            // Open() that runs out of time.
            -2 => "Timed out connecting to the SQL Server host. Check the host and port, and confirm the server is reachable from this network.",
            -1 or 53 or 11001 => "Could not reach the SQL Server host. Check the host and port.",
            _ => "Failed to connect to or query the SQL Server instance. Check the connection details and try again.",
        };
    }

    /// <summary>
    /// Builds four session temp tables in turn, each reading the previous one, and returns eight
    /// result sets; reads run under READ UNCOMMITTED, so they do not wait on locks and may see
    /// uncommitted rows. #Columns holds every user column with comma-joined hint text from name
    /// patterns, where STUFF strips the leading comma and space. #ObjectScores sums weighted
    /// matches per object; for example, a column IncidentNumber in dbo.IncidentLog adds 8 for the
    /// object name, 3 for the column name and 5 for its Number hint, 16 to the incident score. Ties
    /// favour notes, responders, personnel, then lookups, so incidents win only when strictly
    /// ahead.
    /// </summary>
    private const string DiscoverySqlChunk1 = @"/*
SolleVia CAD connector discovery script - SQL Server

Purpose:
- Run once in the CAD database and send the full output back to SolleVia.
- The output gives us enough schema, relationship, lookup, and sample-row context
  to map the CAD source columns into the SolleVia CAD incident model, including
  structured location sub-fields and extension fields used by tenant location masks.

What this script does:
- Reads SQL Server metadata for user tables and views.
- Scores likely incident, note/narrative, responder/unit, personnel/user, and lookup objects.
- Lists every column with possible SolleVia field hints.
- Lists foreign-key relationships.
- Reports whether incident-like objects already expose canonical location
  sub-fields (street number, street name, city, county, etc.) as their own
  columns, or only a composite/full address column.
- Samples a bounded number of rows from the highest-scoring candidate objects.

What this script does not do:
- It does not update, insert, or delete data.
- It does not create permanent objects.

Recommended output:
- Run this from the CAD database.
- Preferred: run the whole file in SQL Server Management Studio or Azure Data Studio.
  The GO marker splits the script into a schema-discovery chunk and a sample-row
  chunk, so the schema output still returns if sampling one object fails.
- If your query tool does not support GO, run Chunk 1 first, then run Chunk 2 in
  the same query window/connection. The temporary tables from Chunk 1 are needed
  by Chunk 2.
- Send all result sets back as CSV, Excel, or a zipped export from the query tool.
- If redaction is required, redact PII consistently but preserve null/non-null shape,
  codes, timestamps, IDs, and non-sensitive lookup values.
*/

------------------------------------------------------------
-- Chunk 1: schema, relationship, and sample-target discovery
------------------------------------------------------------

SET NOCOUNT ON;
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;

DECLARE @SampleRows int = 25;
DECLARE @MaxIncidentObjects int = 4;
DECLARE @MaxNoteObjects int = 3;
DECLARE @MaxResponderObjects int = 3;
DECLARE @MaxPersonnelObjects int = 3;
DECLARE @MaxLookupObjects int = 6;

IF OBJECT_ID('tempdb..#Columns') IS NOT NULL DROP TABLE #Columns;
IF OBJECT_ID('tempdb..#ObjectScores') IS NOT NULL DROP TABLE #ObjectScores;
IF OBJECT_ID('tempdb..#SortColumns') IS NOT NULL DROP TABLE #SortColumns;
IF OBJECT_ID('tempdb..#SampleTargets') IS NOT NULL DROP TABLE #SampleTargets;

------------------------------------------------------------
-- Result set 1: Database context
------------------------------------------------------------
SELECT
    'database_context' AS ResultSet,
    DB_NAME() AS DatabaseName,
    @@SERVERNAME AS ServerName,
    SERVERPROPERTY('ProductVersion') AS SqlServerProductVersion,
    SERVERPROPERTY('ProductLevel') AS SqlServerProductLevel,
    SERVERPROPERTY('Edition') AS SqlServerEdition,
    GETDATE() AS CollectedAtLocalTime,
    GETUTCDATE() AS CollectedAtUtcTime,
    @SampleRows AS SampleRowsPerObject;

------------------------------------------------------------
-- Result set 2: SolleVia target model reference
------------------------------------------------------------
SELECT
    'sollevia_target_fields' AS ResultSet,
    TargetArea,
    FieldName,
    Notes
FROM (
    VALUES
        ('Incident', 'SysId', 'Stable source-system incident/call/event primary key. Required for de-duplication.'),
        ('Incident', 'Number', 'Human-facing CAD incident, event, or call number.'),
        ('Incident', 'CaseNumber', 'Report/case/OCA number when different from the CAD incident number.'),
        ('Incident', 'IncidentType', 'Final/current call type, nature, problem, or event type.'),
        ('Incident', 'InitialIncidentType', 'Original call type before reclassification.'),
        ('Incident', 'InitialLocation', 'Original location before updates.'),
        ('Incident', 'CallerNumber', 'Caller callback phone number.'),
        ('Incident', 'CallerName', 'Reporting party or caller name.'),
        ('Incident', 'Agency', 'Agency, department, jurisdiction, or ORI.'),
        ('Incident', 'AgencyType', 'Law/fire/EMS/service class when available.'),
        ('Incident', 'IncidentDate', 'Primary incident/create/open time.'),
        ('Incident', 'Disposition', 'Close code, disposition code, or final outcome.'),
        ('Incident', 'Location', 'Current/full incident address or location.'),
        ('Incident', 'LocationName', 'Named place, commonplace, landmark, or facility tied to the incident location.'),
        ('Incident', 'StreetNumber', 'Street number / house number / address number portion of the location.'),
        ('Incident', 'StreetName', 'Street name / road / highway portion of the location.'),
        ('Incident', 'Apartment', 'Apartment, suite, room, unit, or sub-address portion of the location.'),
        ('Incident', 'Building', 'Building identifier or tower name for the incident location.'),
        ('Incident', 'Floor', 'Floor, level, or story for the incident location.'),
        ('Incident', 'City', 'City for the incident location.'),
        ('Incident', 'Municipality', 'Municipality, township, borough, or jurisdiction for the incident location.'),
        ('Incident', 'State', 'State or province for the incident location.'),
        ('Incident', 'Zip', 'ZIP or postal code for the incident location.'),
        ('Incident', 'Subdivision', 'Subdivision, neighborhood, or development name for the incident location.'),
        ('Incident', 'CrossStreet1', 'First cross street for the incident location.'),
        ('Incident', 'CrossStreet2', 'Second cross street for the incident location.'),
        ('Incident', 'MapPage', 'Map page, grid, atlas page, or similar map reference.'),
        ('Incident', 'County', 'County for the incident location.'),
        ('Incident', 'AdditionalIncidentFields', 'Connector-specific extension fields, including directional/location components that do not fit the built-in location fields.'),
        ('Incident', 'Priority', 'Priority/grade/response level.'),
        ('Incident', 'Latitude', 'Latitude, preferably decimal degrees.'),
        ('Incident', 'Longitude', 'Longitude, preferably decimal degrees.'),
        ('Incident', 'CallPosition', 'PSAP position, workstation, terminal, or desk.'),
        ('Incident', 'CallTakerId', 'Call taker/user/login ID.'),
        ('Incident', 'CallTakerName', 'Call taker/user display name.'),
        ('Incident', 'CallSource', '911, admin, radio, walk-in, phone, self-initiated, etc.'),
        ('Incident', 'CallReceivedTime', 'Time the call was received/created.'),
        ('Incident', 'CallPickupTime', 'Time the call was answered/picked up.'),
        ('Incident', 'CallHangupTime', 'Time the call ended/hung up.'),
        ('Incident', 'ClosedAt', 'Closed/cleared/completed timestamp used for polling.'),
        ('Incident', 'DispatchQueueAt', 'Time entered dispatch queue or pending dispatch.'),
        ('Incident', 'AdditionalContext', 'Useful extra text/context not covered by other fields.'),
        ('Incident', 'ResponseArea', 'Beat, district, zone, area, sector, or response area.'),
        ('Incident', 'RadioChannel', 'Radio channel/talkgroup when available.'),
        ('Incident', 'RelatedSysId', 'Linked/parent/child incident key.'),
        ('Incident', 'RelatedIncidentType', 'Linked/parent/child incident type.'),
        ('Notes', 'NoteId', 'Stable narrative/comment/note primary key.'),
        ('Notes', 'IncidentId', 'Foreign key back to source incident SysId.'),
        ('Notes', 'Note', 'Narrative/comment/note text.'),
        ('Notes', 'NoteBy', 'User/person/unit that entered the note.'),
        ('Notes', 'NoteAt', 'Time the note was entered.'),
        ('Responders', 'PersonnelId', 'Responder/personnel/badge/employee ID.'),
        ('Responders', 'UnitName', 'Unit identifier.'),
        ('Responders', 'DispatchedBy', 'Dispatcher/user that dispatched the unit.'),
        ('Responders', 'DispatchedAt', 'Unit dispatched timestamp.'),
        ('Responders', 'EnrouteAt', 'Unit enroute timestamp.'),
        ('Responders', 'ArrivedAt', 'Unit arrived timestamp.'),
        ('Responders', 'ClearedAt', 'Unit cleared timestamp.')
) AS fields(TargetArea, FieldName, Notes)
ORDER BY TargetArea, FieldName;

------------------------------------------------------------
-- Build normalized metadata for user tables and views
------------------------------------------------------------
SELECT
    o.object_id AS ObjectId,
    s.name AS SchemaName,
    o.name AS ObjectName,
    s.name + '.' + o.name AS FullName,
    LOWER(s.name + '.' + o.name) AS FullNameLower,
    CASE o.type WHEN 'U' THEN 'TABLE' WHEN 'V' THEN 'VIEW' ELSE o.type_desc END AS ObjectType,
    c.column_id AS ColumnId,
    c.name AS ColumnName,
    LOWER(c.name) AS ColumnNameLower,
    t.name AS DataType,
    c.max_length AS MaxLength,
    c.precision AS NumericPrecision,
    c.scale AS NumericScale,
    c.is_nullable AS IsNullable,
    c.is_identity AS IsIdentity,
    c.is_computed AS IsComputed,
    CAST(NULL AS nvarchar(max)) AS SolleViaFieldHints,
    CAST(NULL AS nvarchar(max)) AS ColumnRoleHints
INTO #Columns
FROM sys.objects o
INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
INNER JOIN sys.columns c ON c.object_id = o.object_id
INNER JOIN sys.types t ON t.user_type_id = c.user_type_id
WHERE
    o.type IN ('U', 'V')
    AND o.is_ms_shipped = 0
    AND s.name NOT IN ('sys', 'INFORMATION_SCHEMA');

UPDATE #Columns
SET SolleViaFieldHints =
    STUFF(CONCAT(
        CASE WHEN ColumnNameLower IN ('id', 'callid', 'incidentid', 'eventid', 'cadid', 'cfsid', 'callkey')
               OR ColumnNameLower LIKE '%incident%id%'
               OR ColumnNameLower LIKE '%event%id%'
               OR ColumnNameLower LIKE '%call%id%'
               OR ColumnNameLower LIKE '%recordserial%' THEN ', SysId/IncidentId' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%incident%num%'
               OR ColumnNameLower LIKE '%event%num%'
               OR ColumnNameLower LIKE '%call%num%'
               OR ColumnNameLower LIKE '%cfs%'
               OR ColumnNameLower LIKE '%cad%number%'
               OR ColumnNameLower IN ('number', 'num1') THEN ', Number' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%case%'
               OR ColumnNameLower LIKE '%report%'
               OR ColumnNameLower LIKE '%oca%' THEN ', CaseNumber' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%type%'
               OR ColumnNameLower LIKE '%nature%'
               OR ColumnNameLower LIKE '%problem%'
               OR ColumnNameLower LIKE '%class%'
               OR ColumnNameLower LIKE '%offense%' THEN ', IncidentType/AgencyType' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%initial%'
               OR ColumnNameLower LIKE '%original%' THEN ', InitialIncidentType/InitialLocation' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%caller%'
               OR ColumnNameLower LIKE '%phone%'
               OR ColumnNameLower LIKE '%callback%'
               OR ColumnNameLower LIKE '%rp%' THEN ', CallerName/CallerNumber' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%agency%'
               OR ColumnNameLower LIKE '%jurisdiction%'
               OR ColumnNameLower LIKE '%department%'
               OR ColumnNameLower LIKE '%ori%' THEN ', Agency/AgencyType' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%disposition%'
               OR ColumnNameLower LIKE '%close%code%'
               OR ColumnNameLower LIKE '%cancel%reason%'
               OR ColumnNameLower LIKE '%outcome%' THEN ', Disposition' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%address%'
               OR ColumnNameLower LIKE '%location%'
               OR ColumnNameLower LIKE '%locdesc%'
               OR ColumnNameLower LIKE '%fulladdr%'
               OR ColumnNameLower LIKE '%full_addr%' THEN ', Location/InitialLocation' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%commonplace%'
               OR ColumnNameLower LIKE '%place%'
               OR ColumnNameLower LIKE '%premise%'
               OR ColumnNameLower LIKE '%landmark%'
               OR ColumnNameLower LIKE '%facility%'
               OR ColumnNameLower LIKE '%businessname%'
               OR ColumnNameLower LIKE '%locationname%' THEN ', LocationName' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%streetnum%'
               OR ColumnNameLower LIKE '%streetno%'
               OR ColumnNameLower LIKE '%housenum%'
               OR ColumnNameLower LIKE '%house%num%'
               OR ColumnNameLower LIKE '%addrnum%'
               OR ColumnNameLower LIKE '%addressnum%' THEN ', StreetNumber' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%streetname%'
               OR ColumnNameLower LIKE '%roadname%'
               OR ColumnNameLower LIKE '%addrstreet%'
               OR ColumnNameLower LIKE '%addressstreet%'
               OR (ColumnNameLower LIKE '%street%' AND ColumnNameLower NOT LIKE '%streetnum%' AND ColumnNameLower NOT LIKE '%streetno%' AND ColumnNameLower NOT LIKE '%crossstreet%')
               OR ColumnNameLower LIKE '%road%'
               OR ColumnNameLower LIKE '%highway%' THEN ', StreetName' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%apartment%'
               OR ColumnNameLower LIKE '%apt%'
               OR ColumnNameLower LIKE '%suite%'
               OR ColumnNameLower LIKE '%unit%'
               OR ColumnNameLower LIKE '%room%'
               OR ColumnNameLower LIKE '%subaddr%' THEN ', Apartment' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%building%'
               OR ColumnNameLower LIKE '%bldg%'
               OR ColumnNameLower LIKE '%tower%' THEN ', Building' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%floor%'
               OR ColumnNameLower LIKE '%level%'
               OR ColumnNameLower LIKE '%story%' THEN ', Floor' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%city%'
               OR ColumnNameLower LIKE '%town%' THEN ', City' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%municip%'
               OR ColumnNameLower LIKE '%township%'
               OR ColumnNameLower LIKE '%borough%'
               OR ColumnNameLower LIKE '%boro%'
               OR ColumnNameLower LIKE '%jurisdiction%' THEN ', Municipality' ELSE '' END,
        CASE WHEN ColumnNameLower = 'state'
               OR ColumnNameLower LIKE '%province%'
               OR ColumnNameLower LIKE '%statecode%' THEN ', State' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%zip%'
               OR ColumnNameLower LIKE '%postal%' THEN ', Zip' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%subdivision%'
               OR ColumnNameLower LIKE '%neighborhood%'
               OR ColumnNameLower LIKE '%neighbourhood%'
               OR ColumnNameLower LIKE '%development%' THEN ', Subdivision' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%crossstreet1%'
               OR ColumnNameLower LIKE '%cross_street_1%'
               OR ColumnNameLower LIKE '%xstreet1%'
               OR ColumnNameLower LIKE '%intersect1%'
               OR ColumnNameLower LIKE '%fromstreet%' THEN ', CrossStreet1' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%crossstreet2%'
               OR ColumnNameLower LIKE '%cross_street_2%'
               OR ColumnNameLower LIKE '%xstreet2%'
               OR ColumnNameLower LIKE '%intersect2%'
               OR ColumnNameLower LIKE '%tostreet%' THEN ', CrossStreet2' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%mappage%'
               OR ColumnNameLower LIKE '%map_page%'
               OR ColumnNameLower LIKE '%mapgrid%'
               OR ColumnNameLower LIKE '%map_grid%'
               OR ColumnNameLower LIKE '%atlas%'
               OR ColumnNameLower LIKE '%grid%' THEN ', MapPage' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%county%' THEN ', County' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%predir%'
               OR ColumnNameLower LIKE '%pre_dir%'
               OR ColumnNameLower LIKE '%postdir%'
               OR ColumnNameLower LIKE '%post_dir%'
               OR ColumnNameLower LIKE '%directional%'
               OR ColumnNameLower LIKE '%quadrant%'
               OR ColumnNameLower LIKE '%compass%'
               OR ColumnNameLower LIKE '%fromto%'
               OR ColumnNameLower LIKE '%intersectdir%' THEN ', AdditionalIncidentFields (directional/location component)' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%lat%' THEN ', Latitude' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%lon%'
               OR ColumnNameLower LIKE '%lng%' THEN ', Longitude' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%priority%'
               OR ColumnNameLower LIKE '%grade%' THEN ', Priority' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%position%'
               OR ColumnNameLower LIKE '%workstation%'
               OR ColumnNameLower LIKE '%terminal%'
               OR ColumnNameLower LIKE '%desk%' THEN ', CallPosition' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%taker%'
               OR ColumnNameLower LIKE '%operator%'
               OR ColumnNameLower LIKE '%entereduser%'
               OR ColumnNameLower LIKE '%entered_by%'
               OR ColumnNameLower LIKE '%createdby%' THEN ', CallTakerId/CallTakerName/NoteBy' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%source%'
               OR ColumnNameLower LIKE '%origin%' THEN ', CallSource' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%received%'
               OR ColumnNameLower LIKE '%recv%'
               OR ColumnNameLower LIKE '%created%'
               OR ColumnNameLower LIKE '%create%'
               OR ColumnNameLower LIKE '%opened%'
               OR ColumnNameLower LIKE '%entered%' THEN ', IncidentDate/CallReceivedTime/NoteAt' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%pickup%'
               OR ColumnNameLower LIKE '%answer%' THEN ', CallPickupTime' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%hangup%'
               OR ColumnNameLower LIKE '%disconnect%' THEN ', CallHangupTime' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%closed%'
               OR ColumnNameLower LIKE '%cleared%'
               OR ColumnNameLower LIKE '%complete%'
               OR ColumnNameLower LIKE '%finished%' THEN ', ClosedAt/ClearedAt' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%queue%'
               OR ColumnNameLower LIKE '%pending%' THEN ', DispatchQueueAt' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%beat%'
               OR ColumnNameLower LIKE '%district%'
               OR ColumnNameLower LIKE '%zone%'
               OR ColumnNameLower LIKE '%sector%'
               OR ColumnNameLower LIKE '%area%' THEN ', ResponseArea' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%radio%'
               OR ColumnNameLower LIKE '%channel%'
               OR ColumnNameLower LIKE '%talkgroup%' THEN ', RadioChannel' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%parent%'
               OR ColumnNameLower LIKE '%child%'
               OR ColumnNameLower LIKE '%related%'
               OR ColumnNameLower LIKE '%linked%'
               OR ColumnNameLower LIKE '%master%' THEN ', RelatedSysId/RelatedIncidentType' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%narrative%'
               OR ColumnNameLower LIKE '%note%'
               OR ColumnNameLower LIKE '%comment%'
               OR ColumnNameLower LIKE '%remark%'
               OR ColumnNameLower LIKE '%description%' THEN ', Note/AdditionalContext' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%unit%' THEN ', UnitName' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%personnel%'
               OR ColumnNameLower LIKE '%employee%'
               OR ColumnNameLower LIKE '%badge%'
               OR ColumnNameLower LIKE '%officer%'
               OR ColumnNameLower LIKE '%responder%' THEN ', PersonnelId' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%dispatch%' THEN ', DispatchedBy/DispatchedAt/DispatchQueueAt' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%enroute%'
               OR ColumnNameLower LIKE '%en_route%' THEN ', EnrouteAt' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%arriv%' THEN ', ArrivedAt' ELSE '' END
    ), 1, 2, ''),
    ColumnRoleHints =
    STUFF(CONCAT(
        CASE WHEN ColumnNameLower LIKE '%incident%'
               OR ColumnNameLower LIKE '%call%'
               OR ColumnNameLower LIKE '%event%'
               OR ColumnNameLower LIKE '%cfs%'
               OR ColumnNameLower LIKE '%cad%'
               OR ColumnNameLower LIKE '%address%'
               OR ColumnNameLower LIKE '%location%'
               OR ColumnNameLower LIKE '%street%'
               OR ColumnNameLower LIKE '%city%'
               OR ColumnNameLower LIKE '%county%'
               OR ColumnNameLower LIKE '%zip%'
               OR ColumnNameLower LIKE '%cross%'
               OR ColumnNameLower LIKE '%intersect%' THEN ', Incident' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%narrative%'
               OR ColumnNameLower LIKE '%note%'
               OR ColumnNameLower LIKE '%comment%'
               OR ColumnNameLower LIKE '%remark%' THEN ', Notes' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%unit%'
               OR ColumnNameLower LIKE '%dispatch%'
               OR ColumnNameLower LIKE '%enroute%'
               OR ColumnNameLower LIKE '%arriv%'
               OR ColumnNameLower LIKE '%clear%' THEN ', Responders' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%user%'
               OR ColumnNameLower LIKE '%personnel%'
               OR ColumnNameLower LIKE '%employee%'
               OR ColumnNameLower LIKE '%badge%'
               OR ColumnNameLower LIKE '%officer%' THEN ', Personnel/User' ELSE '' END,
        CASE WHEN ColumnNameLower LIKE '%code%'
               OR ColumnNameLower LIKE '%lookup%'
               OR ColumnNameLower LIKE '%description%'
               OR ColumnNameLower LIKE '%name%' THEN ', Lookup' ELSE '' END
    ), 1, 2, '');

------------------------------------------------------------
-- Score objects by likely role
------------------------------------------------------------
SELECT
    c.ObjectId,
    c.SchemaName,
    c.ObjectName,
    c.FullName,
    c.FullNameLower,
    c.ObjectType,
    COUNT(*) AS ColumnCount,
    CAST(NULL AS bigint) AS ApproxRows,
    SUM(CASE
        WHEN c.FullNameLower LIKE '%incident%' OR c.FullNameLower LIKE '%call%' OR c.FullNameLower LIKE '%event%' OR c.FullNameLower LIKE '%cfs%' THEN 8 ELSE 0 END) +
    SUM(CASE
        WHEN c.ColumnNameLower LIKE '%incident%' OR c.ColumnNameLower LIKE '%call%' OR c.ColumnNameLower LIKE '%event%' OR c.ColumnNameLower LIKE '%cfs%' THEN 3 ELSE 0 END) +
    SUM(CASE
        WHEN c.SolleViaFieldHints LIKE '%SysId%' OR c.SolleViaFieldHints LIKE '%Number%' OR c.SolleViaFieldHints LIKE '%IncidentDate%' OR c.SolleViaFieldHints LIKE '%ClosedAt%' THEN 5 ELSE 0 END) +
    SUM(CASE
        WHEN c.SolleViaFieldHints LIKE '%Location%' OR c.SolleViaFieldHints LIKE '%Disposition%' OR c.SolleViaFieldHints LIKE '%Agency%' OR c.SolleViaFieldHints LIKE '%Caller%' THEN 4 ELSE 0 END) AS IncidentScore,
    SUM(CASE
        WHEN c.FullNameLower LIKE '%narrative%' OR c.FullNameLower LIKE '%note%' OR c.FullNameLower LIKE '%comment%' OR c.FullNameLower LIKE '%remark%' THEN 10 ELSE 0 END) +
    SUM(CASE
        WHEN c.ColumnNameLower LIKE '%narrative%' OR c.ColumnNameLower LIKE '%note%' OR c.ColumnNameLower LIKE '%comment%' OR c.ColumnNameLower LIKE '%remark%' THEN 6 ELSE 0 END) +
    SUM(CASE
        WHEN c.SolleViaFieldHints LIKE '%Note%' THEN 5 ELSE 0 END) AS NoteScore,
    SUM(CASE
        WHEN c.FullNameLower LIKE '%unit%' OR c.FullNameLower LIKE '%dispatch%' OR c.FullNameLower LIKE '%responder%' THEN 10 ELSE 0 END) +
    SUM(CASE
        WHEN c.ColumnNameLower LIKE '%unit%' OR c.ColumnNameLower LIKE '%dispatch%' OR c.ColumnNameLower LIKE '%enroute%' OR c.ColumnNameLower LIKE '%arriv%' OR c.ColumnNameLower LIKE '%clear%' THEN 5 ELSE 0 END) +
    SUM(CASE
        WHEN c.SolleViaFieldHints LIKE '%UnitName%' OR c.SolleViaFieldHints LIKE '%DispatchedAt%' OR c.SolleViaFieldHints LIKE '%EnrouteAt%' OR c.SolleViaFieldHints LIKE '%ArrivedAt%' OR c.SolleViaFieldHints LIKE '%ClearedAt%' THEN 5 ELSE 0 END) AS ResponderScore,
    SUM(CASE
        WHEN c.FullNameLower LIKE '%user%' OR c.FullNameLower LIKE '%personnel%' OR c.FullNameLower LIKE '%employee%' OR c.FullNameLower LIKE '%officer%' THEN 10 ELSE 0 END) +
    SUM(CASE
        WHEN c.ColumnNameLower LIKE '%user%' OR c.ColumnNameLower LIKE '%personnel%' OR c.ColumnNameLower LIKE '%employee%' OR c.ColumnNameLower LIKE '%badge%' OR c.ColumnNameLower LIKE '%officer%' OR c.ColumnNameLower LIKE '%login%' THEN 5 ELSE 0 END) AS PersonnelScore,
    SUM(CASE
        WHEN c.FullNameLower LIKE '%code%' OR c.FullNameLower LIKE '%lookup%' OR c.FullNameLower LIKE '%type%' OR c.FullNameLower LIKE '%disposition%' THEN 8 ELSE 0 END) +
    SUM(CASE
        WHEN c.ColumnNameLower IN ('code', 'description', 'name', 'type')
              OR c.ColumnNameLower LIKE '%code%'
              OR c.ColumnNameLower LIKE '%description%'
              OR c.ColumnNameLower LIKE '%lookup%'
              OR c.ColumnNameLower LIKE '%name%' THEN 4 ELSE 0 END) AS LookupScore,
    CAST(NULL AS nvarchar(40)) AS RoleGuess,
    CAST(NULL AS nvarchar(max)) AS MatchingSolleViaFields,
    CAST(NULL AS nvarchar(max)) AS InterestingColumns
INTO #ObjectScores
FROM #Columns c
GROUP BY c.ObjectId, c.SchemaName, c.ObjectName, c.FullName, c.FullNameLower, c.ObjectType;

UPDATE os
SET ApproxRows = p.ApproxRows
FROM #ObjectScores os
INNER JOIN (
    SELECT object_id, SUM(rows) AS ApproxRows
    FROM sys.partitions
    WHERE index_id IN (0, 1)
    GROUP BY object_id
) p ON p.object_id = os.ObjectId;

UPDATE #ObjectScores
SET RoleGuess =
    CASE
        WHEN NoteScore >= IncidentScore AND NoteScore >= ResponderScore AND NoteScore >= PersonnelScore AND NoteScore >= LookupScore AND NoteScore > 0 THEN 'notes_or_narratives'
        WHEN ResponderScore >= IncidentScore AND ResponderScore >= NoteScore AND ResponderScore >= PersonnelScore AND ResponderScore >= LookupScore AND ResponderScore > 0 THEN 'units_or_responders'
        WHEN PersonnelScore >= IncidentScore AND PersonnelScore >= NoteScore AND PersonnelScore >= ResponderScore AND PersonnelScore >= LookupScore AND PersonnelScore > 0 THEN 'personnel_or_users'
        WHEN LookupScore >= IncidentScore AND LookupScore >= NoteScore AND LookupScore >= ResponderScore AND LookupScore >= PersonnelScore AND LookupScore > 0 THEN 'lookup_or_codes'
        WHEN IncidentScore > 0 THEN 'incidents_or_calls'
        ELSE 'unknown'
    END;

UPDATE os
SET MatchingSolleViaFields = STUFF((
        SELECT DISTINCT ', ' + c2.SolleViaFieldHints
        FROM #Columns c2
        WHERE c2.ObjectId = os.ObjectId
          AND NULLIF(c2.SolleViaFieldHints, '') IS NOT NULL
        FOR XML PATH(''), TYPE
    ).value('.', 'nvarchar(max)'), 1, 2, ''),
    InterestingColumns = STUFF((
        SELECT ', ' + c2.ColumnName
        FROM #Columns c2
        WHERE c2.ObjectId = os.ObjectId
          AND (NULLIF(c2.SolleViaFieldHints, '') IS NOT NULL OR NULLIF(c2.ColumnRoleHints, '') IS NOT NULL)
        ORDER BY c2.ColumnId
        FOR XML PATH(''), TYPE
    ).value('.', 'nvarchar(max)'), 1, 2, '')
FROM #ObjectScores os;

------------------------------------------------------------
-- Result set 3: Scored object summary
------------------------------------------------------------
SELECT
    'scored_object_summary' AS ResultSet,
    RoleGuess,
    ObjectType,
    SchemaName,
    ObjectName,
    FullName,
    ApproxRows,
    ColumnCount,
    IncidentScore,
    NoteScore,
    ResponderScore,
    PersonnelScore,
    LookupScore,
    MatchingSolleViaFields,
    InterestingColumns
FROM #ObjectScores
ORDER BY
    CASE WHEN RoleGuess = 'incidents_or_calls' THEN 1
         WHEN RoleGuess = 'notes_or_narratives' THEN 2
         WHEN RoleGuess = 'units_or_responders' THEN 3
         WHEN RoleGuess = 'personnel_or_users' THEN 4
         WHEN RoleGuess = 'lookup_or_codes' THEN 5
         ELSE 6 END,
    IncidentScore + NoteScore + ResponderScore + PersonnelScore + LookupScore DESC,
    FullName;

------------------------------------------------------------
-- Result set 4: Full column inventory with SolleVia hints
------------------------------------------------------------
SELECT
    'column_inventory_with_hints' AS ResultSet,
    os.RoleGuess,
    c.ObjectType,
    c.SchemaName,
    c.ObjectName,
    c.FullName,
    c.ColumnId,
    c.ColumnName,
    c.DataType,
    c.MaxLength,
    c.NumericPrecision,
    c.NumericScale,
    c.IsNullable,
    c.IsIdentity,
    c.IsComputed,
    c.SolleViaFieldHints,
    c.ColumnRoleHints
FROM #Columns c
INNER JOIN #ObjectScores os ON os.ObjectId = c.ObjectId
ORDER BY
    CASE WHEN NULLIF(c.SolleViaFieldHints, '') IS NOT NULL THEN 0 ELSE 1 END,
    os.IncidentScore + os.NoteScore + os.ResponderScore + os.PersonnelScore + os.LookupScore DESC,
    c.SchemaName,
    c.ObjectName,
    c.ColumnId;

------------------------------------------------------------
-- Result set 5: Foreign keys and relationship hints
------------------------------------------------------------
SELECT
    'foreign_keys' AS ResultSet,
    fk.name AS ForeignKeyName,
    parent_schema.name AS ParentSchema,
    parent_object.name AS ParentObject,
    parent_column.name AS ParentColumn,
    referenced_schema.name AS ReferencedSchema,
    referenced_object.name AS ReferencedObject,
    referenced_column.name AS ReferencedColumn
FROM sys.foreign_key_columns fkc
INNER JOIN sys.foreign_keys fk
    ON fk.object_id = fkc.constraint_object_id
INNER JOIN sys.objects parent_object
    ON parent_object.object_id = fkc.parent_object_id
INNER JOIN sys.schemas parent_schema
    ON parent_schema.schema_id = parent_object.schema_id
INNER JOIN sys.columns parent_column
    ON parent_column.object_id = fkc.parent_object_id
   AND parent_column.column_id = fkc.parent_column_id
INNER JOIN sys.objects referenced_object
    ON referenced_object.object_id = fkc.referenced_object_id
INNER JOIN sys.schemas referenced_schema
    ON referenced_schema.schema_id = referenced_object.schema_id
INNER JOIN sys.columns referenced_column
    ON referenced_column.object_id = fkc.referenced_object_id
   AND referenced_column.column_id = fkc.referenced_column_id
WHERE
    parent_object.is_ms_shipped = 0
    AND referenced_object.is_ms_shipped = 0
ORDER BY
    ParentSchema,
    ParentObject,
    ForeignKeyName,
    ParentColumn;

------------------------------------------------------------
-- Result set 6: Useful indexes on likely objects
------------------------------------------------------------
SELECT
    'indexes_on_candidate_objects' AS ResultSet,
    os.RoleGuess,
    os.FullName,
    i.name AS IndexName,
    i.type_desc AS IndexType,
    i.is_unique AS IsUnique,
    i.is_primary_key AS IsPrimaryKey,
    ic.key_ordinal AS KeyOrdinal,
    col.name AS ColumnName,
    ic.is_included_column AS IsIncludedColumn
FROM #ObjectScores os
INNER JOIN sys.indexes i ON i.object_id = os.ObjectId
INNER JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
INNER JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
WHERE
    os.RoleGuess <> 'unknown'
    AND i.name IS NOT NULL
ORDER BY
    os.RoleGuess,
    os.FullName,
    i.is_primary_key DESC,
    i.is_unique DESC,
    i.name,
    ic.key_ordinal,
    ic.index_column_id;

------------------------------------------------------------
-- Choose sort columns for dynamic sample result sets
------------------------------------------------------------
;WITH ranked_sort_columns AS (
    SELECT
        c.ObjectId,
        c.ColumnName,
        c.DataType,
        ROW_NUMBER() OVER (
            PARTITION BY c.ObjectId
            ORDER BY
                CASE
                    WHEN c.ColumnNameLower LIKE '%closed%' OR c.ColumnNameLower LIKE '%clear%' OR c.ColumnNameLower LIKE '%complete%' THEN 1
                    WHEN c.ColumnNameLower LIKE '%received%' OR c.ColumnNameLower LIKE '%created%' OR c.ColumnNameLower LIKE '%create%' OR c.ColumnNameLower LIKE '%opened%' THEN 2
                    WHEN c.ColumnNameLower LIKE '%dispatch%' OR c.ColumnNameLower LIKE '%entered%' THEN 3
                    WHEN c.DataType IN ('datetimeoffset', 'datetime2', 'datetime', 'smalldatetime', 'date', 'time') THEN 4
                    ELSE 5
                END,
                c.ColumnId
        ) AS SortRank
    FROM #Columns c
    WHERE
        c.DataType IN ('datetimeoffset', 'datetime2', 'datetime', 'smalldatetime', 'date', 'time')
        OR (
            c.DataType IN ('char', 'nchar', 'varchar', 'nvarchar')
            AND (
                c.ColumnNameLower LIKE '%date%'
                OR c.ColumnNameLower LIKE '%time%'
                OR c.ColumnNameLower LIKE '%closed%'
                OR c.ColumnNameLower LIKE '%clear%'
                OR c.ColumnNameLower LIKE '%created%'
                OR c.ColumnNameLower LIKE '%opened%'
                OR c.ColumnNameLower LIKE '%received%'
                OR c.ColumnNameLower LIKE '%dispatch%'
                OR c.ColumnNameLower LIKE '%entered%'
            )
        )
)
SELECT ObjectId, ColumnName, DataType
INTO #SortColumns
FROM ranked_sort_columns
WHERE SortRank = 1;

CREATE TABLE #SampleTargets (
    SampleOrder int IDENTITY(1,1) NOT NULL,
    RoleGuess nvarchar(40) NOT NULL,
    ObjectId int NOT NULL,
    SchemaName sysname NOT NULL,
    ObjectName sysname NOT NULL,
    FullName nvarchar(517) NOT NULL,
    SortColumn sysname NULL,
    SortDataType sysname NULL
);

;WITH incident_targets AS (
    SELECT TOP (@MaxIncidentObjects)
        'incidents_or_calls' AS RoleGuess,
        os.ObjectId,
        os.SchemaName,
        os.ObjectName,
        os.FullName,
        sc.ColumnName AS SortColumn,
        sc.DataType AS SortDataType
    FROM #ObjectScores os
    LEFT JOIN #SortColumns sc ON sc.ObjectId = os.ObjectId
    WHERE os.IncidentScore > 0
    ORDER BY os.IncidentScore DESC, ISNULL(os.ApproxRows, 0) DESC, os.FullName
),
note_targets AS (
    SELECT TOP (@MaxNoteObjects)
        'notes_or_narratives' AS RoleGuess,
        os.ObjectId,
        os.SchemaName,
        os.ObjectName,
        os.FullName,
        sc.ColumnName AS SortColumn,
        sc.DataType AS SortDataType
    FROM #ObjectScores os
    LEFT JOIN #SortColumns sc ON sc.ObjectId = os.ObjectId
    WHERE os.NoteScore > 0
    ORDER BY os.NoteScore DESC, ISNULL(os.ApproxRows, 0) DESC, os.FullName
),
responder_targets AS (
    SELECT TOP (@MaxResponderObjects)
        'units_or_responders' AS RoleGuess,
        os.ObjectId,
        os.SchemaName,
        os.ObjectName,
        os.FullName,
        sc.ColumnName AS SortColumn,
        sc.DataType AS SortDataType
    FROM #ObjectScores os
    LEFT JOIN #SortColumns sc ON sc.ObjectId = os.ObjectId
    WHERE os.ResponderScore > 0
    ORDER BY os.ResponderScore DESC, ISNULL(os.ApproxRows, 0) DESC, os.FullName
),
personnel_targets AS (
    SELECT TOP (@MaxPersonnelObjects)
        'personnel_or_users' AS RoleGuess,
        os.ObjectId,
        os.SchemaName,
        os.ObjectName,
        os.FullName,
        sc.ColumnName AS SortColumn,
        sc.DataType AS SortDataType
    FROM #ObjectScores os
    LEFT JOIN #SortColumns sc ON sc.ObjectId = os.ObjectId
    WHERE os.PersonnelScore > 0
    ORDER BY os.PersonnelScore DESC, ISNULL(os.ApproxRows, 0) DESC, os.FullName
),
lookup_targets AS (
    SELECT TOP (@MaxLookupObjects)
        'lookup_or_codes' AS RoleGuess,
        os.ObjectId,
        os.SchemaName,
        os.ObjectName,
        os.FullName,
        sc.ColumnName AS SortColumn,
        sc.DataType AS SortDataType
    FROM #ObjectScores os
    LEFT JOIN #SortColumns sc ON sc.ObjectId = os.ObjectId
    WHERE os.LookupScore > 0 AND ISNULL(os.ApproxRows, 0) <= 50000
    ORDER BY os.LookupScore DESC, ISNULL(os.ApproxRows, 0) DESC, os.FullName
),
combined AS (
    SELECT * FROM incident_targets
    UNION ALL SELECT * FROM note_targets
    UNION ALL SELECT * FROM responder_targets
    UNION ALL SELECT * FROM personnel_targets
    UNION ALL SELECT * FROM lookup_targets
),
deduped AS (
    SELECT
        *,
        ROW_NUMBER() OVER (PARTITION BY ObjectId ORDER BY
            CASE RoleGuess
                WHEN 'incidents_or_calls' THEN 1
                WHEN 'notes_or_narratives' THEN 2
                WHEN 'units_or_responders' THEN 3
                WHEN 'personnel_or_users' THEN 4
                WHEN 'lookup_or_codes' THEN 5
                ELSE 6
            END
        ) AS DedupRank
    FROM combined
)
INSERT INTO #SampleTargets (RoleGuess, ObjectId, SchemaName, ObjectName, FullName, SortColumn, SortDataType)
SELECT RoleGuess, ObjectId, SchemaName, ObjectName, FullName, SortColumn, SortDataType
FROM deduped
WHERE DedupRank = 1
ORDER BY
    CASE RoleGuess
        WHEN 'incidents_or_calls' THEN 1
        WHEN 'notes_or_narratives' THEN 2
        WHEN 'units_or_responders' THEN 3
        WHEN 'personnel_or_users' THEN 4
        WHEN 'lookup_or_codes' THEN 5
        ELSE 6
    END,
    FullName;

------------------------------------------------------------
-- Result set 7: Sample target manifest
------------------------------------------------------------
SELECT
    'sample_target_manifest' AS ResultSet,
    SampleOrder,
    RoleGuess,
    FullName,
    SortColumn,
    SortDataType,
    @SampleRows AS RequestedSampleRows
FROM #SampleTargets
ORDER BY SampleOrder;

------------------------------------------------------------
-- Result set 8: CP-124 canonical location field readiness
-- For each incident-scoring candidate object, shows whether the source schema
-- exposes each canonical CADIncidentRecord location sub-field as its own column,
-- versus only a composite/full address column (Location/InitialLocation hint).
------------------------------------------------------------
;WITH location_field_flags AS (
    SELECT
        os.ObjectId,
        os.RoleGuess,
        os.SchemaName,
        os.ObjectName,
        os.FullName,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%LocationName%' THEN 1 ELSE 0 END) AS HasLocationName,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%StreetNumber%' THEN 1 ELSE 0 END) AS HasStreetNumber,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%StreetName%' THEN 1 ELSE 0 END) AS HasStreetName,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%Apartment%' THEN 1 ELSE 0 END) AS HasApartment,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%Building%' THEN 1 ELSE 0 END) AS HasBuilding,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%Floor%' THEN 1 ELSE 0 END) AS HasFloor,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%City%' THEN 1 ELSE 0 END) AS HasCity,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%Municipality%' THEN 1 ELSE 0 END) AS HasMunicipality,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%State%' THEN 1 ELSE 0 END) AS HasState,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%Zip%' THEN 1 ELSE 0 END) AS HasZip,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%Subdivision%' THEN 1 ELSE 0 END) AS HasSubdivision,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%CrossStreet1%' THEN 1 ELSE 0 END) AS HasCrossStreet1,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%CrossStreet2%' THEN 1 ELSE 0 END) AS HasCrossStreet2,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%MapPage%' THEN 1 ELSE 0 END) AS HasMapPage,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%County%' THEN 1 ELSE 0 END) AS HasCounty,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%directional%' THEN 1 ELSE 0 END) AS HasDirectionalComponent,
        MAX(CASE WHEN c.SolleViaFieldHints LIKE '%Location/InitialLocation%' THEN 1 ELSE 0 END) AS HasCompositeAddressColumn
    FROM #Columns c
    INNER JOIN #ObjectScores os ON os.ObjectId = c.ObjectId
    WHERE os.IncidentScore > 0
    GROUP BY os.ObjectId, os.RoleGuess, os.SchemaName, os.ObjectName, os.FullName
),
location_field_summary AS (
    SELECT
        *,
        (HasLocationName + HasStreetNumber + HasStreetName + HasApartment + HasBuilding +
         HasFloor + HasCity + HasMunicipality + HasState + HasZip + HasSubdivision +
         HasCrossStreet1 + HasCrossStreet2 + HasMapPage + HasCounty) AS GranularFieldCount
    FROM location_field_flags
)
SELECT
    'cp124_location_readiness' AS ResultSet,
    RoleGuess,
    SchemaName,
    ObjectName,
    FullName,
    HasLocationName,
    HasStreetNumber,
    HasStreetName,
    HasApartment,
    HasBuilding,
    HasFloor,
    HasCity,
    HasMunicipality,
    HasState,
    HasZip,
    HasSubdivision,
    HasCrossStreet1,
    HasCrossStreet2,
    HasMapPage,
    HasCounty,
    HasDirectionalComponent,
    HasCompositeAddressColumn,
    GranularFieldCount,
    CASE
        WHEN GranularFieldCount = 0 AND HasCompositeAddressColumn = 0 THEN 'No location columns detected'
        WHEN GranularFieldCount = 0 THEN 'Composite address column only (no granular sub-fields)'
        WHEN HasCompositeAddressColumn = 0 THEN 'Granular sub-fields only (no composite address column)'
        ELSE 'Both granular sub-fields and a composite address column present'
    END AS ReadinessSummary
FROM location_field_summary
ORDER BY GranularFieldCount DESC, FullName;
";

    /// <summary>
    /// Walks #SampleTargets in SampleOrder with a cursor. For each target it builds a column list
    /// that skips binary, spatial, hierarchy and rowversion types and converts text, ntext and xml
    /// to nvarchar(max), then runs a TOP query through sp_executesql. Names pass through QUOTENAME,
    /// while the context values travel as parameters. Rows come newest first by the sort column,
    /// converted with TRY_CONVERT when it is character data. A failing target yields a one-row
    /// error set and the loop goes on. The row cap is declared again because variables end with the
    /// first batch, so it must match the first script's value.
    /// </summary>
    private const string DiscoverySqlChunk2 = @"
------------------------------------------------------------
-- Chunk 2: bounded sample rows from likely objects
-- Run this only after Chunk 1 in the same query window/connection.
------------------------------------------------------------

SET NOCOUNT ON;
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;

DECLARE @SampleRows int = 25;

------------------------------------------------------------
-- Result sets 9+: Dynamic sample rows from likely objects
------------------------------------------------------------
DECLARE
    @SampleOrder int,
    @RoleGuess nvarchar(40),
    @ObjectId int,
    @SchemaName sysname,
    @ObjectName sysname,
    @FullName nvarchar(517),
    @SortColumn sysname,
    @SortDataType sysname,
    @ColumnList nvarchar(max),
    @Sql nvarchar(max);

DECLARE sample_cursor CURSOR LOCAL FAST_FORWARD FOR
SELECT SampleOrder, RoleGuess, ObjectId, SchemaName, ObjectName, FullName, SortColumn, SortDataType
FROM #SampleTargets
ORDER BY SampleOrder;

OPEN sample_cursor;
FETCH NEXT FROM sample_cursor INTO @SampleOrder, @RoleGuess, @ObjectId, @SchemaName, @ObjectName, @FullName, @SortColumn, @SortDataType;

WHILE @@FETCH_STATUS = 0
BEGIN
    SELECT @ColumnList = STUFF((
        SELECT
            ', ' +
            CASE
                WHEN c.DataType IN ('text', 'ntext', 'xml')
                    THEN 'TRY_CONVERT(nvarchar(max), t.' + QUOTENAME(c.ColumnName) + ') AS ' + QUOTENAME(c.ColumnName)
                ELSE 't.' + QUOTENAME(c.ColumnName) + ' AS ' + QUOTENAME(c.ColumnName)
            END
        FROM #Columns c
        WHERE
            c.ObjectId = @ObjectId
            AND c.DataType NOT IN ('image', 'binary', 'varbinary', 'timestamp', 'rowversion', 'geography', 'geometry', 'hierarchyid')
        ORDER BY c.ColumnId
        FOR XML PATH(''), TYPE
    ).value('.', 'nvarchar(max)'), 1, 2, '');

    IF NULLIF(@ColumnList, '') IS NOT NULL
    BEGIN
        SET @Sql = N'
SELECT TOP (@SampleRows)
    ''sample_rows'' AS SolleViaResultSet,
    @SampleOrder AS SolleViaSampleOrder,
    @RoleGuess AS SolleViaRoleGuess,
    @FullName AS SolleViaSourceObject,
    ' + @ColumnList + N'
FROM ' + QUOTENAME(@SchemaName) + N'.' + QUOTENAME(@ObjectName) + N' AS t WITH (NOLOCK)' +
            CASE
                WHEN @SortColumn IS NOT NULL AND @SortDataType IN ('datetimeoffset', 'datetime2', 'datetime', 'smalldatetime', 'date', 'time')
                    THEN N'
ORDER BY t.' + QUOTENAME(@SortColumn) + N' DESC'
                WHEN @SortColumn IS NOT NULL
                    THEN N'
ORDER BY TRY_CONVERT(datetime2, t.' + QUOTENAME(@SortColumn) + N') DESC'
                ELSE N''
            END + N';';

        BEGIN TRY
            EXEC sp_executesql
                @Sql,
                N'@SampleRows int, @SampleOrder int, @RoleGuess nvarchar(40), @FullName nvarchar(517)',
                @SampleRows = @SampleRows,
                @SampleOrder = @SampleOrder,
                @RoleGuess = @RoleGuess,
                @FullName = @FullName;
        END TRY
        BEGIN CATCH
            SELECT
                'sample_error' AS SolleViaResultSet,
                @SampleOrder AS SolleViaSampleOrder,
                @RoleGuess AS SolleViaRoleGuess,
                @FullName AS SolleViaSourceObject,
                ERROR_NUMBER() AS ErrorNumber,
                ERROR_MESSAGE() AS ErrorMessage;
        END CATCH;
    END

    FETCH NEXT FROM sample_cursor INTO @SampleOrder, @RoleGuess, @ObjectId, @SchemaName, @ObjectName, @FullName, @SortColumn, @SortDataType;
END

CLOSE sample_cursor;
DEALLOCATE sample_cursor;";
}
