/*
 * Uploads recent call recordings from a folder tree laid out as date folders named yyyy-MM-dd,
 * each holding one folder per position with .wav files inside. DoWork reads the job variables and,
 * for a path starting with a backslash, opens a credentialed shared-folder connection around the
 * scan. DoProcess then keeps only the date folders from the last two days. ProcessDateFolders
 * keeps only the configured positions and skips files written more than two hours ago or whose key
 * already has an uploaded log entry. For each remaining file it estimates the call start from the
 * audio length and uploads it through the base job, adding each success to the run results.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using MimeMapping;
using NAudio.Wave;
using Newtonsoft.Json;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.AudioRecorder;

/// <summary>
/// Quartz will not start overlapping runs of this job, so two runs never scan and upload the same
/// folders at once.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.0", "NICE_ARCHIVE")]
[ConnectorVariable("nice.directory", false, typeof(string), "Directory*")]
[ConnectorVariable("nice.username", false, typeof(string), "Username")]
[ConnectorVariable("nice.password", true, typeof(string), "Password")]
[ConnectorVariable("calltaker.positions", false, typeof(string), "Call Taker Positions*")]
public class NICEArchive : AudioRecorderJob
{
   public NICEArchive(IHttpClientFactory httpClientFactory, Func<AppDBContext> dbContextFactory, AppConnectService appConnectService, ILogger logger)

      : base(httpClientFactory, dbContextFactory, appConnectService, logger)
   {
   }

   /// <summary>
   /// An empty result is returned, with an error logged, when the directory is unset or when a
   /// share path lacks credentials. Exceptions from connecting to the share are logged and not
   /// rethrown, so the run still returns any records added before the failure.
   /// </summary>
   public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object?> lastRunData)
   {
      var result = new ConnectorRunResults();
      var niceDirectory = context.MergedJobDataMap["nice.directory"]?.ToString();
      var userName = context.MergedJobDataMap["nice.username"]?.ToString();
      var password = context.MergedJobDataMap["nice.password"]?.ToString();
      // An unset list becomes empty, and splitting it gives one empty entry that no folder name
      // matches, so no position is processed.
      var callTakerPositions = context.MergedJobDataMap["calltaker.positions"]?.ToString() ?? string.Empty;

      if (string.IsNullOrEmpty(niceDirectory))
      {
         Logger.Error("nice.directory configuration variable is not set");
         return result;
      }

      // A leading backslash marks a network share path such as \\server\share, and both
      // credentials are then required.
      if (niceDirectory.StartsWith("\\"))
      {
         if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
         {
            Logger.Error("Credentials must be set for a shared folder source");
            return result;
         }
      }

      // The else below pairs with this if, not with the catch. Share paths without credentials
      // have already returned above, so the else runs only for paths that do not start with a
      // backslash.
      if (niceDirectory.StartsWith("\\") && !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
         try
         {
            var credentials = new NetworkCredential(userName, password);
            Logger.Verbose("Connecting to {niceDirectory} as {userName}", niceDirectory, userName);
            // The connection object lives only for the duration of DoProcess and is disposed when
            // the block exits, including when an exception is thrown.
            using (new ConnectToSharedFolder(niceDirectory, credentials))
            {
               Logger.Verbose("Connected to {niceDirectory} as {userName}", niceDirectory, userName);
               await DoProcess(result, niceDirectory, callTakerPositions);
            }
         }
         catch (Exception ex)
         {
            Logger.Error(ex, "Error while authenticating to the shared folder source");
         }
         else
         await DoProcess(result, niceDirectory, callTakerPositions);

      // Wrapping the result in Task.FromResult and reading Result returns the same result object
      // synchronously.
      return Task.FromResult(result).Result;
   }

   /// <summary>
   /// If the root directory is missing, the error is logged and the result stays empty.
   /// </summary>
   private async Task DoProcess(ConnectorRunResults result, string niceDirectory, string callTakerPositions)
   {
      if (!Directory.Exists(niceDirectory))
      {
         Logger.Error("NICE root directory not found: {NICEDirectory}", niceDirectory);
         return;
      }

      // Folder names parse to midnight while the cutoff keeps the current time of day. At 10:00 on
      // the 5th the cutoff is the 3rd at 10:00, so only the 4th and 5th qualify. Names that are
      // not exactly yyyy-MM-dd are skipped.
      var twoDaysAgo = DateTime.Now.AddDays(-2);
      var dateFolders = Directory.GetDirectories(niceDirectory)
         .Where(dir => DateTime.TryParseExact(
            Path.GetFileName(dir),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var folderDate) && folderDate >= twoDaysAgo)
         .ToArray();

      await ProcessDateFolders(result, dateFolders, callTakerPositions);
   }

   private async Task ProcessDateFolders(ConnectorRunResults results, string[] dateFolders, string callTakerPositions)
   {
      Logger.Debug("Processing date folders: {dateFolders}", string.Join(",", dateFolders));

      // Positions are trimmed and then matched exactly, case included, against folder names: "P1,
      // P2" yields P1 and P2.
      var callTakerPositionList = callTakerPositions.Split(',').Select(x => x.Trim()).ToList();

      // get processed files...
      await using var dbContext = DbContextFactory();
      // Reads every entry for this connector that has an upload time, once before the loops.
      // Configuration must already be set at this point.
      var processedFiles = dbContext.ConnectorItemLogs
         .AsNoTracking()
         .Where(x => x.ConnectorId == Configuration!.Id && x.UploadedAt != null)
         .ToList();
      var processedFilePaths = processedFiles.Select(x => x.Key).ToList();

      foreach (var dateFolder in dateFolders)
      {
         var positionFolders = Directory.GetDirectories(dateFolder);
         foreach (var positionFolder in positionFolders)
         {
            var positionName = Path.GetFileName(positionFolder);
            if (!callTakerPositionList.Contains(positionName))
            {
               Logger.Verbose("Skipping position folder {positionName} - not in call taker positions list", positionName);
               continue;
            }

            Logger.Debug("Processing position folder: {positionFolder}", positionFolder);

            // The window is recomputed for each position folder. A file whose last write is more
            // than two hours old drops out of later scans whether or not it was uploaded.
            var twoHoursAgo = DateTime.Now.AddHours(-2);
            var wavFiles = Directory.GetFiles(positionFolder, "*.wav")
               .Where(file => File.GetLastWriteTime(file) >= twoHoursAgo)
               .ToArray();

            foreach (var wavFile in wavFiles)
            {
               // The dedupe key is the call id the upload logs (the file name without extension).
               var fileKey = Path.GetFileNameWithoutExtension(wavFile);
               // Matching uses the file name alone, across all dates and positions, so equal names
               // in different folders share one key.
               if (processedFilePaths.Contains(fileKey))
               {
                  Logger.Verbose("Skipping already processed file: {wavFile}", wavFile);
                  continue;
               }

               try
               {
                  var callId = fileKey;
                  // The file's last write time is taken as the hangup time.
                  var callHangupTime = File.GetLastWriteTime(wavFile);
                  var callReceivedTime = await CalculateCallReceivedTime(wavFile, callHangupTime);

                  // create a call audio info object
                  var callAudioInfo = new CFSAudioInfo
                  {
                     CallId = callId,
                     Position = positionName,
                     CallTakerChannelNum = 0,
                     CallReceivedAt = callReceivedTime,
                     CallPickupTime = callReceivedTime,  // No separate pickup time
                     CallHangupTime = callHangupTime
                  };

                  Logger.Debug("Processing call recording: {callId} from position {position}",
                     callId, positionName);

                  var mimeType = MimeUtility.GetMimeMapping(wavFile);
                  // If the upload throws, no record is added and the catch below logs the failure.
                  // The loop then continues with the next file.
                  await UploadAudioFile(callAudioInfo, wavFile, mimeType);

                  // The record Id is the same key used for the dedupe check above.
                  results.ProcessedRecords.Add(new ConnectorProcessedRecord
                  {
                     Id = fileKey,
                     ProcessedAt = DateTime.Now,
                     Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
                  });
               }
               catch (Exception ex)
               {
                  Logger.Error(ex, "Failed to process wav file: {wavFile}", wavFile);
               }
            }
         }
      }
   }

   /// <summary>
   /// Estimates the call start by subtracting the recording's length from the hangup time. For
   /// example, a 2:30 recording last written at 14:05:00 gives 14:02:30. The audio is read from a
   /// temporary copy with NAudio's AudioFileReader, and the copy is removed afterwards.
   /// </summary>
   private async Task<DateTime> CalculateCallReceivedTime(string wavFilePath, DateTime callHangupTime)
   {
      var tempPath = Path.Combine(Path.GetTempPath(), "NICEArchiveTemp");
      // ensure we can create the temp directory
      try
      {
         // CreateDirectory does nothing if the folder already exists. A permission failure is
         // rethrown as ApplicationException, which the per-file catch in ProcessDateFolders logs
         // before skipping that file.
         Directory.CreateDirectory(tempPath);
      }
      catch (UnauthorizedAccessException ex)
      {
         Logger.Error(ex, "Unable to create temp directory. Check service account permissions.");
         throw new ApplicationException("Service lacks permission to create temporary directories", ex);
      }

      // The temp copy is named after the source file alone and is overwritten if it exists, so
      // files with the same name from different positions use the same temp path.
      var tempFile = Path.Combine(tempPath, Path.GetFileName(wavFilePath));
      // ensure we can copy the file to the temp directory
      try
      {
         File.Copy(wavFilePath, tempFile, true);
         TimeSpan duration;
         using (var reader = new AudioFileReader(tempFile))
         {
            duration = reader.TotalTime;
         }

         return callHangupTime.Subtract(duration);
      }
      catch (Exception ex)
      {
         Logger.Error(ex, "Error calculating call duration for {wavFile}", wavFilePath);
         // If the copy or the read fails, the start time falls back to three minutes before
         // hangup.
         return callHangupTime.AddMinutes(-3);
      }
      finally
      {
         // A failure to delete the temp copy is only logged as a warning and does not change the
         // returned time.
         if (File.Exists(tempFile))
            try
            {
               File.Delete(tempFile);
            }
            catch (Exception ex)
            {
               Logger.Warning(ex, "Failed to delete temp file: {tempFile}", tempFile);
            }
      }
   }
}
