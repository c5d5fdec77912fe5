/*
 * Scheduled connector job that reads pipe-delimited .txt metadata files from a configured local or
 * network folder and uploads the recordings they list through the base class's UploadAudioFile.
 * DoWork builds the settings, then calls DoProcess either directly or while a
 * ConnectToSharedFolder connection is held open for a path starting with a backslash. DoProcess
 * handles each metadata file in turn. ProcessMetadataFile filters each record by path, file
 * existence and call taker position before uploading, optionally deleting the audio, and adding to
 * the shared ConnectorRunResults. A metadata file is deleted only when deletion is enabled and no
 * record's processing threw.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using CsvHelper;
using CsvHelper.Configuration;
using Quartz;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using Serilog;

namespace ObmeNo.Connectors.AudioRecorder;

/// <summary>
/// Quartz will not start a second run of this job while one is active, so two runs never pick up or
/// delete the same files at once.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.2", "EQUATURE")]
[ConnectorVariable("directory", false, typeof(string), "Root Directory / Share")]
[ConnectorVariable("username", false, typeof(string), "Username")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("calltaker.positions", false, typeof(string), "Call Taker Positions", Scope = VariableScope.Both)]
[ConnectorVariable("delete_files", false, typeof(bool), "Delete files after being processed", Scope = VariableScope.Both)]
[ConnectorVariable("delete_files_24h", false, typeof(bool), "When deleting files, only delete files more than 24 hours old", Scope = VariableScope.Both)]
public class Equature(
    IHttpClientFactory httpClientFactory,
    Func<AppDBContext> dbContextFactory,
    AppConnectService appConnectService,
    ILogger logger)
    : AudioRecorderJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    private readonly ILogger _logger = logger.ForContext<Equature>();
    
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        var runResults = new ConnectorRunResults();
        
        // When configuration fails, the empty results object is returned and no exception reaches
        // the scheduler.
        if (BuildConfiguration(context, out var connectorConfig))
        {
            // Validate shared folder authentication first
            if (connectorConfig.Directory.StartsWith("\\"))
            {
                if (string.IsNullOrEmpty(connectorConfig.Username) || string.IsNullOrEmpty(connectorConfig.Password))
                {
                    _logger.Error("Credentials must be set for a shared folder source");
                    return runResults;
                }
            }
            
            // Connect to shared folder if needed
            if (connectorConfig.Directory.StartsWith("\\") && 
                !string.IsNullOrEmpty(connectorConfig.Username) && 
                !string.IsNullOrEmpty(connectorConfig.Password))
            {
                try
                {
                    var credentialForSource = new System.Net.NetworkCredential(connectorConfig.Username, connectorConfig.Password);
                    _logger.Verbose("Connecting to {directory} as {userName}", connectorConfig.Directory, connectorConfig.Username);
                    // The connection lives until the end of the try block, so it stays open for
                    // the whole DoProcess call below. Any exception thrown by DoProcess is also
                    // caught by the handler below and logged with the authentication message.
                    using var connectedToSource = new ConnectToSharedFolder(connectorConfig.Directory, credentialForSource);
                    _logger.Verbose("Connected to {directory} as {userName}", connectorConfig.Directory, connectorConfig.Username);
                    
                    await DoProcess(runResults, connectorConfig);
                    return await Task.FromResult(runResults);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while authenticating to the shared folder source");
                    return await Task.FromResult(runResults);
                }
            }
            
            // Local path
            await DoProcess(runResults, connectorConfig);
        }

        return await Task.FromResult(runResults);
    }

    /// <summary>
    /// Returns false with a null config when 'directory' is absent, or when a network share lacks a
    /// username or password. Missing username and password become empty strings. delete_files is
    /// converted only when present and non-empty, so it defaults to false.
    /// </summary>
    private bool BuildConfiguration(IJobExecutionContext context, [NotNullWhen(true)] out ConnectorConfig? config)
    {
        _logger.Debug("Validating connector configuration");

        if (!QuartzUtils.CheckParams(_logger, context, "directory"))
        {
            config = null;
            _logger.Error("Required parameter 'directory' is missing");
            return false;
        }

        var directory = context.MergedJobDataMap.GetString("directory")!;
        context.MergedJobDataMap.TryGetString("username", out var username);
        context.MergedJobDataMap.TryGetString("password", out var password);
        context.MergedJobDataMap.TryGetString("calltaker.positions", out var calltakerPositions);

        // An empty position list is kept as an empty string. Split then yields one empty entry,
        // and string.Contains of an empty string is true, so every non-blank device matches.
        calltakerPositions ??= string.Empty;
        
        var deleteFiles = false;
        if (context.MergedJobDataMap.TryGetString("delete_files", out var deleteFilesVariable) && 
            !string.IsNullOrEmpty(deleteFilesVariable))
        {
            deleteFiles = Core.Utils.Utils.ConvertToBool(deleteFilesVariable);
        }

        // Validate network share requirements
        if (IsNetworkShare(directory))
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                _logger.Error("Credentials must be set for network share: {Directory}", directory);
                config = null;
                return false;
            }
        }

        config = new ConnectorConfig(
            Directory: directory,
            Username: username ?? string.Empty,
            Password: password ?? string.Empty,
            CalltakerPositions: calltakerPositions,
            DeleteFiles: deleteFiles,
            DeleteFilesOnlyOlderThan24H: QuartzUtils.IsConnectorParameterTrue(context, "delete_files_24h")
        );
        
        return true;
    }

    /// <summary>
    /// The literal is a single backslash, so a UNC path such as \\server\share counts, as does any
    /// path starting with one backslash.
    /// </summary>
    private static bool IsNetworkShare(string path)
    {
        return path.StartsWith("\\");
    }

    /// <summary>
    /// Both paths are made absolute, which resolves ".." segments. A trailing separator is added to
    /// the base so that a sibling like C:\rec2 does not pass as inside C:\rec. The comparison
    /// ignores case.
    /// </summary>
    private static bool IsInsideDirectory(string baseDirectory, string path)
    {
        var basePath = Path.GetFullPath(baseDirectory);
        if (!Path.EndsInDirectorySeparator(basePath))
        {
            basePath += Path.DirectorySeparatorChar;
        }
        return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    private async Task DoProcess(ConnectorRunResults results, ConnectorConfig connectorConfig)
    {
        if (!Directory.Exists(connectorConfig.Directory))
        {
            _logger.Error("Equature folder not found: {CSVFolder}", connectorConfig.Directory);
            return;
        }

        // Only .txt files directly in the folder are read, not subfolders. They are processed one
        // after another, in the order the file system returns them.
        var files = Directory.GetFiles(connectorConfig.Directory, "*.txt");	
        foreach (var file in files)
        {
            await ProcessMetadataFile(results, connectorConfig, file);
        }
    }

    /// <summary>
    /// Settings resolved once per run by BuildConfiguration and passed unchanged to every file.
    /// </summary>
    record ConnectorConfig(
        string Directory,
        string Username,
        string Password,
        string CalltakerPositions, 
        bool DeleteFiles,
        bool DeleteFilesOnlyOlderThan24H);

    /// <summary>
    /// One row of a metadata file.
    /// </summary>
    public class EquatureDataItem
    {
        public string? Device { get; set; }
        public DateTime CaptureStartDate { get; set; }
        public DateTime CaptureStopDate { get; set; }
        public string? FileName { get; set; }
    }

    /// <summary>
    /// Columns are bound by position because the files have no header. Both dates must be a date, a
    /// space, 24-hour time, and three-digit milliseconds. Any other date text makes parsing throw,
    /// which skips the whole file.
    /// </summary>
    public sealed class EquatureDataItemMap : ClassMap<EquatureDataItem>
    {
        public EquatureDataItemMap()
        {
            Map(m => m.Device).Index(0);
            Map(m => m.CaptureStartDate).Index(1).TypeConverterOption.Format("yyyy-MM-dd HH:mm:ss.fff");
            Map(m => m.CaptureStopDate).Index(2).TypeConverterOption.Format("yyyy-MM-dd HH:mm:ss.fff");
            Map(m => m.FileName).Index(3);
        }
    }

    /// <summary>
    /// Parses the whole file before acting on any record, so a malformed row causes no uploads and
    /// no deletions for that file.
    /// </summary>
    private async Task ProcessMetadataFile(ConnectorRunResults results, ConnectorConfig connectorConfig, string metadataFile)
    {
          _logger.Debug("Processing file: {metadataFile}", metadataFile);
          
          var records = new List<EquatureDataItem>();
          var allUploadsSuccessful = true;
          // Positions come from a comma-separated setting. "A1, B2" becomes "A1" and "B2", and
          // each is matched as a substring of the record's Device.
          var callTakerPositionList = connectorConfig.CalltakerPositions.Split(',').Select(x => x.Trim()).ToList();
          
          // Open with shared read/write to avoid sharing violations
          await using var fileStream = File.Open(metadataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
          using (var reader = new StreamReader(fileStream))
          {
              try
              {
                  var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                  {
                      Delimiter = "|",
                      HasHeaderRecord = false,
                  };
                  using (var csv = new CsvReader(reader, config, leaveOpen: false))
                  {
                      csv.Context.RegisterClassMap<EquatureDataItemMap>();
                      // ToList forces every row to be read inside the try, so a parse error
                      // surfaces here rather than halfway through the upload loop.
                      records.AddRange(csv.GetRecords<EquatureDataItem>().ToList());
                      _logger.Verbose("Found {Records} data items in {metadataFile}.", records.Count, metadataFile);
                  }
              }
              catch (Exception e)
              {
                  _logger.Error(e, "Could not parse {metadataFile}", metadataFile);
                  return;
              }
              
              foreach (var dataItem in records)
              {
                  // The call id is the file name lowercased with every ".wav" removed. For
                  // example, "Call01.WAV" becomes "call01".
                  var fileName = dataItem.FileName;
                  if (string.IsNullOrEmpty(fileName))
                  {
                      _logger.Warning("Empty filename found in metadata, skipping");
                      continue;
                  }
                  
                  // Strip the ".wav" extension
                  var fileId = fileName.ToLowerInvariant().Replace(".wav", string.Empty);
                  try
                  {
                      // Path.Combine returns fileName unchanged when it is rooted, so the
                      // containment check below also rejects absolute paths in the metadata.
                      var audioFilePath = Path.Combine(connectorConfig.Directory, fileName);
                      if (!IsInsideDirectory(connectorConfig.Directory, audioFilePath))
                      {
                          _logger.Warning("Audio file {FileName} is outside {Directory}, skipping", fileName, connectorConfig.Directory);
                          continue;
                      }

                      // Check if the audio file exists
                      if (!File.Exists(audioFilePath))
                      {
                          // With the 24-hour option on, a missing audio file is logged only at
                          // verbose level; otherwise it is a warning. Either way the record is
                          // skipped without marking the file as failed, so the metadata file can
                          // still be deleted.
                          if (connectorConfig.DeleteFilesOnlyOlderThan24H)
                          {
                              _logger.Verbose("Audio file not found: {AudioFilePath}", audioFilePath);
                              continue;
                          }
                          _logger.Warning("Audio file not found: {AudioFilePath}", audioFilePath);
                          continue;
                      }

                      // Match calltaker positions (partial match, case insensitive)
                      // Skip if Device is empty or no match
                      if (!string.IsNullOrWhiteSpace(dataItem.Device) && 
                          callTakerPositionList.Any(s => dataItem.Device.Contains(s, StringComparison.OrdinalIgnoreCase)))
                      {
                          // The metadata carries only capture start and stop, so the start time
                          // serves as both the received and the pickup time.
                          var audioInfo = new CFSAudioInfo()
                          {
                              CallId = fileId,
                              Position = dataItem.Device,
                              CallReceivedAt = dataItem.CaptureStartDate,
                              CallPickupTime = dataItem.CaptureStartDate,
                              CallHangupTime = dataItem.CaptureStopDate
                          };
                          
                          _logger.Verbose("AudioInfo: {audioInfo}", audioInfo);
                          
                          // Upload the audio file
                          var mimeType = MimeMapping.MimeUtility.GetMimeMapping(audioFilePath);
                          // If the upload throws, the catch below marks the file as failed, the
                          // audio file is kept and no processed record is added.
                          await UploadAudioFile(audioInfo, audioFilePath, mimeType);
                          
                          // Delete the file if configured
                          if (connectorConfig.DeleteFiles)
                          {
                              // Audio deletion ignores the 24-hour option. A failed delete is only
                              // logged and does not stop the metadata file from being deleted.
                              try
                              {
                                  if (File.Exists(audioFilePath))
                                  {
                                      File.Delete(audioFilePath);
                                  }
                              }
                              catch (Exception)
                              {
                                  _logger.Warning("Could not delete {fileName}", audioFilePath);
                              };
                          }
                          
                          // ProcessedAt uses local time, matching the local creation-time
                          // comparison used for metadata deletion.
                          results.ProcessedRecords.Add(new ConnectorProcessedRecord
                          {
                              Id = fileId,
                              ProcessedAt = DateTime.Now,
                              Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
                          });
                          continue;
                      }
                      
                      // Records whose device matches no position are skipped here and do not count
                      // as failures.
                      _logger.Verbose("Skipping callId {}. Call does not match criteria.", fileId);
                  }
                  catch (Exception ex)
                  {
                      allUploadsSuccessful = false;
                      _logger.Error(ex, "Failed to process audio file for MessageId: {MessageId}", fileId);
                  }
              }
              
              // Delete source file if configured and all uploads succeeded
              if (allUploadsSuccessful && connectorConfig.DeleteFiles)
              {
                  // The age limit applies only to the metadata file. One created 30 hours ago is
                  // deleted, while one created 10 hours ago stays and is read again on the next
                  // run.
                  var onlyOlderThan24H = connectorConfig.DeleteFilesOnlyOlderThan24H;
                  try
                  {
                      if (File.Exists(metadataFile))
                      {
                          // Age is measured from the file's creation time against the local clock,
                          // minus one day.
                          if (!onlyOlderThan24H || (File.GetCreationTime(metadataFile) < DateTime.Now.AddDays(-1)))
                          {
                              File.Delete(metadataFile);
                          }
                      }
                  }
                  catch (Exception)
                  {
                      _logger.Warning("Could not delete {metadataFile}", metadataFile);
                  };
              }
          }
    }
}
