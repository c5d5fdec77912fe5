/*
 * Imports call recordings from a voice-logger archive folder tree, pairing each .wav file with a
 * CONTACT.<name>.csv metadata file and uploading the calls that have not yet been uploaded. DoWork
 * reads and checks the job settings, picks how to reach the source (local path, SMB share with
 * credentials, integrated security or NFS), then calls DoProcess, which checks the root and hands
 * off to ProcessMultipleHours. That method loads the already uploaded keys from the database once,
 * builds the list of target hours, and walks day, channel and hour folders, calling
 * ProcessHourDirectory for each hour folder it finds. ProcessHourDirectory reads the first CSV
 * row, resolves a position and calls ProcessFilePair for unseen call GUIDs. ProcessFilePair
 * converts times, downmixes stereo in a temp folder when it can, uploads, and adds a success
 * record to the shared ConnectorRunResults. Errors are logged and contained at each level, so one
 * bad file or folder does not end the run.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Core.Utils;
using Quartz;
using Quartz.Util;
using Serilog;
using ObmeNo.Models.Data;
using MimeMapping;
using Microsoft.EntityFrameworkCore;
using NAudio.Wave;
using System.Net;

namespace ObmeNo.Connectors.AudioRecorder;

// Quartz will not start a second execution of this job definition while one is still running, so
// two runs never walk and upload the same hours at the same time.
[DisallowConcurrentExecution]
[Connector("1.2.1", "EVENTIDE_ARCHIVE")]
[ConnectorVariable("eventide.directory", false, typeof(string), "Directory*", Scope = VariableScope.Both)]
[ConnectorVariable("eventide.integratedsecurity", false, typeof(bool), "Use Integrated Security", Scope = VariableScope.Both)]
[ConnectorVariable("eventide.username", false, typeof(string), "Username")]
[ConnectorVariable("eventide.password", true, typeof(string), "Password")]
[ConnectorVariable("eventide.nfs", false, typeof(bool), "Use NFS (Network File System)", Scope = VariableScope.Both)]
[ConnectorVariable("calltaker.positions", false, typeof(string), "Dispatch Call Taker positions (comma-separated filter, leave blank to include all)", Scope = VariableScope.Both)]
[ConnectorVariable("position.field", false, typeof(string), "Position field (metadata.channelname)", Scope = VariableScope.Both)]
[ConnectorVariable("position.id_for_phone", false, typeof(bool), "Position: Use Agent/User ID for phone records", Scope = VariableScope.Both)]
[ConnectorVariable("hours.lookback", false, typeof(string), "Number of previous hours to process (default: 2)", Scope = VariableScope.Both)]
[ConnectorVariable("timeoffset.minutes", false, typeof(string), "Voice Logger Time Offset (Minutes, can be positive or negative)", Scope = VariableScope.Both)]
[ConnectorVariable("timeoffset.seconds", false, typeof(string), "Voice Logger Time Offset (Seconds, can be positive or negative)", Scope = VariableScope.Both)]
[ConnectorVariable("process.specificdate", false, typeof(string), "Process Specific Date (MM/DD/YYYY)", Scope = VariableScope.Both)]
[ConnectorVariable("process.startdate", false, typeof(string), "Process Start Date (MM/DD/YYYY)", Scope = VariableScope.Both)]
[ConnectorVariable("process.enddate", false, typeof(string), "Process End Date (MM/DD/YYYY)", Scope = VariableScope.Both)]
public class EventideArchive : AudioRecorderJob {
	public EventideArchive(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
		: base(httpClientFactory, dbContextFactory, appConnectService, logger) {
	}

	// Every exit returns the same ConnectorRunResults instance; on configuration errors it is
	// returned empty, otherwise ProcessFilePair fills its ProcessedRecords through DoProcess.
	public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData) {
		var result = new ConnectorRunResults();

		Logger.Information("Running EventideArchive connector...");

		if (Configuration == null) {
			Logger.Warning("Connector configuration not set");
			return result;
		}
		if (!QuartzUtils.CheckParams(Logger, context, "eventide.directory"))
			return result;
		bool useIntegratedSecurity = QuartzUtils.IsConnectorParameterTrue(context, "eventide.integratedsecurity");
		bool useNfs = QuartzUtils.IsConnectorParameterTrue(context, "eventide.nfs");

		// Get the specific configuration values
		string eventideDirectory = context.MergedJobDataMap.GetString("eventide.directory")!;
		string? eventideUsername = context.MergedJobDataMap.GetString("eventide.username");
		string? eventidePassword = context.MergedJobDataMap.GetString("eventide.password");
		string callTakerPositions = context.MergedJobDataMap["calltaker.positions"]?.ToString() ?? string.Empty;
		// An unset position field falls back to the channel-name column, which
		// PositionFieldsFromCallType also uses as the last choice.
		string positionField = context.MergedJobDataMap["position.field"]?.ToString() ?? "metadata.channelname";
		bool positionUseIdForPhone = QuartzUtils.IsConnectorParameterTrue(context, "position.id_for_phone");
		string? hoursLookback = context.MergedJobDataMap.GetString("hours.lookback");
		
		// Parse time offset values
		string? timeOffsetMinutesStr = context.MergedJobDataMap["timeoffset.minutes"]?.ToString();
		string? timeOffsetSecondsStr = context.MergedJobDataMap["timeoffset.seconds"]?.ToString();
		
		int timeOffsetMinutes = 0;
		int timeOffsetSeconds = 0;
		// Fixed to true, so lookback mode counts back from DateTime.UtcNow rather than local time.
		bool isHourFolderUTC = true;
		
		// A value that does not parse logs a warning and counts as zero; an empty value is simply
		// zero.
		if (!string.IsNullOrEmpty(timeOffsetMinutesStr) && !int.TryParse(timeOffsetMinutesStr, out timeOffsetMinutes)) {
			Logger.Warning("Failed to parse time offset minutes value: {TimeOffsetMinutes}", timeOffsetMinutesStr);
			timeOffsetMinutes = 0;
		}
		
		if (!string.IsNullOrEmpty(timeOffsetSecondsStr) && !int.TryParse(timeOffsetSecondsStr, out timeOffsetSeconds)) {
			Logger.Warning("Failed to parse time offset seconds value: {TimeOffsetSeconds}", timeOffsetSecondsStr);
			timeOffsetSeconds = 0;
		}
		
		// Minutes and seconds are combined, each with its own sign: minutes "-5" and seconds "30"
		// give -4:30, not -5:30.
		var timeOffset = new TimeSpan(0, timeOffsetMinutes, timeOffsetSeconds);
		Logger.Debug("Using time offset of {TimeOffset} ({Minutes} minutes, {Seconds} seconds)", 
			timeOffset, timeOffsetMinutes, timeOffsetSeconds);
		
		if (string.IsNullOrEmpty(eventideDirectory)) {
			Logger.Error("eventide.directory configuration variable is not set");
			return result;
		}

		// Check for specific date parameter
		string? specificDateStr = context.MergedJobDataMap["process.specificdate"]?.ToString();
		DateTime? specificDate = null;
		
		// An unparsable specific date only logs a warning, and the run falls back to lookback mode
		// unless a date range is set.
		if (!string.IsNullOrEmpty(specificDateStr)) {
			if (DateTime.TryParseExact(specificDateStr, "MM/dd/yyyy", CultureInfo.InvariantCulture,
				DateTimeStyles.None, out DateTime parsedDate)) {
				specificDate = parsedDate;
				Logger.Information("Processing specific date: {SpecificDate:yyyy-MM-dd}", specificDate);
			} else {
				Logger.Warning("Failed to parse specific date '{SpecificDateStr}'. Expected format: MM/DD/YYYY", specificDateStr);
			}
		}

		// Check for date range parameters (takes precedence over process.specificdate)
		string? startDateStr = context.MergedJobDataMap["process.startdate"]?.ToString();
		string? endDateStr = context.MergedJobDataMap["process.enddate"]?.ToString();
		DateTime? rangeStartDate = null;
		DateTime? rangeEndDate = null;

		// Range mode needs both dates; unlike the specific date, a bad value here stops the run
		// instead of falling back.
		if (!string.IsNullOrEmpty(startDateStr) && !string.IsNullOrEmpty(endDateStr)) {
			if (DateTime.TryParseExact(startDateStr, "MM/dd/yyyy", CultureInfo.InvariantCulture,
				DateTimeStyles.None, out DateTime parsedStartDate)) {
				rangeStartDate = parsedStartDate;
			} else {
				Logger.Error("Failed to parse start date '{StartDateStr}'. Expected format: MM/DD/YYYY", startDateStr);
			}
			if (DateTime.TryParseExact(endDateStr, "MM/dd/yyyy", CultureInfo.InvariantCulture,
				DateTimeStyles.None, out DateTime parsedEndDate)) {
				rangeEndDate = parsedEndDate;
			} else {
				Logger.Error("Failed to parse end date '{EndDateStr}'. Expected format: MM/DD/YYYY", endDateStr);
			}

			if (!rangeStartDate.HasValue || !rangeEndDate.HasValue) {
				Logger.Error("Both process.startdate and process.enddate must be valid dates for date range mode");
				return result;
			}
			if (rangeEndDate.Value < rangeStartDate.Value) {
				Logger.Error("Process end date {EndDate:yyyy-MM-dd} is before start date {StartDate:yyyy-MM-dd}", rangeEndDate.Value, rangeStartDate.Value);
				return result;
			}
			// Both ends are inclusive: 01/01/2024 to 01/03/2024 is 3 days, while 01/01/2024 to
			// 12/31/2024 is 366 days and is rejected.
			int rangeDays = (rangeEndDate.Value.Date - rangeStartDate.Value.Date).Days + 1;
			if (rangeDays > 365) {
				Logger.Error("Date range of {RangeDays} days exceeds maximum of 365 days. Reduce the range.", rangeDays);
				return result;
			}
		} else if (!string.IsNullOrEmpty(startDateStr) || !string.IsNullOrEmpty(endDateStr)) {
			Logger.Error("Both process.startdate and process.enddate must be provided for date range mode. Only one was set (startdate={StartDate}, enddate={EndDate})", startDateStr ?? "(not set)", endDateStr ?? "(not set)");
			return result;
		}

		// Warn on conflicting source-mode flags.
		if (useNfs && useIntegratedSecurity) {
			Logger.Warning("Both NFS mode and integrated security are enabled — integrated security will take precedence; NFS flag has no effect");
		}
		if (useNfs) {
			if (!string.IsNullOrEmpty(eventideUsername) || !string.IsNullOrEmpty(eventidePassword)) {
				Logger.Warning("NFS mode is enabled but credentials are configured — credentials will be ignored");
			}
		}
		// IsNetworkShare only looks for a leading backslash, so a mounted path such as
		// "/mnt/archive" counts as local here.
		if (useNfs && !IsNetworkShare(eventideDirectory)) {
			Logger.Warning("NFS mode is enabled but directory is a local path — NFS flag has no effect on local paths");
		}

		// Validate credentials if needed
		if (IsNetworkShare(eventideDirectory) && !useIntegratedSecurity && !useNfs) {
			if (string.IsNullOrEmpty(eventideUsername) || string.IsNullOrEmpty(eventidePassword)) {
				Logger.Error("Shared folder source requires authentication: enable integrated security, enable NFS mode, or provide both username and password");
				return result;
			}
		}

		// Errors from connecting to the share as well as from processing are caught here and
		// logged with the mode in use.
		try {
			// Authenticate to the network share if needed
			if (IsNetworkShare(eventideDirectory) && !useIntegratedSecurity && !useNfs) {
				var credentials = new NetworkCredential(eventideUsername, eventidePassword);
				Logger.Verbose("Connecting to {eventideDirectory} as {userName}", eventideDirectory, eventideUsername);
				// The connection object stays in scope for the whole of DoProcess, so all folder
				// traversal and uploads happen before it is disposed.
				using (new ConnectToSharedFolder(eventideDirectory, credentials)) {
					Logger.Verbose("Connected to {eventideDirectory} as {userName}", eventideDirectory, eventideUsername);
					await DoProcess(result, eventideDirectory, callTakerPositions, positionField, positionUseIdForPhone, hoursLookback, timeOffset, isHourFolderUTC, specificDate, rangeStartDate, rangeEndDate);
				}
			} else {
				if (useIntegratedSecurity) {
					Logger.Debug("Authenticating with integrated security (gMSA) to shared directory");
				} else if (useNfs) {
					Logger.Debug("NFS mode enabled: skipping SMB credential handshake, OS will handle share access");
				} else {
					Logger.Debug("Local directory: Proceeding without authentication");
				}
				
				Logger.Verbose("Processing directory: {eventideDirectory}", eventideDirectory);
				await DoProcess(result, eventideDirectory, callTakerPositions, positionField, positionUseIdForPhone, hoursLookback, timeOffset, isHourFolderUTC, specificDate, rangeStartDate, rangeEndDate);
			}
		} catch (Exception ex) {
			// Mirrors the branch precedence above so the log names the access mode that was
			// actually attempted.
			var mode = useIntegratedSecurity ? "integrated security" : useNfs ? "NFS" : IsNetworkShare(eventideDirectory) ? "SMB credentials" : "local";
			Logger.Error(ex, "Error while processing directory source (mode={Mode}, directory={Directory})", mode, eventideDirectory);
		}
		return result;
	}
	
	// A missing root folder ends the run with only an error log, and any exception thrown during
	// traversal is logged rather than passed up to DoWork.
	private async Task DoProcess(ConnectorRunResults result, string eventideDirectory, string callTakerPositions,
		string positionField, bool positionUseIdForPhone, string? hoursLookback, TimeSpan timeOffset, bool isHourFolderUTC, DateTime? specificDate,
		DateTime? rangeStartDate, DateTime? rangeEndDate) {
		// Check if directory exists first
		if (!Directory.Exists(eventideDirectory)) {
			Logger.Error("Eventide root directory not found: {EventideDirectory}", eventideDirectory);
			return;
		}
		
		try {
			// Process multiple hours, filtering out already processed files
			await ProcessMultipleHours(result, eventideDirectory, callTakerPositions, positionField, positionUseIdForPhone, hoursLookback, timeOffset, isHourFolderUTC, specificDate, rangeStartDate, rangeEndDate);
		} catch (Exception ex) {
			Logger.Error(ex, "Error traversing Eventide archive directory: {EventideDirectory}", eventideDirectory);
		}
	}
	
	// Builds the target hour list in one of three modes (date range, specific date or lookback),
	// then visits each hour in order, adding up processed and skipped counts for the summary log.
	private async Task ProcessMultipleHours(ConnectorRunResults results, string eventideDirectory,
		string callTakerPositions, string positionField, bool positionUseIdForPhone, string? hoursLookback, TimeSpan timeOffset, bool isHourFolderUTC, DateTime? specificDate,
		DateTime? rangeStartDate, DateTime? rangeEndDate) {
		if (Configuration == null) {
			Logger.Warning("Invalid connector configuration");
			return;
		}

		try {
			// Get set of processed call IDs from the database to avoid database locks
			await using var dbContext = DbContextFactory.Invoke();
			// Only log rows for this connector that have an upload time count as processed; their
			// keys are compared with each CSV's call GUID further down. The query runs once per
			// run, before any folder is read.
			var processedItems = dbContext.ConnectorItemLogs
				.AsNoTracking()  // No change tracking for read-only operations
				.Where(x => x.ConnectorId == Configuration.Id && x.UploadedAt != null)
				.ToList();
			var processedIds = processedItems
				.Select(x => x.Key)
				.ToList();

			// Build list of hours to process with their target dates
			var targetHours = new List<(DateTime targetDateTime, string hourString)>();
			
			// Determine which dates and hours to process
			if (rangeStartDate.HasValue && rangeEndDate.HasValue) {
				// Date range mode - process all 24 hours for each date in the range
				if (specificDate.HasValue) {
					Logger.Warning("Both process.specificdate and date range (process.startdate/process.enddate) are configured. Date range takes precedence; process.specificdate will be ignored.");
				}
				// Each day adds 24 entries at hours 00 to 23, so a 3-day range yields 72 target
				// hours.
				for (var dateValue = rangeStartDate.Value.Date; dateValue <= rangeEndDate.Value.Date; dateValue = dateValue.AddDays(1)) {
					for (int hourValue = 0; hourValue < 24; hourValue++) {
						targetHours.Add((dateValue.AddHours(hourValue), hourValue.ToString("D2")));
					}
				}
				Logger.Information("Processing date range: {StartDate:yyyy-MM-dd} to {EndDate:yyyy-MM-dd} ({DayCount} days, {HourCount} hours)", 
					rangeStartDate.Value, rangeEndDate.Value, (rangeEndDate.Value.Date - rangeStartDate.Value.Date).Days + 1, targetHours.Count);
			} else if (specificDate.HasValue) {
				// Specific date mode - process all 24 hours of the specific date
				Logger.Information("Processing all hours for specific date: {SpecificDate:yyyy-MM-dd}", specificDate.Value);
				for (int hourValue = 0; hourValue < 24; hourValue++) {
					DateTime targetDateTime = specificDate.Value.Date.AddHours(hourValue);
					string hourString = hourValue.ToString("D2");
					targetHours.Add((targetDateTime, hourString));
				}
				Logger.Information($"Processing all {targetHours.Count} hours for date {specificDate.Value:yyyy-MM-dd}");
			} else {
				// Original behavior - process N hours lookback
				int lookbackHours = 2; // Default to 2 hours
				// A missing, non-numeric or negative value keeps the default of 2.
				if (!string.IsNullOrEmpty(hoursLookback) && int.TryParse(hoursLookback, out int parsedLookback) && parsedLookback >= 0) {
					lookbackHours = parsedLookback;
				}

				DateTime baseTime = isHourFolderUTC ? DateTime.UtcNow : DateTime.Now;
				// The loop is inclusive, so a lookback of N visits N+1 hours: at 00:30 UTC with N
				// = 2 it visits 00 of today plus 23 and 22 of the day before, and each entry keeps
				// its own date for the day folder.
				for (int i = 0; i <= lookbackHours; i++) {
					DateTime targetDateTime = baseTime.AddHours(-i);
					int hourValue = targetDateTime.Hour;
					string hourString = hourValue.ToString("D2");
					targetHours.Add((targetDateTime, hourString));
				}
				Logger.Information($"Processing {targetHours.Count} hours (lookback: {lookbackHours}): {string.Join(", ", targetHours.Select(h => $"{h.targetDateTime:yyyy-MM-dd HH}:xx"))}");
			}

			int totalProcessedFiles = 0;
			int totalSkippedHours = 0;
			
			// Two folder layouts are tried for each day: one under a month-range folder and one
			// with year/month/day directly under the root. When both exist, both are processed.
			foreach (var (targetDateTime, hourString) in targetHours) {
				// For normal processing, we need to check for day directories that match this specific date/hour
				string[] potentialDayPaths = {
					// Day directory: eventide/folder_2025-7_TO_2025-7/2025/07/01/
					Path.Combine(eventideDirectory, $"folder_{targetDateTime.Year}-{targetDateTime.Month}_TO_{targetDateTime.Year}-{targetDateTime.Month}", 
						targetDateTime.Year.ToString(), targetDateTime.Month.ToString("D2"), targetDateTime.Day.ToString("D2")),
					// Alternative day path
					Path.Combine(eventideDirectory, targetDateTime.Year.ToString(), targetDateTime.Month.ToString("D2"), targetDateTime.Day.ToString("D2"))
				};

				var validDayPaths = potentialDayPaths.Where(Directory.Exists).ToList();
				if (validDayPaths.Count == 0) {
					// In range mode, days with no folder are expected, so they log only at debug
					// level; in the other modes a missing day is a warning.
					if (rangeStartDate.HasValue && rangeEndDate.HasValue) {
						Logger.Debug("Day path does not exist (expected during backfill): {MonthRangePath} or {FlatPath}", potentialDayPaths[0], potentialDayPaths[1]);
					} else {
						Logger.Warning($"Day path does not exist: {potentialDayPaths[0]} or {potentialDayPaths[1]} for hour {hourString} ({targetDateTime:yyyy-MM-dd HH}:xx)");
					}
					totalSkippedHours++;
					continue;
				}

				int hourProcessedFiles = 0;
				foreach (var dayPath in validDayPaths) {
					List<string> channelDirectories;
					try {
						// Get all channel subdirectories (0001, 0003, 0004, etc.)
						channelDirectories = Directory.GetDirectories(dayPath).ToList();
					} catch (Exception ex) {
						Logger.Error(ex, "Failed to enumerate channel directories in {DayPath}", dayPath);
						continue;
					}
						
					// Apply call taker positions filter if configured
					if (!string.IsNullOrEmpty(callTakerPositions)) {
						// The match is exact on the folder name after trimming: "0001, 0003" keeps
						// folders 0001 and 0003, but "1" would not match 0001.
						var callTakerPositionList = callTakerPositions.Split(',').Select(x => x.Trim()).ToList();
						channelDirectories = channelDirectories
							.Where(channel => callTakerPositionList.Contains(Path.GetFileName(channel)))
							.ToList();
						Logger.Debug($"Filtered to {channelDirectories.Count} channel directories based on call taker positions: {string.Join(", ", callTakerPositionList)}");
					}
					
					Logger.Debug($"Processing hour {hourString} from {targetDateTime:yyyy-MM-dd}, found {channelDirectories.Count} channel directories in {dayPath}");

					foreach (var channelDir in channelDirectories) {
						// Process the specific hour directory
						var hourPath = Path.Combine(channelDir, hourString);
						if (Directory.Exists(hourPath)) {
							// Pass processed call IDs to avoid database locks
							Logger.Debug("Processing hour directory: " + hourPath);
							// The number of files for this hour is the growth of ProcessedRecords,
							// which ProcessFilePair only appends to after a successful upload.
							var filesBeforeProcessing = results.ProcessedRecords.Count;
							try {
								await ProcessHourDirectory(results, hourPath, processedIds, positionField, positionUseIdForPhone, timeOffset);
							} catch (Exception ex) {
								Logger.Error(ex, "Error processing hour directory {HourPath}", hourPath);
								// A failing hour folder skips only that channel; the remaining
								// channels and hours still run.
								continue;
							}
							var filesAfterProcessing = results.ProcessedRecords.Count;
							int filesProcessedInHour = filesAfterProcessing - filesBeforeProcessing;
							hourProcessedFiles += filesProcessedInHour;
							if (filesProcessedInHour > 0) {
								Logger.Information($"Processed {filesProcessedInHour} files from {hourPath}");
							}
						} else {
							Logger.Debug("Hour path does not exist: " + hourPath + " for channel " + Path.GetFileName(channelDir));
						}
					}
				}
				
				if (hourProcessedFiles > 0) {
					Logger.Information($"Hour {targetDateTime:yyyy-MM-dd HH}:xx completed - processed {hourProcessedFiles} files");
				} else {
					Logger.Debug($"Hour {targetDateTime:yyyy-MM-dd HH}:xx completed - no new files processed");
				}
				
				totalProcessedFiles += hourProcessedFiles;
			}
			
			Logger.Information($"Eventide Archive run completed - Total files processed: {totalProcessedFiles}, Hours skipped: {totalSkippedHours}");

		} catch (Exception ex) {
			Logger.Error(ex, "Error processing network directories for {EventideDirectory}", eventideDirectory);
		}
	}
	
	// Each .wav file is matched by name to its CSV, and only the first data row is used for that
	// call.
	private async Task ProcessHourDirectory(ConnectorRunResults results, string hourDirectory, List<string> processedIds,
		string positionField, bool positionUseIdForPhone, TimeSpan timeOffset) {
		// Look through the directory and find all .wav files with matching .csv files
		var wavFiles = Directory.GetFiles(hourDirectory, "*.wav");
		Logger.Debug($"Found {wavFiles.Length} .wav files in {hourDirectory}");

		foreach (var wavFile in wavFiles) {
			string name = Path.GetFileNameWithoutExtension(wavFile);
		    // For example, "123.wav" needs "CONTACT.123.csv" in the same folder; a .wav file
		    // without one is skipped with a warning.
		    string csvFileName = $"CONTACT.{name}.csv";
		    string csvFile = Path.Combine(Path.GetDirectoryName(wavFile)!, csvFileName);

			if (!File.Exists(csvFile)) {
				Logger.Warning("Matching CSV file not found for: " + Path.GetFileName(wavFile));
				continue;
			}

			Logger.Debug("Found matching .csv file: {dataFile}", csvFile);

			// Read the .csv file
			EventideArchiveDataItem csvRecord = new EventideArchiveDataItem();

			// FileShare.ReadWrite lets the file be read while another process still has it open
			// for writing; the stream and reader are declared in the loop body, so they are
			// disposed at the end of each iteration, including on continue.
			await using var fileStream = File.Open(csvFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			using var reader = new StreamReader(fileStream);
			try	{
				// Use CsvReader but don't validate headers (in case they're missing or different)
				var csvConfig = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture) {
					HeaderValidated = null,
					MissingFieldFound = null,
					BadDataFound = null
				};
				using var csv = new CsvReader(reader, csvConfig);
				
				// Read the first record from the CSV
				if (csv.Read()) {
					csvRecord = csv.GetRecord<EventideArchiveDataItem>();
				} else {
					Logger.Warning("CSV file is empty or has no data rows: " + csvFile);
					continue;
				}
				
				string? position = null;
				// Candidate fields are tried in order until one gives a non-blank value. A null
				// call type never equals "PHONE", so it gets the configured field followed by the
				// channel name.
				foreach (var fieldName in PositionFieldsFromCallType(csvRecord.CallType!, positionField, positionUseIdForPhone)) {
					// An unknown configured field name matches the default arm and leaves position
					// unchanged, so resolution moves on to the channel name.
					position = fieldName switch
					{
						"metadata.agent_id" => csvRecord.AgentId,
						"metadata.channelname" => csvRecord.ChannelName,
						"metadata.receiver" => csvRecord.Receiver,
						"metadata.user_id" => csvRecord.UserId,
						_ => position
					};
					if (!string.IsNullOrWhiteSpace(position)) {
						break;
					}
				}
				// A row without a call GUID matches neither branch and is skipped without a log
				// entry.
				if (csvRecord.CallGuid != null && processedIds != null && !processedIds.Contains(csvRecord.CallGuid)) {
					// Process it if it doesn't exist in the processed IDs
					await ProcessFilePair(results, wavFile, csvRecord, position!, timeOffset);
				} else if (csvRecord.CallGuid != null && processedIds != null && processedIds.Contains(csvRecord.CallGuid)) {
					// Skip if already processed
					Logger.Debug("Skipping already processed call: " + csvRecord.CallGuid);
				}
			} catch (Exception ex) {
				// A parse error affects only this pair; the loop moves on to the next .wav file.
				Logger.Error(ex, "Could not parse csv file: {FileName}", csvFile);
				continue;
			}
		}
	}
	
	// A blank position means the call is skipped and nothing is added to results; any error is
	// logged here, so the caller's count of processed files does not include it.
	private async Task ProcessFilePair(ConnectorRunResults results, string wavFile, EventideArchiveDataItem dataItem, string position, TimeSpan timeOffset) {
		Logger.Verbose("Processing .wav and .csv pair for: " + Path.GetFileName(wavFile) + " and call ID: " + dataItem.CallGuid);
		
		try {
			if (!string.IsNullOrEmpty(position)) {
				// Extract the call received time and hangup time
				var startTime = DateTimeOffset.FromUnixTimeMilliseconds(dataItem.StartTimeTimestamp).ToLocalTime().DateTime;
				var endTime = startTime.AddSeconds(dataItem.Duration);

				// Recording information for the API
				var audioInfo = new CFSAudioInfo {
					CallId = dataItem.CallGuid,
					Position = position,
					CallReceivedAt = ApplyTimeOffset(startTime, timeOffset),
					CallPickupTime = ApplyTimeOffset(startTime, timeOffset),
					CallHangupTime = ApplyTimeOffset(endTime, timeOffset),
				};
								
				// Checks again just before the upload, since the file may have gone since the
				// folder was listed.
				if (!File.Exists(wavFile)) {
					Logger.Warning("Could not find file for call {Id} at position {Position}: {File}", dataItem.CallGuid, position, wavFile);
					return;
				}

				Logger.Debug("Found outgoing call {Id} at position {Position}: {File}", dataItem.CallGuid, position, wavFile);

				// A new GUID folder for each call keeps downmixed copies with the same file name
				// from overwriting one another.
				var downmixDirectory = Path.Combine(Path.GetTempPath(), $"eventide-archive-{Guid.NewGuid():N}");
				try
				{
					// Downmix a two-party stereo recording (one party per channel) into mono so the
					// upload isn't one-sided. Recordings that can't be downmixed are uploaded as they are.
					var fileToUpload = TryDownmixStereo(wavFile, downmixDirectory, dataItem.CallGuid) ?? wavFile;
					// The downmixed copy keeps the original file name, so the MIME type is the
					// same either way.
					var fileMimeType = MimeUtility.GetMimeMapping(fileToUpload);
					await UploadAudioFile(audioInfo, fileToUpload, fileMimeType);
				}
				finally
				{
					// Runs even when the upload throws, so temp copies are removed on failure too.
					DeleteDownmixDirectory(downmixDirectory);
				}

				// Create a record of this call being processed
				results.ProcessedRecords.Add(new ConnectorProcessedRecord {
					Id = dataItem.CallGuid,
					ProcessedAt = DateTime.Now,
					Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
				});

				Logger.Information("Successfully processed call " + dataItem.CallGuid + " at position " + position);
			} else {
				Logger.Verbose("Skipping callId {CallId}. Call does not match criteria.", dataItem.CallGuid);
			}
		} catch (Exception ex) {
			Logger.Error(ex, "Failed to process call ID: {CallId} at location {Location}", dataItem.CallGuid, wavFile);
		}
	}

	/// <summary>
	/// Downmixes a two-party stereo recording (one party per channel) to mono. Returns the
	/// downmixed file path, or <c>null</c> to signal the caller should upload the original.
	/// </summary>
	private string? TryDownmixStereo(string wavFile, string downmixDirectory, string? callId)
	{
		// Declared outside the try so the catch can log the encoding if the header was already
		// read before the failure.
		WaveFormat? format = null;
		try
		{
			Directory.CreateDirectory(downmixDirectory);
			// The copy gets the source's file name inside the per-call temp folder.
			var downmixPath = Path.Combine(downmixDirectory, Path.GetFileName(wavFile));
			var result = WavUtils.DownmixStereoToMono(wavFile, downmixPath, out format);
			switch (result)
			{
				case WavUtils.DownmixResult.Downmixed:
					Logger.Debug("Downmixed stereo recording for call {CallId} ({Encoding}, {SampleRate} Hz) to mono",
						callId, format!.Encoding, format.SampleRate);
					return downmixPath;
				case WavUtils.DownmixResult.UnsupportedEncoding:
					Logger.Warning("Stereo recording for call {CallId} uses unsupported encoding {Encoding} ({BitsPerSample}-bit); uploading original, which may contain only one party",
						callId, format!.Encoding, format!.BitsPerSample);
					return null;
				case WavUtils.DownmixResult.NotStereo:
					// Mono input returns null with no log entry; only files with more than two
					// channels log a warning.
					if (format!.Channels > 2)
					{
						Logger.Warning("Recording for call {CallId} has {Channels} channels; uploading original without downmixing",
							callId, format.Channels);
					}
					return null;
			}
			// Any result not handled above also falls back to the original file.
			return null;
		}
		catch (Exception ex)
		{
			// Any failure (IO, corrupt header) degrades to uploading the original file.
			Logger.Warning(ex, "Could not downmix recording for call {CallId} ({Encoding}); uploading original, which may contain only one party",
				callId, format?.Encoding);
			return null;
		}
	}

	// The existence check covers runs where TryDownmixStereo failed before creating the folder.
	// Cleanup errors are logged, not thrown, because this runs in a finally block, where an
	// exception would replace the upload's own outcome.
	private void DeleteDownmixDirectory(string downmixDirectory)
	{
		if (!Directory.Exists(downmixDirectory)) return;
		try
		{
			Directory.Delete(downmixDirectory, true);
		}
		catch (Exception cleanupEx)
		{
			Logger.Warning(cleanupEx, "Could not delete temp directory: {TempDirectory}", downmixDirectory);
		}
	}

	private DateTime ApplyTimeOffset(DateTime dateTime, TimeSpan offset)
	{
		// The offset may be negative; the DateTime's Kind is left as it was.
		return dateTime.Add(offset);
	}

	/// <summary>
	/// Returns the metadata field(s) to use for the position, in order
	/// </summary>
	private string[] PositionFieldsFromCallType(string callType, string fromConfig, bool useIdForPhone) {
		// Phone calls with the ID option enabled try agent ID, then user ID, then channel name;
		// all other calls try the configured field, then channel name.
		return callType == "PHONE" && useIdForPhone
			? ["metadata.agent_id", "metadata.user_id", "metadata.channelname"]
			: [fromConfig, "metadata.channelname"];
	}

	private static bool IsNetworkShare(string path)
	{
		// For example, "\\server\share" counts as a share, while "C:\archive" and "/mnt/archive"
		// do not.
		return path.StartsWith("\\");
	}

	// Data item class for Eventide Archive CSV mapping
	private class EventideArchiveDataItem {
		/// <summary>
		/// Each property is mapped by its CSV header name through CsvHelper's Name attribute.
		/// </summary>
		[Name("metadata.agent_id")]
		public string? AgentId { get; set; }
		
		[Name("metadata.guid")]
		public string? CallGuid { get; set; }
		
		[Name("metadata.calltype")]
		public string? CallType { get; set; }
		
		/// <summary>
		/// Read as milliseconds since the Unix epoch; ProcessFilePair converts it with
		/// FromUnixTimeMilliseconds.
		/// </summary>
		[Name("ContactStartTimeMs")]
		public long StartTimeTimestamp { get; set; }
		
		/// <summary>
		/// Read as seconds, since ProcessFilePair adds it with AddSeconds to get the hangup time.
		/// </summary>
		[Name("metadata.duration")]
		public long Duration { get; set; }
		
		[Name("metadata.channelname")]
		public string? ChannelName { get; set; }

		[Name("metadata.receiver")]
		public string? Receiver { get; set; }
		
		[Name("metadata.user_id")]
		public string? UserId { get; set; }
	}
}
