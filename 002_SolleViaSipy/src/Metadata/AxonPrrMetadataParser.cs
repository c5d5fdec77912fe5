/*
 * Turns a UTF-8 JSON payload into an AxonPrrMetadata record, reporting failure through an error
 * code instead of throwing. TryParse walks fullRecord.record for the record id and takes the cncID
 * from record.report, or from fullRecord.cpeUser if that is missing. It then derives the xCallId
 * with TryExtractXCallId, flattens fullRecord into dotted keys and copies the userLocations array.
 * All property lookups go through TryProperty, which ignores case, and StringProperty, which
 * treats blank strings as absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SolleVia.Sipy.Metadata
{
	/// <summary>
	/// Explains why TryParse returned false; TryParse sets None only on success.
	/// </summary>
	public enum AxonPrrMetadataParseError
	{
		None = 0,
		MalformedJson,
		MissingRecordId,
		MissingCncId,
		InvalidRecordId,
	}

	/// <summary>
	/// Parses Axon PRR <c>applicationMessages/&lt;RECORD_ID&gt;.json</c> payloads.
	/// <para>
	/// This parser is fail-soft only for record discovery. It does not write files,
	/// mark completion, or infer that a full PRR record has arrived.
	/// </para>
	/// RecordId convention: <c>FH_460296117_20260501012144_109915_288187</c>. The xCallId
	/// is everything after the cncId prefix +<c> '_'</c>. CPE username, station name, and
	/// contact number (fullUser.user.phoneNumber) are also exposed.
	/// </summary>
	public static class AxonPrrMetadataParser
	{
		public static bool TryParse(
			ReadOnlyMemory<byte> utf8Json,
			out AxonPrrMetadata? record,
			out AxonPrrMetadataParseError error)
		{
			record = null;
			error = AxonPrrMetadataParseError.None;

			try {
				using var document = JsonDocument.Parse(utf8Json);
				var root = document.RootElement;

				// A missing fullRecord or record object is reported as MissingRecordId, because
				// the id cannot be reached.
				if (!TryProperty(root, "fullRecord", out var fullRecord) ||
					!TryProperty(fullRecord, "record", out var innerRecord))
				{
					error = AxonPrrMetadataParseError.MissingRecordId;
					return false;
				}

				var recordId = StringProperty(innerRecord, "recordID");
				if (recordId == null) {
					error = AxonPrrMetadataParseError.MissingRecordId;
					return false;
				}

				string? cncId = null;
				if (TryProperty(innerRecord, "report", out var report))
					cncId = StringProperty(report, "cncID");
				// report.cncID takes priority, and cpeUser.cncID is read only when the report
				// value is absent or blank.
				if (cncId == null && TryProperty(fullRecord, "cpeUser", out var cpeUserTop))
					cncId = StringProperty(cpeUserTop, "cncID");

				if (cncId == null) {
					error = AxonPrrMetadataParseError.MissingCncId;
					return false;
				}

				if (!TryExtractXCallId(recordId, cncId, out var xCallId)) {
					error = AxonPrrMetadataParseError.InvalidRecordId;
					return false;
				}

				// Flatten only the fullRecord.
				var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				// Metadata keys ignore case, so keys that differ only in case overwrite one
				// another and the last one in document order wins.
				Flatten(fullRecord, string.Empty, metadata);

				// Raw userLocations entries.
				var locations = TryProperty(innerRecord, "reportUpdates", out var reportUpdates) &&
				                TryProperty(reportUpdates, "userLocations", out var userLocationsArray) &&
				                userLocationsArray.ValueKind == JsonValueKind.Array
					? userLocationsArray.EnumerateArray().Select(location => location.Clone()).ToArray()
					: Array.Empty<JsonElement>();

				// This value and the two that follow are null when their path or a non-blank
				// string is absent, and the null-forgiving operators at construction pass that
				// null into the record.
				var cpeUserName = TryProperty(fullRecord, "cpeUser", out var cpeUser)
					? StringProperty(cpeUser, "userName")
					: null;

				var cpeStationName = TryProperty(fullRecord, "cpeStation", out var cpeStation)
					? StringProperty(cpeStation, "name")
					: null;

				// The contact number is nested in a user object: fullUser.user.phoneNumber.
				var cpeContactNumber = TryProperty(fullRecord, "fullUser", out var fullUser) &&
				                      TryProperty(fullUser, "user", out var nestedUser)
					? StringProperty(nestedUser, "phoneNumber")
					: null;

				// Locations holds cloned elements, so they stay usable after the using block
				// disposes the document.
				record = new AxonPrrMetadata(
					RecordId: recordId,
					CncId: cncId,
					XCallId: xCallId,
					Ani: cpeContactNumber!,
					CpeUserName: cpeUserName!,
					CpeStationName: cpeStationName!,
					Metadata: metadata,
					Locations: locations);
				return true;
			} catch (JsonException) {
				error = AxonPrrMetadataParseError.MalformedJson;
				return false;
			}
		}

		/// <summary>
		/// For example, recordId " AB_123_456 " with cncId "ab" builds the prefix "ab_", matches it
		/// regardless of case and yields "123_456".
		/// </summary>
		public static bool TryExtractXCallId(string recordId, string cncId, out string xCallId)
		{
			xCallId = string.Empty;
			if (string.IsNullOrWhiteSpace(recordId) || string.IsNullOrWhiteSpace(cncId))
				return false;

			var prefix = cncId.Trim() + "_";
			if (!recordId.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				return false;

			// Both inputs are trimmed before comparison, so padding does not affect the prefix
			// length used for slicing.
			var normalized = recordId.Trim();
			var candidate = normalized[prefix.Length..].Trim();
			// A recordId that is only the prefix, such as "AB_", fails here.
			if (candidate.Length == 0)
				return false;

			xCallId = candidate;
			return true;
		}

		/// <summary>
		/// Dotted paths for every scalar leaf in <paramref name="element"/>. Arrays are
		/// skipped.
		/// </summary>
		private static void Flatten(
			JsonElement element,
			string path,
			IDictionary<string, string> destination)
		{
			// A non-object input adds nothing, and arrays and nulls are skipped entirely, so they
			// get no key. For example, {"a":{"b":1.50}} yields "a.b" = "1.50", because numbers
			// keep their raw text.
			if (element.ValueKind != JsonValueKind.Object) return;

			foreach (var prop in element.EnumerateObject())
			{
				var key = path.Length == 0 ? prop.Name : path + "." + prop.Name;

				if (prop.Value.ValueKind == JsonValueKind.Object) {
					Flatten(prop.Value, key, destination);
					continue;
				}

				switch (prop.Value.ValueKind) {
					case JsonValueKind.String:
					case JsonValueKind.Number:
					case JsonValueKind.True:
					case JsonValueKind.False:
						destination[key] = prop.Value.ValueKind == JsonValueKind.String
							? prop.Value.GetString() ?? string.Empty
							: prop.Value.GetRawText();
						break;
				}
			}
		}

		private static bool TryProperty(
			JsonElement element,
			string name,
			out JsonElement value)
		{
			// Scans linearly and returns the first property whose name matches regardless of case;
			// a non-object element yields false with a default value.
			if (element.ValueKind == JsonValueKind.Object)
			{
				foreach (var property in element.EnumerateObject())
				{
					if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
					{
						value = property.Value;
						return true;
					}
				}
			}

			value = default;
			return false;
		}

		/// <summary>
		/// Non-string values and strings that are empty after trimming both come back as null.
		/// </summary>
		private static string? StringProperty(JsonElement element, string name)
			=> TryProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String
				? value.GetString()?.Trim() is { Length: > 0 } text ? text : null
				: null;
	}
}
