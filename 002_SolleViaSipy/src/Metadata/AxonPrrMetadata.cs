using System.Collections.Generic;
using System.Text.Json;

namespace SolleVia.Sipy.Metadata
{
	/// <summary>
	/// Rich report/user metadata from Axon <c>applicationMessages/&lt;RECORD_ID&gt;.json</c>.
	/// </summary>
	public sealed record AxonPrrMetadata(
		string RecordId,          // e.g. FH_460296117_20260501012144_109915_288187
		string CncId,             // e.g. FH
		string XCallId,           // derived from RecordId
		string Ani,               // fullRecord.fullUser.user.phoneNumber
		string CpeUserName,       // fullRecord.cpeUser.userName
		string CpeStationName,    // fullRecord.cpeStation.name
		IReadOnlyDictionary<string, string> Metadata,   // flattened, dotted keys
		IReadOnlyList<JsonElement> Locations);          // raw userLocations entries
}
