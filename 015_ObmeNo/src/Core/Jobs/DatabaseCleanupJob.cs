/*
 * A Quartz job that deletes ConnectorItemLogs rows created more than two days ago, then deletes
 * files under a "temp" folder in the current working directory that were last written more than
 * two days ago. The database context comes from a new DI scope, which is disposed before the file
 * pass begins. Any exception is logged and swallowed, so Quartz sees the run end normally.
 */
using System;
using System.IO;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Quartz;
using Serilog;

namespace ObmeNo.Core.Jobs;

[PersistJobDataAfterExecution]
[DisallowConcurrentExecution]
public class DatabaseCleanupJob : IJob
{
    private IServiceScopeFactory _serviceScopeFactory;
    private readonly ILogger _logger;

    public DatabaseCleanupJob(IServiceScopeFactory serviceScopeFactory, ILogger logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger.ForContext<DatabaseCleanupJob>();
    }
    
    /// <inheritdoc />
    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                // The context is resolved inside the scope, so it is disposed together with the
                // scope.
                var dbContext = scope.ServiceProvider.GetRequiredService<AppDBContext>();
                // get all rows older than 2 days
                var twoDaysAgo = DateTime.UtcNow.AddDays(-2);
                    
                // ExecuteDeleteAsync runs one DELETE in the database without loading the rows into
                // the change tracker.
                int rowsAffected = await dbContext.ConnectorItemLogs
                    .Where(log => log.CreatedAt < twoDaysAgo)
                    .ExecuteDeleteAsync();
            
                _logger.Debug("Deleted {RowsAffected} rows older than {CutoffDate}", rowsAffected, twoDaysAgo);
            }
            
            // Get the current working directory
            var currentDirectory = System.Environment.CurrentDirectory;

            // Combine the current directory with the relative path for your temp folder
            var relativePath = "temp";
            var tempFolderPath = Path.Combine(currentDirectory, relativePath);

            // Delete files in the temp folder that were last written more than 2 days ago
            if(Directory.Exists(tempFolderPath))
            {
                int deletedCount = 0;
                // The file cutoff uses local time, because FileInfo.LastWriteTime is reported in
                // local time.
                DateTime cutoffDate = DateTime.Now.AddDays(-2);
                SearchOption searchOption = SearchOption.AllDirectories;

                try
                {
                    // With AllDirectories, files in subfolders are included as well. Only files
                    // are removed; the folders themselves stay.
                    string[] files = Directory.GetFiles(tempFolderPath, "*.*", searchOption);

                    foreach (var file in files)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // For example, on a run at 10:00, a file written at 09:59 two days earlier
                        // falls before the cutoff and is deleted.
                        if (fileInfo.LastWriteTime < cutoffDate)
                        {
                            try
                            {
                                File.Delete(file);
                                deletedCount++;
                            }
                            catch (Exception ex)
                            {
                                // A file that cannot be deleted is reported to the console instead
                                // of the logger, and it is not counted in deletedCount.
                                Console.WriteLine($"Error deleting file {file}: {ex.Message}");
                                // Continue processing other files
                            }
                        }
                    }
                    
                    _logger.Information("Deleted {deletedCount} temp files", deletedCount);
                }
                catch (Exception ex)
                {
                    // An error while listing the folder is wrapped with the folder path, then
                    // caught by the outer handler and logged.
                    throw new Exception($"Error processing directory {tempFolderPath}: {ex.Message}", ex);
                }
            }

        }
        catch (Exception ex)
        {
            _logger.Error(ex, "An error occurred during database cleanup");
        }
    }
}
