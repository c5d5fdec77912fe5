using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ObmeNo.Core.Utils;
using ObmeNo.Models.SchemaDiscovery;
using Oracle.ManagedDataAccess.Client;
using Serilog;

namespace ObmeNo.Core.SchemaDiscovery;

public class OracleSchemaDiscoveryRunner
{
    private readonly ILogger logger;

    /// <summary>
    /// Per-statement command timeout in seconds. Raised from the
    /// .NET default of 30s so the longer discovery queries do not abort
    /// while Oracle is still working on them.
    /// </summary>
    private const int CommandTimeoutSeconds = 120;

    public OracleSchemaDiscoveryRunner(ILogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Run the discovery script against the customer Oracle instance.
    /// Each chunk 1 statement uses its own OracleCommand on the shared
    /// connection and its rows are collected in order. The chunk 2 sample
    /// command returns several result sets, read with
    /// <see cref="DbDataReader.NextResultAsync(CancellationToken)"/> until
    /// none remain.
    /// </summary>
    public async Task<SchemaDiscoveryResult> RunAsync(
        SchemaDiscoveryRequest request,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new SchemaDiscoveryResult();

        try
        {
            var connectionString = BuildConnectionString(request);

            await using var connection = new OracleConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            // Chunk 1: one discovery SELECT per command, each result
            // stored in order and mapped onto the result sections below.
            var chunk1Statements = OracleDiscoveryScript.Chunk1Statements;
            // Each bucket keeps the position of its statement in Chunk1Statements, so the indexed
            // assignments below depend on that order and on there being at least eight statements;
            // fewer throws ArgumentOutOfRangeException, which the catch turns into the generic
            // failure message.
            var chunk1Buckets = new List<List<Dictionary<string, object?>>>();
            foreach (var sql in chunk1Statements)
            {
                await using var command = new OracleCommand(sql, connection);
                command.CommandTimeout = CommandTimeoutSeconds;
                // The reader is disposed at the end of each iteration, before the next command
                // runs on the same connection.
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                chunk1Buckets.Add(await ReadRowsAsync(reader, cancellationToken));
            }

            result.DatabaseContext          = chunk1Buckets[0];
            result.SolleviaTargetFields      = chunk1Buckets[1];
            result.ScoredObjectSummary      = chunk1Buckets[2];
            result.ColumnInventoryWithHints = chunk1Buckets[3];
            result.ForeignKeys              = chunk1Buckets[4];
            result.IndexesOnCandidateObjects = chunk1Buckets[5];
            result.SampleTargetManifest     = chunk1Buckets[6];
            result.Cp124LocationReadiness   = chunk1Buckets[7];

            // Chunk 2 sample rows. Each sample emits its own result set;
            // the reader walks them until there are no more or one has
            // no columns.
            await using var sampleCommand = new OracleCommand(
                OracleDiscoveryScript.Chunk2Sql,
                connection);
            sampleCommand.CommandTimeout = CommandTimeoutSeconds;
            await using var sampleReader =
                await sampleCommand.ExecuteReaderAsync(cancellationToken);

            // A first result set with no columns means there is nothing to sample, so
            // SampleResults stays empty rather than getting an empty entry.
            if (sampleReader.FieldCount > 0)
            {
                // The loop stops at the first result set with zero columns even if more follow, so
                // a sample placed after one of those is never read.
                do
                {
                    result.SampleResults.Add(
                        await ReadSampleResultSetAsync(sampleReader, cancellationToken));
                } while (await sampleReader.NextResultAsync(cancellationToken)
                         && sampleReader.FieldCount > 0);
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            // Only the curated text leaves this method. The exception message is not logged or
            // returned, so it cannot carry driver detail to the caller.
            var curated = ex is OracleException oracleEx
                ? MapOracleException(oracleEx)
                : "Failed to connect to or query the Oracle instance. Check the connection details and try again.";

            // The password is logged only as a presence flag, never as its value.
            logger.Warning(
                "Schema discovery failed for {Host}:{Port} service={ServiceName} hasPassword={HasPassword} exceptionType={ExceptionType}: {CuratedMessage}",
                request.Host,
                request.Port,
                request.Database,
                !string.IsNullOrEmpty(request.Password),
                ex.GetType().FullName,
                curated);

            // Sections filled before the failure stay set on the result, so callers should check
            // Success before trusting any of them.
            result.Success = false;
            result.ErrorMessage = curated;
        }
        finally
        {
            stopwatch.Stop();
            // Set in finally so the elapsed time covers both successful and failed runs, including
            // the connect attempt.
            result.ElapsedMs = stopwatch.ElapsedMilliseconds;
        }

        return result;
    }

    /// <summary>
    /// Open and immediately close a connection to confirm Oracle
    /// authentication and network reachability. No metadata queries run.
    /// </summary>
    public async Task<SchemaDiscoveryConnectionTestResult> TestConnectionAsync(
        SchemaDiscoveryRequest request,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var connectionString = BuildConnectionString(request);

            await using var connection = new OracleConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            // ElapsedMs is read while the stopwatch is still running. The connection is disposed
            // after this value is taken, so closing it is not counted.
            return new SchemaDiscoveryConnectionTestResult
            {
                Success = true,
                ElapsedMs = stopwatch.ElapsedMilliseconds,
            };
        }
        catch (Exception ex)
        {
            var curated = ex is OracleException oracleEx
                ? MapOracleException(oracleEx)
                : "Failed to connect to the Oracle instance. Check the connection details and try again.";
            logger.Warning(
                "Schema discovery connection test failed for {Host}:{Port} service={ServiceName} hasPassword={HasPassword} exceptionType={ExceptionType}: {CuratedMessage}",
                request.Host,
                request.Port,
                request.Database,
                !string.IsNullOrEmpty(request.Password),
                ex.GetType().FullName,
                curated);
            return new SchemaDiscoveryConnectionTestResult
            {
                Success = false,
                ErrorMessage = curated,
                ElapsedMs = stopwatch.ElapsedMilliseconds,
            };
        }
    }

    internal static string BuildConnectionString(SchemaDiscoveryRequest request)
    {
        // A null port falls back to 1521. An explicit port, including zero, is passed through
        // unchanged.
        var port = request.Port ?? 1521;
        return OracleUtils.BuildConnectionString(
            request.Host,
            port.ToString(),
            request.Database,
            request.User,
            request.Password).ConnectionString;
    }

    private static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(
        OracleDataReader reader,
        CancellationToken cancellationToken)
    {
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(ReadCurrentRow(reader));
        }

        return rows;
    }

    private static async Task<SampleResultSet> ReadSampleResultSetAsync(
        OracleDataReader reader,
        CancellationToken cancellationToken)
    {
        // A result set that has an ErrorNumber column is a sample that reported an error instead
        // of returning rows. The match ignores case, because Oracle usually returns unquoted
        // column names in upper case.
        var isError = HasColumn(reader, "ErrorNumber");
        var sampleResult = new SampleResultSet
        {
            Kind = isError ? "sample_error" : "sample_rows",
        };

        while (await reader.ReadAsync(cancellationToken))
        {
            var row = ReadCurrentRow(reader);
            sampleResult.Rows.Add(row);

            // The sample metadata is taken from the first row only; later rows are still stored
            // but do not change it. If the first row has no SolleViaSampleOrder, the next row is
            // tried, and so on.
            if (sampleResult.SampleOrder == null)
            {
                // Convert.ToInt32 throws on values that are not numeric or do not fit in an int.
                // That exception reaches RunAsync's catch and fails the whole run.
                sampleResult.SampleOrder = ToNullableInt(row.GetValueOrDefault("SolleViaSampleOrder"));
                sampleResult.RoleGuess = row.GetValueOrDefault("SolleViaRoleGuess") as string;
                sampleResult.SourceObject = row.GetValueOrDefault("SolleViaSourceObject") as string;
            }
        }

        return sampleResult;
    }

    private static int? ToNullableInt(object? value)
        => value == null ? null : Convert.ToInt32(value);

    private static bool HasColumn(OracleDataReader reader, string columnName)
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

    private static Dictionary<string, object?> ReadCurrentRow(OracleDataReader reader)
    {
        var row = new Dictionary<string, object?>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var value = reader.GetValue(i);
            // DBNull becomes null so callers see plain nulls. If two columns share a name, the
            // later one overwrites the earlier.
            row[reader.GetName(i)] = value is DBNull ? null : value;
        }

        return row;
    }

    private static string MapOracleException(OracleException ex)
    {
        // Avoid leaking connection strings, wallet paths, or raw driver
        // detail to the website. Map the common Oracle ORA-X error
        // codes a customer might actually see to short user-facing
        // copy and let the unknown codes fall through to a generic
        // message.
        return ex.Number switch
        {
            1017 => "Login failed. Check the username and password.",
            12514 or 12154 => "Cannot resolve or find the specified service name. Check the service name and that the account has access.",
            12170 or 12535 => "Timed out connecting to the Oracle host. Check the host and port, and confirm the server is reachable from this network.",
            12541 or 12545 or 12560 => "Could not reach the Oracle host. Check the host and port.",
            _ => "Failed to connect to or query the Oracle instance. Check the connection details and try again.",
        };
    }
}
