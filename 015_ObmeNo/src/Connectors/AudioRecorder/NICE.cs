using Microsoft.EntityFrameworkCore;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using CsvHelper.TypeConversion;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using MimeMapping;
using Quartz;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ObmeNo.Connectors.AudioRecorder;

[ObmeNo.Core.ConnectorVariable("nice.directory", false, typeof(string), "Directory*")]
[ObmeNo.Core.ConnectorVariable("integrated_security", false, typeof(bool), "Use integrated security (gMSA)")]
[ObmeNo.Core.ConnectorVariable("nice.username", false, typeof(string), "Username (when not using integrated security)")]
[ObmeNo.Core.ConnectorVariable("nice.password", true, typeof(string), "Password (when not using integrated security)")]

[ObmeNo.Core.ConnectorVariable("calltaker.positions", false, typeof(string), "Call Taker Positions", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("calltaker.excluded_positions", false, typeof(string), "Excluded Call Taker Positions", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("timeoffset.minutes", false, typeof(string), "Voice Logger Time Offset (Minutes, can be positive or negative)", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("timeoffset.seconds", false, typeof(string), "Voice Logger Time Offset (Seconds, can be positive or negative)", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("position.field", false, typeof(string), "Position field (CHNNA0)", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("position.field.vox", false, typeof(string), "Position field for non-CDR (VOX) records (defaults to Position field)", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("position.field.merge", false, typeof(bool), "Merge two fields for channel name", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("position.field.secondary", false, typeof(string), "Secondary position field (joined onto the Position field)", Scope = VariableScope.Both)]
[ObmeNo.Core.VisibleIf("position.field.secondary", "position.field.merge", "true")]
[ObmeNo.Core.ConnectorVariable("position.field.delimiter", false, typeof(string), "Delimiter between merged position fields (default \" - \")", Scope = VariableScope.Both)]
[ObmeNo.Core.VisibleIf("position.field.delimiter", "position.field.merge", "true")]
[ObmeNo.Core.ConnectorVariable("position.field.unknown_fallback", false, typeof(string), "Fallback position field when the position is %UUNKNOWN%", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("cdr_records_by_CVSC04", false, typeof(bool), "CDR Records: Match by column \"CVSC04\"", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("cdr_records_by_channel", false, typeof(bool), "CDR Records: Match by channel and start time", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("cdr_records_standalone_vox", false, typeof(bool), "CDR Records: Process unmatched VOX records on their own", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("cdr_detection_by_location", false, typeof(bool), "CDR Records: Detect by file location prefix instead of record type (CVSTYP)", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("csv.hours_back", false, typeof(string), "CSV last modified time back (hours, default: 6)", DefaultValue = "6", Scope = VariableScope.Both)]

[ObmeNo.Core.ConnectorVariable("time_back", false, typeof(string), "Time: Time before now to query (d.hh:mm, default 2.00:00 = 2 days)", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("time_fixed", false, typeof(bool), "Time: Query over a fixed time interval instead of time before now", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("time_begin", false, typeof(string), "Time: Beginning of fixed interval", Scope = VariableScope.Both)]
[ObmeNo.Core.ConnectorVariable("time_end", false, typeof(string), "Time: End of fixed interval", Scope = VariableScope.Both)]
[ObmeNo.Core.Connector("1.3.0", "NICE")]
[DisallowConcurrentExecution]
	public class NICE : AudioRecorderJob
	{
		static readonly TimeSpan _cdrChannelThreshold = new TimeSpan(0, 0, 5);
		static readonly TimeSpan DefaultTimeBack = new TimeSpan(2,0,0,0);
		public const int DefaultRecentCsvLookbackHours = 6;
		private delegate Dictionary<NICEDataItem, NICEDataItem?> MatchCdrToVoxFn(List<NICEDataItem> dataItems);
		// Process-lifetime guard so the fallback-column diagnostic is logged once per
		// (connector, field) instead of once per CSV file. Cleared on restart.
		private static readonly ConcurrentDictionary<(int ConnectorId, string Field), byte> _fallbackHeaderWarned = new();
		// Settings key for the dedicated VOX-row position field. Optional: when unset (the
		// default) every row falls back to the single configured "Position field".
		internal const string VoxPositionFieldKey = "position.field.vox";
		// Placeholder NICE writes when no position is recorded. Replaced from the
		// fallback column when one is configured and resolvable; see SubstituteUnknownPosition.
		private const string UnknownPositionPlaceholder = "%UUNKNOWN%";
		private bool _cdrDetectionByLocation = false;
		// Settings keys for the optional secondary position field. The merge is opt-in via a
		// checkbox that reveals the secondary field; when it is off (or the field is blank)
		// resolution behaves exactly as the single "Position field".
		internal const string MergePositionFieldsKey = "position.field.merge";
		internal const string SecondaryPositionFieldKey = "position.field.secondary";
		internal const string PositionFieldDelimiterKey = "position.field.delimiter";
		// Separator used to join the primary and secondary position values when "Merge two fields
		// for channel name" is selected. Used only when no explicit delimiter is configured.
		internal const string DefaultPositionFieldDelimiter = " - ";
		// Settings key for the fallback field substituted when the position resolves to the
		// %UUNKNOWN% placeholder. Optional: when unset the position is left as the placeholder.
		internal const string UnknownPositionFallbackFieldKey = "position.field.unknown_fallback";
		// Per-file cap on individually logged skipped rows, so a broken file skipping many
		// rows does not warn-log thousands of lines every run.
		internal const int MaxRowWarningsPerFile = 10;

		public NICE(IHttpClientFactory httpClientFactory, Func<AppDBContext> dbContextFactory, AppConnectService appConnectService, Serilog.ILogger logger)
			: base(httpClientFactory, dbContextFactory, appConnectService, logger)
		{

		}

		public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
		{
			ConnectorRunResults results = new ConnectorRunResults();

			context.MergedJobDataMap.TryGetString("nice.directory", out var niceDirectory);
			context.MergedJobDataMap.TryGetString("calltaker.positions", out var callTakerPositions);
			context.MergedJobDataMap.TryGetString("calltaker.excluded_positions", out var excludedCallTakerPositions);

			// GetString may return null for a missing key, and the null-coalescing then falls back
			// to CHNNA0. A key that is present but blank stays empty, so every row then resolves
			// through CHNNA0's own fallback path.
			var positionField = context.MergedJobDataMap.GetString("position.field")?.Trim() ?? "CHNNA0";
			var positionSettings = ResolvePositionFieldSettings(context, positionField, Logger);
			var timeOffsetMinutesString = context.MergedJobDataMap.GetString("timeoffset.minutes");
			var timeOffsetSecondsString = context.MergedJobDataMap.GetString("timeoffset.seconds");

			int timeOffsetMinutes = 0;
			int timeOffsetSeconds = 0;
			var cdrRecordsStandaloneVox = QuartzUtils.IsConnectorParameterTrue(context, "cdr_records_standalone_vox");
			// This is stored on the instance because IsCdr reads it from the matcher delegates.
			// DisallowConcurrentExecution keeps concurrent runs of this job from overwriting it.
			_cdrDetectionByLocation = QuartzUtils.IsConnectorParameterTrue(context, "cdr_detection_by_location");

			MatchCdrToVoxFn matchCdrToVox;
			string matchStrategy;
			if (QuartzUtils.IsConnectorParameterTrue(context, "cdr_records_by_CVSC04"))
			{
				matchCdrToVox = MatchCdrToVoxByCVSC04;
				matchStrategy = "CVSC04";
			}
			else if (QuartzUtils.IsConnectorParameterTrue(context, "cdr_records_by_channel"))
			{
				matchCdrToVox = MatchCdrToVoxByChannel;
				matchStrategy = "Channel";
			}
			else
			{
				matchCdrToVox = DiscardCdr;
				// With DiscardCdr no VOX row can match. Forcing standalone processing keeps every
				// file from producing zero uploads.
				cdrRecordsStandaloneVox = true;
				matchStrategy = "DiscardCdr";
			}

			// CSV pre-read window; the resolved value is logged on every run so an operator
			// can confirm what is in effect.
			var recentCsvLookbackHours = ResolveRecentCsvLookbackHours(context, Logger);

			Logger.Information(
				"NICE connector config: directory={Directory}, matchStrategy={MatchStrategy}, processUnmatchedVox={ProcessUnmatched}, cdrDetectionByLocation={CdrByLocation}, recentCsvLookbackHours={RecentCsvLookbackHours}, positionField={PositionField}, voxPositionField={VoxPositionField}, mergePositionFields={MergePositionFields}, secondaryPositionField={SecondaryPositionField}, positionFieldDelimiter={PositionFieldDelimiter}, unknownPositionFallbackField={UnknownPositionFallbackField}",
				niceDirectory, matchStrategy, cdrRecordsStandaloneVox, _cdrDetectionByLocation, recentCsvLookbackHours,
				positionSettings.PositionField, positionSettings.VoxPositionField, positionSettings.MergeFields, positionSettings.SecondaryPositionField,
				positionSettings.Delimiter, positionSettings.UnknownPositionFallbackField);

			if (!string.IsNullOrEmpty(timeOffsetMinutesString) && !int.TryParse(timeOffsetMinutesString, out timeOffsetMinutes))
			{
				Logger.Warning("Failed to parse time offset minutes value: {TimeOffsetMinutes}", timeOffsetMinutesString);
				// The out parameter may hold a partial value after a failed parse, so it is reset
				// to zero. The same applies to the seconds below.
				timeOffsetMinutes = 0;
			}

			if (!string.IsNullOrEmpty(timeOffsetSecondsString) && !int.TryParse(timeOffsetSecondsString, out timeOffsetSeconds))
			{
				Logger.Warning("Failed to parse time offset seconds value: {TimeOffsetSeconds}", timeOffsetSecondsString);
				timeOffsetSeconds = 0;
			}

			// Minutes and seconds are added together, and the signs may differ. For example, 2 and
			// -30 give an offset of +1:30.
			var timeOffset = new TimeSpan(0, timeOffsetMinutes, timeOffsetSeconds);
			Logger.Debug("Using time offset of {TimeOffset} ({Minutes} minutes, {Seconds} seconds)", timeOffset, timeOffsetMinutes, timeOffsetSeconds);

			// Calculate end of time span to collect data for
			DateTimeOffset timeEnd;
			DateTimeOffset timeBegin;
				
			var timeInterval = Utils.CalculateTimeInterval(
				QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"),
				QuartzUtils.TrimmedParam(context, "time_back"),
				DefaultTimeBack,
				QuartzUtils.TrimmedParam(context, "time_begin"),
				QuartzUtils.TrimmedParam(context, "time_end"),
				Logger);
			// A null interval means the time settings could not be resolved, so the run ends with
			// no results.
			if (timeInterval != null)
				(timeBegin, timeEnd) = timeInterval.Value;
			else
				return results;

			if (string.IsNullOrEmpty(niceDirectory))
			{
				Logger.Error("nice.directory configuration variable is not set");
				return results;
			}

			// Connect to the shared folder (when needed) immediately before reading and
			// release the connection afterwards.
			var connection = DirectoryAuthenticationUtils.MaybeConnect(
				Logger,
				niceDirectory,
				QuartzUtils.IsConnectorParameterTrue(context, "integrated_security"),
				QuartzUtils.TrimmedParam(context, "nice.username"),
				QuartzUtils.TrimmedParam(context, "nice.password"));
			try
			{
				await DoProcess(
					results,
					niceDirectory,
					callTakerPositions ?? string.Empty,
					excludedCallTakerPositions ?? string.Empty,
					positionSettings,
					timeOffset,
					matchCdrToVox,
					cdrRecordsStandaloneVox,
					matchStrategy,
					timeBegin,
					timeEnd,
					recentCsvLookbackHours);
			}
			finally
			{
				// The share connection is released even if processing throws.
				connection?.Dispose();
			}

			return results;
		}

		private async Task DoProcess(
			ConnectorRunResults result,
			string niceDirectory,
			string callTakerPositions,
			string excludedCallTakerPositions,
			PositionFieldSettings positionSettings,
			TimeSpan timeOffset,
			MatchCdrToVoxFn matchCdrToVoxFn,
			bool processUnmatchedRecords,
			string matchStrategy,
			DateTimeOffset timeBegin,
			DateTimeOffset timeEnd,
			int recentCsvLookbackHours)
		{
			if (!Directory.Exists(niceDirectory))
			{
				Logger.Error("NICE root directory not found: {NICEDirectory}", niceDirectory);
				return;
			}

			// Only subfolders named yyyy-MM-dd are considered, and they are selected by the
			// folder's last write time, not by the date in the name. Both bounds are inclusive.
			// GetLastWriteTime returns local time, which is converted implicitly before the
			// comparison with DateTimeOffset.
			var archivalDirectories = Directory.GetDirectories(niceDirectory)
				.Where(dir => {
					var lastWrite = Directory.GetLastWriteTime(dir);
					return Regex.IsMatch(Path.GetFileName(dir), @"^\d{4}-\d{2}-\d{2}$") &&
						(timeBegin <= lastWrite && lastWrite <= timeEnd);
				}).ToArray();

			await Process(result, archivalDirectories, callTakerPositions, excludedCallTakerPositions, positionSettings, timeOffset, matchCdrToVoxFn, processUnmatchedRecords, matchStrategy, recentCsvLookbackHours);
		}

		private async Task Process(
			ConnectorRunResults results,
			string[] archivalDirectories,
			string callTakerPositions,
			string excludedCallTakerPositions,
			PositionFieldSettings positionSettings,
			TimeSpan timeOffset,
			MatchCdrToVoxFn matchCdrToVoxFn,
			bool processUnmatchedRecords,
			string matchStrategy,
			int recentCsvLookbackHours)
		{
			if (Configuration == null)
			{
				Logger.Error("Invalid connector configuration");
				return;
			}

			Logger.Information("Processing {DirectoryCount} archival directories: {Directories}", archivalDirectories.Length, string.Join(", ", archivalDirectories));

			var callTakerPositionList = (callTakerPositions ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
			var callTakerExcludedPositionList = (excludedCallTakerPositions ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

			Logger.Debug("Position filter: included={IncludedPositions}, excluded={ExcludedPositions}, field={PositionField}",
				callTakerPositionList.Count > 0 ? string.Join(",", callTakerPositionList) : "(all)",
				callTakerExcludedPositionList.Count > 0 ? string.Join(",", callTakerExcludedPositionList) : "(none)",
				positionSettings.PositionField);

			await using var dbContext = DbContextFactory.Invoke();

			var processedOnServer = dbContext.ConnectorItemLogs.AsNoTracking()
				.Where(x => x.ConnectorId == Configuration.Id && x.UploadedAt.HasValue)
				.ToList();

			var processedIds = processedOnServer.Select(x => x.Key).ToList();

			Logger.Debug("Found {ProcessedCount} previously processed records in item log", processedIds.Count);

			// Aggregate counters for connector-run summary: lets operators spot mass-skip
			// conditions (e.g. position filter mismatch) from a single line instead of
			// digging per-file debug logs.
			int totalRecordsProcessed = 0;
			int totalRecordsSkipped = 0;
			int totalRecordsFailed = 0;

			foreach (var archivalDirectory in archivalDirectories)
			{
				// Capture the cutoff once per directory so the per-file filter is unambiguous.
				var recentCsvCutoff = RecentCsvCutoff(DateTime.Now, recentCsvLookbackHours);

				var allCsvFiles = Directory.GetFiles(archivalDirectory, "*.csv");
				var dataFiles = allCsvFiles
					.Where(file => File.GetLastWriteTime(file) >= recentCsvCutoff)
					.ToArray();

				// Log so operators can see why older CSVs are not picked up.
				Logger.Information(
					"Directory {Directory}: found {TotalCsvFiles} CSV files, {RecentCsvFiles} modified within last {LookbackHours} hours",
					Path.GetFileName(archivalDirectory),
					allCsvFiles.Length,
					dataFiles.Length,
					recentCsvLookbackHours);

				if (!dataFiles.Any())
				{
					continue;
				}

				foreach (var dataFile in dataFiles)
				{
					// FileShare.ReadWrite lets the file be read while the voice logger may still
					// be writing it.
					await using var fileStream = File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					using var reader = new StreamReader(fileStream);

					// Any exception while reading the data skips the file.
					List<NICEDataItem>? dataItems;
					string? missingSecondaryColumn;
					PositionHeaderAvailability headerAvailability;
					CsvRowDiagnostics rowDiagnostics;
					try
					{
						if (!TryReadDataItems(reader, positionSettings, out dataItems, out missingSecondaryColumn, out headerAvailability, out rowDiagnostics, Logger, dataFile, Configuration.Id))
						{
							// The merge is enabled but this file has no secondary column, so
							// every position would be the primary value alone. Fail the file
							// rather than upload the wrong names.
							Logger.Error(
								"Skipping {FileName}: channel-name merge is enabled but the configured secondary position column {SecondaryPositionField} is absent from this CSV's header, so every position in the file would be uploaded as the primary column alone - the colliding value the merge exists to disambiguate. NICE column names are case-sensitive.",
								dataFile, missingSecondaryColumn);
							continue;
						}
						Logger.Debug("Found {Records} data items in {DataFile}.", dataItems.Count, dataFile);
					}
					catch (Exception e)
					{
						Logger.Error(e, "Could not parse {FileName}", dataFile);
						continue;
					}

					var dataItemsFromCsv = dataItems.Count;
					// Rows with a blank Id are dropped together with already-uploaded ones. The
					// Ids come from every successful upload logged for this connector on any
					// earlier run.
					dataItems = dataItems
						.Where(x => !String.IsNullOrWhiteSpace(x.Id) && !processedIds.Contains(x.Id))
						.ToList();

					Logger.Debug("File {DataFile}: {PreFilterCount} total records, {PostFilterCount} after dedup filter ({SkippedCount} already processed or missing ID)",
						Path.GetFileName(dataFile), dataItemsFromCsv, dataItems.Count, dataItemsFromCsv - dataItems.Count);

					// The matcher receives the deduplicated list. A CDR row already uploaded under
					// its own Id therefore cannot pair with a VOX row in this run.
					var matchResults = matchCdrToVoxFn(dataItems);
					int voxCount = matchResults.Count;
					int matchedCount = matchResults.Count(kv => kv.Value != null);
					int unmatchedCount = matchResults.Count(kv => kv.Value == null);

					Logger.Debug("File {DataFile}: CDR/VOX matching produced {VoxCount} VOX records ({MatchedCount} matched with CDR, {UnmatchedCount} unmatched)",
						Path.GetFileName(dataFile), voxCount, matchedCount, unmatchedCount);

					// Diagnostic: detect potential issues with CDR/VOX matching
					if (!_cdrDetectionByLocation && matchedCount == 0 && voxCount > 0 && matchStrategy != "DiscardCdr")
					{
						Logger.Warning("File {DataFile}: No CDR records detected via RecordType (CVSTYP). " +
							"If the CSV lacks a CVSTYP column, consider enabling cdr_detection_by_location. " +
							"Total records: {TotalCount}", Path.GetFileName(dataFile), voxCount);
					}

					if (processUnmatchedRecords)
					{
						// Unmatched VOX rows are kept as themselves, and matched ones become the
						// merged CDR.
						dataItems = matchResults
							.Select(kv => MergeCdrAndVox(kv.Value, kv.Key))
							.Where(x => x != null)
							.Select(x => x!)
							.ToList();
					}
					else
					{
						// Only VOX rows that have a CDR are uploaded here. Without this flag,
						// unmatched VOX audio is never sent.
						dataItems = matchResults
							.Where(kv => kv.Value != null)
							.Select(kv => MergeCdrAndVox(kv.Value, kv.Key))
							.Where(x => x != null)
							.Select(x => x!)
							.ToList();
					}

					Logger.Debug("File {DataFile}: {MergedCount} records after merge (processUnmatchedRecords={ProcessUnmatched})",
						Path.GetFileName(dataFile), dataItems.Count, processUnmatchedRecords);

					int fileProcessed = 0;
					int fileSkippedPosition = 0;
					int fileSkippedMissingColumn = 0;
					int fileSkippedNoFile = 0;
					int fileFailed = 0;

					foreach (var dataItem in dataItems)
					{
						try
						{
							// A row can only resolve its position from a column that exists,
							// so skip the row rather than resolve it from a column this file lacks.
							if (!headerAvailability.CanResolvePosition(dataItem.FromCdrRow))
							{
								Logger.Verbose("Skipping call {CallId}: the configured {RowType} position column is absent from this CSV's header",
									dataItem.Id, dataItem.FromCdrRow ? "CDR" : "VOX");
								fileSkippedMissingColumn++;
								continue;
							}

							var position = ResolvePositionFor(dataItem, positionSettings);

							// An empty include list matches every position. Both lists use
							// case-insensitive substring matching, so "Pos1" also matches "Pos10".
							var callTakerMatch = callTakerPositionList.Count == 0 || callTakerPositionList.Any(s => position.Contains(s, StringComparison.OrdinalIgnoreCase));
							var callTakerExcludedMatch = callTakerExcludedPositionList.Any(s => position.Contains(s, StringComparison.OrdinalIgnoreCase));

							// A blank position is never uploaded, even when no filter is
							// configured.
							if (!String.IsNullOrWhiteSpace(position) && callTakerMatch && !callTakerExcludedMatch)
							{
								var callTakerChannelNum = 0;

								var cfsAudioInfo = new CFSAudioInfo()
								{
									CallId = dataItem.Id,
									AniCallerNumber = ParseCallerNumber(dataItem.Number),
									Position = position,
									CallTakerChannelNum = callTakerChannelNum,
									CallReceivedAt = ApplyTimeOffset(dataItem.CallPickupTime, timeOffset),
									CallPickupTime = ApplyTimeOffset(dataItem.CallPickupTime, timeOffset),
									CallHangupTime = ApplyTimeOffset(dataItem.CallHangupTime, timeOffset),
									CallSource = dataItem.CVSC84,
									RingToPickupMs = ParseRingToPickupMs(dataItem.CVSC80)
								};

								if (dataItem.Location == null)
								{
									Logger.Verbose("No file location for call {Id} from {Number}", dataItem.Id, dataItem.Number);
									fileSkippedNoFile++;
									continue;
								}
								var fileName = Path.Combine(archivalDirectory, dataItem.Location);
								if (!File.Exists(fileName))
								{
									Logger.Verbose("File not found for call {Id} from {Number}: {File}", dataItem.Id, dataItem.Number, fileName);
									fileSkippedNoFile++;
									continue;
								}

								Logger.Verbose("Uploading call {Id} from {Number}, position {Position}: {File}", dataItem.Id, dataItem.Number, position, fileName);

								var contentType = MimeUtility.GetMimeMapping(fileName);

								await this.UploadAudioFile(cfsAudioInfo, fileName, contentType);

								// Only uploads that succeed are recorded. A row that throws is
								// counted as failed and stays eligible for the next run.
								results.ProcessedRecords.Add(new ConnectorProcessedRecord()
								{
									Id = dataItem.Id,
									ProcessedAt = DateTime.Now,
									Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
								});

								fileProcessed++;
							}
							else
							{
								Logger.Verbose("Skipping call {CallId}, position {Position} does not match filter", dataItem.Id, position);
								fileSkippedPosition++;
							}
						}
						catch (Exception e)
						{
							Logger.Error(e, "Failed to process {CallId}: {Location}", dataItem.Id, dataItem.Location);
							fileFailed++;
						}
					}

					Logger.Information(
						"File {DataFile}: processed={Processed}, skipped_position={SkippedPosition}, skipped_missing_column={SkippedMissingColumn}, skipped_no_file={SkippedNoFile}, skipped_parse_error={SkippedParseError}, field_count_mismatch={FieldCountMismatch}, failed={Failed}",
						Path.GetFileName(dataFile), fileProcessed, fileSkippedPosition, fileSkippedMissingColumn, fileSkippedNoFile, rowDiagnostics.SkippedRows, rowDiagnostics.FieldCountMismatchRows, fileFailed);

					totalRecordsProcessed += fileProcessed;
					// Skipped parse rows are counted as skipped, while field-count mismatches are
					// not, because those rows were still loaded.
					totalRecordsSkipped += fileSkippedPosition + fileSkippedMissingColumn + fileSkippedNoFile + rowDiagnostics.SkippedRows;
					totalRecordsFailed += fileFailed;
				}
			}

			Logger.Information(
				"NICE connector run complete: {TotalProcessed} processed, {TotalSkipped} skipped, {TotalFailed} failed across {DirectoryCount} directories",
				totalRecordsProcessed, totalRecordsSkipped, totalRecordsFailed, archivalDirectories.Length);
		}

		internal static string ResolveVoxPositionField(IJobExecutionContext context, string positionField)
		{
			context.MergedJobDataMap.TryGetString(VoxPositionFieldKey, out var configured);
			return CoalesceVoxPositionField(configured, positionField);
		}

		// Pure decision so it can be unit-tested without a Quartz job context: an unset or
		// blank VOX-row field falls back to the single configured Position field.
		internal static string CoalesceVoxPositionField(string? configuredVoxField, string positionField)
		{
			var trimmed = configuredVoxField?.Trim();
			return string.IsNullOrEmpty(trimmed) ? positionField : trimmed;
		}

		// Pure decision so it can be unit-tested without a Quartz job context: CDR rows use
		// the configured primary position field, every other (VOX) row uses the VOX field.
		internal static string SelectPositionField(bool fromCdrRow, string positionField, string voxPositionField)
		{
			return fromCdrRow ? positionField : voxPositionField;
		}

		// Resolves the merge-related settings from the connector configuration. The merge
		// is opt-in: when MergePositionFieldsKey is false or the secondary field is blank the
		// result is a plain single-field resolution. A blank delimiter falls back to the
		// default separator.
		internal static PositionFieldSettings ResolvePositionFieldSettings(IJobExecutionContext context, string positionField, Serilog.ILogger? logger = null)
		{
			context.MergedJobDataMap.TryGetString(SecondaryPositionFieldKey, out var secondaryPositionField);
			context.MergedJobDataMap.TryGetString(PositionFieldDelimiterKey, out var delimiter);
			context.MergedJobDataMap.TryGetString(UnknownPositionFallbackFieldKey, out var unknownPositionFallbackField);

			var mergeFields = QuartzUtils.IsConnectorParameterTrue(context, MergePositionFieldsKey);
			var secondary = secondaryPositionField?.Trim() ?? string.Empty;
			var fallback = unknownPositionFallbackField?.Trim() ?? string.Empty;
			var voxPositionField = ResolveVoxPositionField(context, positionField);

			// Merge switched on without a secondary field is a misconfiguration: the merge
			// helpers treat an empty secondary as "no merge", so it would silently behave like
			// a plain single-field resolution. Warn so the operator sees why.
			if (mergeFields && secondary.Length == 0)
			{
				logger?.Warning(
					"Channel-name merge is enabled but no secondary position field is configured; positions will use the primary field only.");
			}
			else if (mergeFields && !IsRecognizedPositionColumn(secondary))
			{
				logger?.Warning(
					"Secondary position field {SecondaryPositionField} is not a recognized NICE column (names are case-sensitive); positions will use the primary field only.",
					secondary);
			}

			// A fallback name the resolver does not know can never supply a value.
			if (fallback.Length > 0 && !IsRecognizedPositionColumn(fallback))
			{
				logger?.Warning(
					"Unknown-position fallback field {UnknownPositionFallbackField} is not a recognized NICE column (names are case-sensitive); %UUNKNOWN% positions will fall back to CVSPHN.",
					fallback);
			}
			else if (fallback.Length > 0 && mergeFields && fallback == secondary)
			{
				logger?.Warning(
					"Unknown-position fallback field {UnknownPositionFallbackField} is also the secondary position field; a %UUNKNOWN% primary cannot be replaced from it; those positions will fall back to CVSPHN.",
					fallback);
			}
			else if (fallback.Length > 0 && (fallback == positionField || fallback == voxPositionField))
			{
				// The fallback is its own row type's primary: for a CDR row that is
				// the Position field, for a VOX row it is the VOX position field (which
				// falls back to the Position field when no VOX field is configured).
				var rowTypes = fallback == positionField && fallback == voxPositionField
					? "CDR and VOX"
					: fallback == positionField ? "CDR" : "VOX";
				logger?.Warning(
					"Unknown-position fallback field {UnknownPositionFallbackField} is also the {RowTypes} position field, so it cannot replace %UUNKNOWN% in {RowTypes} rows or in a merged secondary; those positions will fall back to CVSPHN.",
					fallback, rowTypes);
			}

			return new PositionFieldSettings(
				positionField,
				voxPositionField,
				MergeFields: mergeFields,
				SecondaryPositionField: secondary,
				Delimiter: CoalescePositionFieldDelimiter(delimiter),
				UnknownPositionFallbackField: fallback);
		}

		// Pure decision so it can be unit-tested without a Quartz job context: a blank
		// configured delimiter falls back to the default " - " separator.
		internal static string CoalescePositionFieldDelimiter(string? configuredDelimiter)
		{
			return string.IsNullOrEmpty(configuredDelimiter) ? DefaultPositionFieldDelimiter : configuredDelimiter;
		}

		// Returns true when the column name is known, even if its value in this row is empty.
		private static bool TryGetColumnValue(NICEDataItem item, string positionField, out string? value)
		{
			switch (positionField)
			{
				case "CHNKEY": value = item.CHNKEY; return true;
				case "CHNNA0": value = item.Channel0; return true;
				case "CHNNA1": value = item.Channel1; return true;
				case "CVSCNA": value = item.CVSCNA; return true;
				case "CVSPHN": value = item.CVSPHN; return true;
				case "USRFNM": value = item.USRFNM; return true;
				case "USRHND": value = item.USRHND; return true;
				case "CVSC18": value = item.CVSC18; return true;
				case "CVSC06": value = item.CVSC06; return true;
				case "CVSC07": value = item.CVSC07; return true;
				case "CVSC10": value = item.CVSC10; return true;
				case "CVSCID": value = item.CVSCID; return true;
				case "CVSUSR": value = item.CVSUSR; return true;
				case "CVSC02": value = item.CVSC02; return true;
				case "CVSC45": value = item.CVSC45; return true;
				case "CVSC43": value = item.CVSC43; return true;
				case "CVSC20": value = item.CVSC20; return true;
				case "GENHCN": value = item.GENHCN; return true;
				case "CVSC79": value = item.CVSC79; return true;
				default: value = null; return false;
			}
		}

		// Whether a configured position column name resolves to an actual column. Only the
		// column names TryGetColumnValue handles count, compared case-sensitively. Takes the
		// item rather than a copy of the name table so there is one table.
		internal static bool IsRecognizedPositionColumn(string positionField)
		{
			// An empty item is enough because only the switch on the name decides the result.
			// Adding a column to TryGetColumnValue therefore also makes it a recognised setting.
			return TryGetColumnValue(new NICEDataItem(), positionField, out _);
		}

		// True when the resolved position is NICE's %UUNKNOWN% placeholder, compared
		// trimmed and case-insensitively.
		private static bool IsUnknownPositionPlaceholder(string? value)
		{
			return value != null
				&& string.Equals(value.Trim(), UnknownPositionPlaceholder, StringComparison.OrdinalIgnoreCase);
		}

		// Resolves an UNKNOWN position value (%UUNKNOWN%) from the configured fallback
		// field. Only UNKNOWN values are eligible: real values are never replaced. When the
		// fallback column is blank or itself UNKNOWN, the value becomes null and
		// 'unresolved' is set; the caller decides what an unresolvable position means.
		private static string? SubstituteUnknownPosition(NICEDataItem item, string? value, string unknownFallbackField, out bool unresolved)
		{
			unresolved = false;
			// Only the exact placeholder, trimmed and compared case-insensitively, is replaced. An
			// empty fallback field keeps the placeholder as the position.
			if (unknownFallbackField.Length == 0 || !IsUnknownPositionPlaceholder(value))
			{
				return value;
			}

			TryGetColumnValue(item, unknownFallbackField, out var fallback);
			// When the fallback column holds the placeholder too, nothing is substituted.
			// Returning null makes both resolvers fall through to CVSPHN.
			unresolved = string.IsNullOrWhiteSpace(fallback) || IsUnknownPositionPlaceholder(fallback);
			return unresolved ? null : fallback;
		}

		internal static string ResolvePosition(NICEDataItem item, string positionField, string unknownFallbackField = "")
		{
			// An unrecognised field name silently reads CHNNA0. A value that stays blank or
			// unresolved after substitution falls back to CVSPHN, and then to an empty string.
			var position = TryGetColumnValue(item, positionField, out var value) ? value : item.Channel0;
			position = SubstituteUnknownPosition(item, position, unknownFallbackField, out _);
			if (string.IsNullOrWhiteSpace(position))
			{
				position = item.CVSPHN ?? string.Empty;
			}
			return position;
		}

		// Merges the primary and secondary position values into a single position, joined
		// with the delimiter. Blank parts are dropped rather than left dangling. When either
		// part is an unresolvable %UUNKNOWN%, or nothing is left to join, CVSPHN is used.
		internal static string ResolveMergedPosition(NICEDataItem item, string positionField, string secondaryPositionField, string delimiter, string unknownFallbackField = "")
		{
			var primary = TryGetColumnValue(item, positionField, out var primaryValue) ? primaryValue : item.Channel0;
			TryGetColumnValue(item, secondaryPositionField, out var secondaryValue);

			// The column the primary part was actually read from.
			var resolvedPositionField = IsRecognizedPositionColumn(positionField) ? positionField : "CHNNA0";

			// Placeholder resolution per part. When a part's placeholder would be replaced
			// from the other part's own column, that part counts as unresolved too.
			bool primaryPlaceholder = unknownFallbackField.Length > 0 && IsUnknownPositionPlaceholder(primary);
			bool secondaryPlaceholder = unknownFallbackField.Length > 0 && IsUnknownPositionPlaceholder(secondaryValue);
			primary = SubstituteUnknownPosition(item, primary, unknownFallbackField, out bool primaryUnresolved);
			secondaryValue = SubstituteUnknownPosition(item, secondaryValue, unknownFallbackField, out bool secondaryUnresolved);
			// A primary placeholder whose fallback is the secondary column would be filled with
			// the secondary value, which would then be joined to itself. Treating it as unresolved
			// sends the row to CVSPHN instead.
			primaryUnresolved |= primaryPlaceholder && unknownFallbackField == secondaryPositionField;
			// This is the mirror case. It compares against the column the primary was actually
			// read from, which is CHNNA0 when the configured name is not recognised.
			secondaryUnresolved |= secondaryPlaceholder && unknownFallbackField == resolvedPositionField;
			if (primaryUnresolved || secondaryUnresolved)
			{
				return item.CVSPHN ?? string.Empty;
			}

			var merged = string.Join(delimiter,
				new[] { primary, secondaryValue }
					.Where(part => !string.IsNullOrWhiteSpace(part))
					.Select(part => part!.Trim()));

			// Both fields are blank: fall back to CVSPHN as the non-merged path does.
			if (string.IsNullOrWhiteSpace(merged))
			{
				merged = item.CVSPHN ?? string.Empty;
			}

			return merged;
		}

		internal static string ResolvePositionFor(NICEDataItem item, PositionFieldSettings settings)
		{
			var positionField = SelectPositionField(item.FromCdrRow, settings.PositionField, settings.VoxPositionField);
			return !IsMergeActive(settings)
				? ResolvePosition(item, positionField, settings.UnknownPositionFallbackField)
				: ResolveMergedPosition(item, positionField, settings.SecondaryPositionField, settings.Delimiter, settings.UnknownPositionFallbackField);
		}

		internal static bool IsMergeActive(PositionFieldSettings settings)
		{
			return settings.MergeFields && settings.SecondaryPositionField.Length > 0;
		}

		// Reads a NICE CSV and maps its rows. A row that fails type conversion or carries
		// broken quoting is skipped and counted rather than ending the read, so one damaged
		// line no longer costs every call logged after it.
		internal static bool TryReadDataItems(
			TextReader reader,
			PositionFieldSettings settings,
			out List<NICEDataItem> dataItems,
			out string? missingSecondaryColumn,
			out PositionHeaderAvailability headerAvailability,
			out CsvRowDiagnostics rowDiagnostics,
			Serilog.ILogger? logger = null,
			string? fileName = null,
			int? connectorId = null)
		{
			// Lines covered by skipped rows, and how many skipped rows spanned several lines.
			int skippedLines = 0;
			int multiLineSkips = 0;
			// Skipped rows, warning-logged individually up to MaxRowWarningsPerFile.
			int skippedRows = 0;
			dataItems = new List<NICEDataItem>();
			rowDiagnostics = default;
			missingSecondaryColumn = null;
			var merging = IsMergeActive(settings);
			// The starting availability stands for files that end before any header. Without merge
			// both flags are true and rows are never skipped for a missing column. With merge both
			// flags are false, though an empty file returns no rows anyway.
			headerAvailability = new PositionHeaderAvailability(merging, !merging, !merging);
			// The value -1 means no bad quoting has been seen. BadDataFound only records the raw
			// row number; the row is skipped later, when the record loop sees that number.
			int badQuotingLine = -1;

			void SkipRow(IParser? parser, string? unconvertibleColumn)
			{
				int rowStart = parser?.RawRow ?? 0;
				int lineCount = CountLines(parser?.RawRecord);
				// RawRow is the last physical line of the row. Take a row whose RawRow is 12 and
				// which spans 3 lines: it started at line 10, and 10 is what the warning reports.
				int firstLine = rowStart - lineCount + 1;
				skippedLines += lineCount;
				if (lineCount > 1)
				{
					multiLineSkips++;
				}
				skippedRows++;
				// Rows beyond the cap are still counted toward skippedRows and skippedLines. Only
				// their individual warnings are suppressed.
				if (skippedRows > MaxRowWarningsPerFile)
				{
					return;
				}
				if (unconvertibleColumn == null)
				{
					logger?.Warning(
						"Skipping row with broken quoting at line {Line} ({LineCount} lines) in {FileName}",
						firstLine, lineCount, fileName);
				}
				else
				{
					logger?.Warning(
						"Skipping row at line {Line} ({LineCount} lines) in {FileName}: unconvertible value in column {Column}",
						firstLine, lineCount, fileName, unconvertibleColumn);
				}
			}

			var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
			{
				HeaderValidated = null,
				MissingFieldFound = null,
				BadDataFound = args =>
				{
					badQuotingLine = args.Context?.Parser?.RawRow ?? 0;
				},
				ReadingExceptionOccurred = args =>
				{
					// Type-conversion failure (e.g. malformed ring-to-pickup value):
					// skip the row. Anything else ends the read.
					if (args.Exception is not TypeConverterException converterFailure)
					{
						// Returning true rethrows the exception. The catch below then turns it
						// into InvalidDataException, and Process skips the whole file.
						return true;
					}
					SkipRow(converterFailure.Context?.Parser, converterFailure.MemberMapData?.Names.FirstOrDefault() ?? "?");
					// Returning false tells CsvHelper to drop the record and go on with the next
					// row.
					return false;
				}
			};
			using var csv = new CsvReader(reader, csvConfig);
			try
			{
				if (!csv.Read())
				{
					return true;
				}

				csv.ReadHeader();
				var header = csv.HeaderRecord ?? Array.Empty<string>();
				// BadDataFound can fire while the header is being read. The RawRow it records
				// would otherwise never equal a data row, so the header's bad quoting would pass
				// unnoticed.
				if (badQuotingLine != -1)
				{
					// A header row with broken quoting cannot be trusted to name the
					// columns, so the whole file fails.
					throw new InvalidDataException("CSV could not be read: the header row has broken quoting");
				}

				if (merging)
				{
					// A configured secondary column this file does not have would merge a lone
					// primary value. The caller skips the file.
					if (!header.Contains(settings.SecondaryPositionField, StringComparer.Ordinal))
					{
						missingSecondaryColumn = settings.SecondaryPositionField;
						return false;
					}

					// Rows whose primary position column is absent are skipped per row;
					// warn once per missing column.
					headerAvailability = new PositionHeaderAvailability(
						MergeActive: true,
						HasPositionHeader: header.Contains(settings.PositionField, StringComparer.Ordinal),
						HasVoxPositionHeader: header.Contains(settings.VoxPositionField, StringComparer.Ordinal));

					// Distinct prevents a second warning when the VOX field is the same as the
					// Position field.
					foreach (var merged in new[] { settings.PositionField, settings.VoxPositionField }.Distinct(StringComparer.Ordinal))
					{
						if (!header.Contains(merged, StringComparer.Ordinal))
						{
							logger?.Warning(
								"Channel-name merge is enabled but primary position column {PositionField} is absent from this CSV's header; records that resolve their position from it will be skipped rather than uploaded under the secondary column alone.",
								merged);
						}
					}
				}

				// A configured fallback column this file lacks makes every %UUNKNOWN% in it
				// resolve to CVSPHN.
				if (settings.UnknownPositionFallbackField.Length > 0
					&& IsRecognizedPositionColumn(settings.UnknownPositionFallbackField)
					&& !header.Contains(settings.UnknownPositionFallbackField, StringComparer.Ordinal))
				{
					// Once per process per (connector, field): the file is re-read on every
					// run and this is a steady-state misconfiguration.
					if (!connectorId.HasValue || _fallbackHeaderWarned.TryAdd((connectorId.Value, settings.UnknownPositionFallbackField), 0))
					{
						logger?.Warning(
							"Unknown-position fallback column {UnknownPositionFallbackField} is absent from the header of {FileName}; %UUNKNOWN% positions in files without it will fall back to CVSPHN. Logged once until restart.",
							settings.UnknownPositionFallbackField, fileName);
					}
				}

				int mismatchedRows = 0; // data rows whose field count differs from the header's

				foreach (var record in csv.GetRecords<NICEDataItem>())
				{
					var csvRow = csv.Parser.Record;
					// A row flagged by BadDataFound while it was being read is skipped.
					if (badQuotingLine == csv.Parser.RawRow)
					{
						SkipRow(csv.Parser, null);
						continue;
					}

					// Rows whose column count disagrees with the header can shift values into
					// the wrong columns while still converting cleanly; count them.
					if (!string.IsNullOrWhiteSpace(record.Id) && csv.Parser.Count != header.Length)
					{
						mismatchedRows++;
					}

					dataItems.Add(record);
				}

				int loadedRows = dataItems.Count(x => !string.IsNullOrWhiteSpace(x.Id));
				// The error is raised when any skipped row spanned several lines, since broken
				// quoting can swallow the rows that follow it. It is also raised when skipped rows
				// outnumber the rows that loaded.
				if (multiLineSkips > 0 || skippedRows > loadedRows)
				{
					logger?.Error(
						"{FileName}: skipped {SkippedRows} rows covering {SkippedLines} lines, {MultiLineRecords} of them spanning several lines, and loaded {LoadedRows} rows; calls in the skipped lines were not uploaded",
						fileName, skippedRows, skippedLines, multiLineSkips, loadedRows);
				}
				if (mismatchedRows > 0)
				{
					logger?.Warning(
						"{FileName}: {MismatchedRows} rows have a field count different from the header's {HeaderFieldCount} columns",
						fileName, mismatchedRows, header.Length);
				}
				rowDiagnostics = new CsvRowDiagnostics(skippedRows, mismatchedRows);
				return true;
			}
			catch (CsvHelperException e)
			{
				// Anything that ended the read costs the file this run.
				throw new InvalidDataException(
					$"CSV could not be read: {e.GetType().Name} at line {e.Context?.Parser?.RawRow}");
			}
		}

		// Physical lines a parsed row occupied in the file: embedded newlines are counted,
		// a record's own terminating line break is not.
		private static int CountLines(string? rawRecord)
		{
			var content = rawRecord ?? "";
			// The trailing terminator is removed first, so a single-line record counts as 1 rather
			// than 2.
			if (content.EndsWith("\r\n", StringComparison.Ordinal)) content = content[..^2];
			else if (content.EndsWith('\n') || content.EndsWith('\r')) content = content[..^1];
			var lines = 1;
			for (var i = 0; i < content.Length; i++)
			{
				// A lone CR counts as a line break, and so does an LF on its own or the LF of a
				// CRLF. A CRLF pair therefore counts once. For example, "a\r\nb\rc\n" counts 3
				// lines.
				if (content[i] == '\n' || (content[i] == '\r' && (i + 1 == content.Length || content[i + 1] != '\n')))
				{
					lines++;
				}
			}
			return lines;
		}

		/// <summary>
		/// Resolves the CSV pre-read window in hours. Reads <c>csv.hours_back</c> from the
		/// connector variables; a positive integer is used as is, anything else falls back
		/// to <see cref="DefaultRecentCsvLookbackHours"/>.
		/// </summary>
		/// <remarks>
		/// A non-blank value that is not a positive integer is logged as a warning.
		/// Public and static so it can be driven directly without a full Quartz job run.
		/// </remarks>
		public static int ResolveRecentCsvLookbackHours(
			IJobExecutionContext context,
			Serilog.ILogger? logger = null)
		{
			// Zero and negative values fail this test and fall through to the default.
			if (int.TryParse(QuartzUtils.TrimmedParam(context, "csv.hours_back"), out var configured) && configured > 0)
			{
				return configured;
			}

			// A blank or missing value uses the default without a warning. Only a non-blank value
			// that is not a positive integer is logged.
			if (context.MergedJobDataMap.TryGetString("csv.hours_back", out var raw)
				&& !string.IsNullOrWhiteSpace(raw))
			{
				logger?.Warning(
					"Invalid csv.hours_back value '{HoursBackParam}', using default: {DefaultHours}",
					raw,
					DefaultRecentCsvLookbackHours);
			}

			return DefaultRecentCsvLookbackHours;
		}

		// Pure cutoff helper so unit tests can pin the wall-clock reference: CSV files last
		// written before this time are not read.
		public static DateTime RecentCsvCutoff(DateTime now, int recentCsvLookbackHours) =>
			now.AddHours(-recentCsvLookbackHours);

		DateTime? ApplyTimeOffset(DateTime? dateTime, TimeSpan offset)
		{
			return dateTime?.Add(offset);
		}
		/// <summary>
		/// Cleans the caller number for matching.
		/// Returns the 10-digit number directly followed by '@', or null when there is none.
		/// </summary>
		string? ParseCallerNumber(string? callerNumber)
		{
			if (string.IsNullOrEmpty(callerNumber))
			{
				return null;
			}

			// The first ten consecutive digits followed directly by "@" are taken. A number with
			// any other format yields null.
			Regex regex = new Regex(@"(\d{10})@");
			var match = regex.Match(callerNumber);

			if (!match.Success)
				return null;

			return match.Groups[1].Value;
		}

		
		/// <summary>
		/// Parses the NICE CVSC80 field (seconds, decimal) into RingToPickupMs by
		/// multiplying by 1000. Returns null for blank or unparseable values.
		/// </summary>
		private static long? ParseRingToPickupMs(string? cvsc80)
		{
			if (string.IsNullOrWhiteSpace(cvsc80))
			{
				return null;
			}

			if (double.TryParse(cvsc80, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
			{
				// The cast truncates toward zero. For example, 1.2345 seconds becomes 1234 ms.
				// NumberStyles.Any also accepts thousands separators and currency symbols.
				return (long)(seconds * 1000d);
			}

			return null;
		}

		// CDR records are dropped; every other record becomes an unmatched VOX item.
		private Dictionary<NICEDataItem, NICEDataItem?> DiscardCdr(List<NICEDataItem> dataItems)
		{
			var result = new Dictionary<NICEDataItem, NICEDataItem?>();
			foreach (var item in dataItems.Where(x => !IsCdr(x)))
			{
				result.Add(item, null);
			}
			return result;
		}

		private bool IsCdr(NICEDataItem item)
		{
			if (_cdrDetectionByLocation)
			{
				// Location detection treats any row whose file path starts with "CDR",
				// case-insensitively, as a CDR row. It ignores CVSTYP.
				return item.Location?.StartsWith("CDR", StringComparison.OrdinalIgnoreCase) == true;
			}
			return string.Equals(item.RecordType, "CDR", StringComparison.OrdinalIgnoreCase);
		}

		private Dictionary<NICEDataItem, NICEDataItem?> MatchCdrToVoxByCVSC04(List<NICEDataItem> dataItems)
		{
			var cdrList = dataItems.Where(IsCdr).ToList();
			int matchedCdrCount = cdrList.Count;
			// When several CDR rows share a CVSC04 value, the first of them is used for matching.
			var cdrByCvsc04 = cdrList
				.Where(cdr => !String.IsNullOrWhiteSpace(cdr.CVSC04))
				.GroupBy(cdr => cdr.CVSC04!)
				.ToDictionary(g => g.Key, g => g.First());

			var result = dataItems
				.Except(cdrList)
				.ToDictionary(
					vox => vox,
					vox => (!String.IsNullOrWhiteSpace(vox.CVSC04) && cdrByCvsc04.TryGetValue(vox.CVSC04, out var c)) ? c : null);

			Logger.Verbose("Matched {MatchedCdrCount} of {TotalCdrCount} CDR records with {VoxCount} VOX records via CVSC04",
				matchedCdrCount, cdrByCvsc04.Count, result.Count);

			return result;
		}

		private Dictionary<NICEDataItem, NICEDataItem?> MatchCdrToVoxByChannel(List<NICEDataItem> dataItems)
		{
			var cdrList = dataItems.Where(IsCdr).ToList();
			int matchedCdrCount = cdrList.Count;
			var cdrsByChannel = cdrList
				.Where(cdr => !string.IsNullOrWhiteSpace(cdr.CHNKEY))
				.GroupBy(cdr => cdr.CHNKEY!)
				.ToDictionary(g => g.Key, g => g.ToList());

			// Except compares by reference here, because NICEDataItem does not override equality.
			// Every non-CDR row therefore becomes a key exactly once. Two VOX rows may point at
			// the same CDR, and MergeCdrAndVox then gives each of them its own copy of that CDR.
			var result = dataItems
				.Except(cdrList)
				.ToDictionary(
					vox => vox,
					vox =>
					{
						if (string.IsNullOrWhiteSpace(vox.CHNKEY) || !cdrsByChannel.TryGetValue(vox.CHNKEY, out var cdrs))
						{
							return null;
						}

						var voxTime = vox.CallPickupTime;
						if (voxTime != null)
						{
							cdrs = cdrs
								.Where(cdr =>
								{
									var cdrTime = cdr.CallPickupTime;

									// The window is symmetric: a CDR up to 5 seconds after or at
									// most 5 seconds before the VOX pickup qualifies. For example,
									// a VOX at 10:00:03 matches CDRs picked up from 09:59:58 to
									// 10:00:08. A CDR with no pickup time compares false on both
									// tests and is dropped.
									if (voxTime < cdrTime && cdrTime - voxTime <= _cdrChannelThreshold)
										return true;

									if (voxTime >= cdrTime)
										return voxTime - cdrTime <= _cdrChannelThreshold;

									return false;
								})
								.OrderByDescending(cdr => cdr.CallHangupTime)
								.ToList();
						}

						return cdrs.FirstOrDefault();
					});

			Logger.Verbose("Matched {MatchedCdrCount} of {TotalCdrCount} CDR records with {VoxCount} VOX records via channel",
				result.Values.Count(x => x != null), cdrsByChannel.Count, result.Count);

			return result;
		}

		// Combines a copy of a matched CDR record with its VOX record (taking the VOX file
		// location); an unmatched VOX record is returned on its own.
		internal static NICEDataItem? MergeCdrAndVox(NICEDataItem? cdr, NICEDataItem? vox)
		{
			if (cdr == null || vox == null)
			{
				if (vox != null)
				{
					// Marking the row as VOX makes it use the VOX position field, and the VOX
					// header check under merge.
					vox.FromCdrRow = false;
				}
				return vox;
			}

			// The copy keeps the CDR's Id and metadata but takes over the VOX audio path, so VOX
			// rows that match the same CDR keep their own files. The upload then uses the CDR key
			// as the call id, under which only the first of those files that uploads is sent.
			cdr = cdr.Clone();
			cdr.Location = vox.Location;
			cdr.FromCdrRow = true;

			return cdr;
		}

		// Position column resolution settings, kept as an immutable record so the field
		// value is an explicit input rather than a member read from server config.
		// VoxPositionField is the column read for rows that are not CDRs; CDR rows
		// always use Position field (PositionField).
		// When MergeFields is true and SecondaryPositionField is set, the two values are
		// joined as <PositionField><Delimiter><SecondaryPositionField>.
		// UnknownPositionFallbackField is consulted only when a position resolves to the
		// %UUNKNOWN% placeholder; it names the column whose value is substituted in its
		// place. Empty (the default) leaves the placeholder unchanged.
		internal readonly record struct PositionFieldSettings(string PositionField, string VoxPositionField, bool MergeFields, string SecondaryPositionField, string Delimiter, string UnknownPositionFallbackField = "");

		// Which position-column inputs the CSV being read actually carries. Under merge a
		// row whose position column is absent from the header is skipped. TryReadDataItems
		// computes this per file.
		internal readonly record struct PositionHeaderAvailability(bool MergeActive, bool HasPositionHeader, bool HasVoxPositionHeader)
		{
			// Without merge every row can be resolved; under merge the row type's own
			// configured column must be in the header.
			public bool CanResolvePosition(bool fromCdrRow) => MergeActive
				? (fromCdrRow ? HasPositionHeader : HasVoxPositionHeader)
				: true;
		}

		// How many rows were skipped and how many rows had a field count different from
		// the header's, reported on the per-file log line.
		internal readonly record struct CsvRowDiagnostics(int SkippedRows, int FieldCountMismatchRows);

		public class NICEDataItem
		{
			[Name("CVSKEY")]
			public string? Id { get; set; }
			[Name("CVSSDT")]
			public DateTime? CallPickupTime { get; set; }
			[Name("CVSTYP")]
			public string? RecordType { get; set; }
			[Name("CVSEDT")]
			public DateTime? CallHangupTime { get; set; }
			[Name("CVSNBR")]
			public string? Number { get; set; }
			[Name("CVSLCT")]
			public string? Location { get; set; }
			[Name("CVSDIR")]
			public string? Direction { get; set; }
			[Name("CHNNA0")]
			public string? Channel0 { get; set; }
			[Name("CHNNA1")]
			public string? Channel1 { get; set; }
			[Name("CHNKEY")]
			public string? CHNKEY { get; set; }
			[Name("CVSPHN")]
			public string? CVSPHN { get; set; }
			[Name("USRFNM")]
			public string? USRFNM { get; set; }
			[Name("USRHND")]
			public string? USRHND { get; set; }
			[Name("CVSC18")]
			public string? CVSC18 { get; set; }
			[Name("CVSC06")]
			public string? CVSC06 { get; set; }
			[Name("CVSC07")]
			public string? CVSC07 { get; set; }
			[Name("CVSC10")]
			public string? CVSC10 { get; set; }
			[Name("CVSCNA")]
			public string? CVSCNA { get; set; }
			[Name("CVSCID")]
			public string? CVSCID { get; set; }
			[Name("CVSUSR")]
			public string? CVSUSR { get; set; }
			[Name("CVSC04")]
			public string? CVSC04 { get; set; }
			[Name("CVSC02")]
			public string? CVSC02 { get; set; }
			[Name("CVSC45")]
			public string? CVSC45 { get; set; }
			[Name("CVSC43")]
			public string? CVSC43 { get; set; }
			[Name("CVSC20")]
			public string? CVSC20 { get; set; }
			[Name("GENHCN")]
			public string? GENHCN { get; set; }
			[Name("CVSC79")]
			public string? CVSC79 { get; set; }
			[Name("CVSC80")]
			public string? CVSC80 { get; set; }
			/// <summary>CVSC84: NICE call source (e.g. 911, ADMIN).</summary>
			[Name("CVSC84")]
			public string? CVSC84 { get; set; }
			/// <summary>Metadata indicating whether the object is a CDR record or not.</summary>
			[Ignore]
			public bool FromCdrRow { get; set; } = false;

			public NICEDataItem Clone() => (NICEDataItem)MemberwiseClone();
		}
	}
