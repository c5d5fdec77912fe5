using System.Data;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace ObmeNo.Core;

/// <summary>
/// SQLite-backed runtime marker used to detect an unclean previous shutdown.
///
/// A single row keyed by <c>StateName</c> records whether the previous service
/// run shut down cleanly. The row is written as <c>running</c> at startup and
/// changed to <c>clean</c> during shutdown; a row that still
/// reads <c>running</c> on the next start means the previous run died without
/// reaching shutdown (crash, kill -9, host power loss).
///
/// All reads and writes swallow their own exceptions so the marker is best-effort
/// and never blocks service startup or shutdown.
/// </summary>
public class ShutdownStateStore : IShutdownStateStore
{
    private readonly Func<AppDBContext> _dbContextFactory;
    private readonly ILogger _logger;

    private const string StateName = "shutdown_state";
    private const string RunningValue = "running";
    private const string CleanValue = "clean";

    public ShutdownStateStore(Func<AppDBContext> dbContextFactory, ILogger logger)
    {
        _dbContextFactory = dbContextFactory;
        _logger = logger.ForContext<ShutdownStateStore>();
    }

    /// <summary>
    /// Reads the previous run's marker. A missing row or any read failure is
    /// reported as <see cref="PreviousShutdown.Unknown"/> so the caller skips the
    /// unclean-shutdown check rather than raising a false alert.
    /// </summary>
    public ShutdownCheck GetPreviousShutdownState()
    {
        try
        {
            using var db = _dbContextFactory();
            // The table is created here, not by migrations, so a first start with no table reads
            // as Unknown, not as an error.
            EnsureTable(db);
            var row = ReadRow(db);

            // Any value other than "clean", including "running", counts as Unclean.
            var state = row.Value switch
            {
                CleanValue => PreviousShutdown.Clean,
                null => PreviousShutdown.Unknown,
                _ => PreviousShutdown.Unclean
            };

            DateTime? markerUtc = null;
            // The timestamp is stored as round-trip "o" text; RoundtripKind keeps it UTC. An
            // unparsable value leaves MarkerUtc null without changing State.
            if (row.UpdatedAtUtc != null
                && DateTime.TryParse(
                    row.UpdatedAtUtc,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var parsed))
            {
                markerUtc = parsed;
            }

            return new ShutdownCheck(state, markerUtc);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Could not read previous shutdown state; skipping unclean-shutdown check");
            return new ShutdownCheck(PreviousShutdown.Unknown, null);
        }
    }

    /// <summary>Records that a run has started. Best-effort.</summary>
    public void MarkRunning() => WriteValue(RunningValue);

    /// <summary>Records that the service is shutting down cleanly. Best-effort.</summary>
    public void MarkCleanShutdown() => WriteValue(CleanValue);

    private void WriteValue(string value)
    {
        try
        {
            using var db = _dbContextFactory();
            EnsureTable(db);

            var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            // An upsert keeps exactly one row per StateName; StateName is the primary key, so ON
            // CONFLICT targets it.
            db.Database.ExecuteSqlRaw(
                "INSERT INTO RuntimeState (StateName, StateValue, UpdatedAtUtc) VALUES ({0}, {1}, {2}) " +
                "ON CONFLICT(StateName) DO UPDATE SET StateValue = excluded.StateValue, UpdatedAtUtc = excluded.UpdatedAtUtc",
                StateName, value, now);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Could not persist shutdown state '{Value}'", value);
        }
    }

    private static void EnsureTable(AppDBContext db)
    {
        // Columns are NOT NULL, so the null checks in ReadRow only matter for a row not written by
        // WriteValue.
        db.Database.ExecuteSqlRaw(
            "CREATE TABLE IF NOT EXISTS RuntimeState (" +
            "StateName TEXT PRIMARY KEY, " +
            "StateValue TEXT NOT NULL, " +
            "UpdatedAtUtc TEXT NOT NULL)");
    }

    private static (string? Value, string? UpdatedAtUtc) ReadRow(AppDBContext db)
    {
        // A raw ADO.NET command is used because RuntimeState has no mapped entity.
        var connection = db.Database.GetDbConnection();
        // Only a connection opened here is closed here, so a connection the context already holds
        // stays open.
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed)
        {
            connection.Open();
        }

        try
        {
            using var command = connection.CreateCommand();
            // "$name" is SQLite's parameter prefix; the parameter name must match it exactly.
            command.CommandText = "SELECT StateValue, UpdatedAtUtc FROM RuntimeState WHERE StateName = $name";
            var parameter = command.CreateParameter();
            parameter.ParameterName = "$name";
            parameter.Value = StateName;
            command.Parameters.Add(parameter);

            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return (null, null);
            }

            return (reader.IsDBNull(0) ? null : reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1));
        }
        finally
        {
            if (wasClosed)
            {
                connection.Close();
            }
        }
    }
}
