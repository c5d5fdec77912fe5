/*
 * Adds two helpers to CallDetailRecordDto through a C# extension block: one derives the talk time
 * from the answer and end timestamps, and one renders every field as a single log-friendly line.
 * Both only read the record.
 */
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY;

public static class CallDetailRecordExtensions
{
	extension(CallDetailRecordDto cdr)
	{
		public long GetCalculatedDurationMs()
		{
			if (cdr is { CallAnsweredAt: not null, CallEndedAt: not null })
			{
				// Measures from answer to end, not from start. For example, answered at
				// 10:00:00.000 and ended at 10:00:05.250 gives 5250. The cast drops any fraction
				// of a millisecond, and an end before the answer is clamped to 0.
				return Math.Max(0, (long)(cdr.CallEndedAt.Value - cdr.CallAnsweredAt.Value).TotalMilliseconds);
			}

			// A call that was never answered, or has not ended yet, reports 0 rather than null.
			return 0;
		}

		public string GetSummary()
		{
			// Each participant prints as Role:DisplayName, or Role:PhoneNumber when DisplayName is
			// null. A null or empty list prints "none".
			var participants = cdr.Participants is not { Count: > 0 }
				? "none"
				: string.Join("; ", cdr.Participants.Select(p => $"{p.Role}:{p.DisplayName ?? p.PhoneNumber}"));
			// CallDurationMs here is the stored field, not the value from GetCalculatedDurationMs.
			// Every nullable field prints the literal "null", so missing values stay visible in
			// logs.
			return $"CallId: {cdr.CallId}, " +
			       $"SolleViaCallId: {cdr.SolleViaCallId ?? "null"}, " +
			       $"Caller: {cdr.AniNumber ?? "null"}, " +
			       $"Participants: [{participants}], " +
			       $"StartedAt: {cdr.CallStartedAt:yyyy-MM-dd HH:mm:ss.fff}, " +
			       $"AnsweredAt: {(cdr.CallAnsweredAt?.ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "null")}, " +
			       $"EndedAt: {(cdr.CallEndedAt?.ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "null")}, " +
			       $"CallDurationMs: {(cdr.CallDurationMs.HasValue ? $"{cdr.CallDurationMs}ms" : "null")}, " +
			       $"RingDurationMs: {(cdr.RingDurationMs.HasValue ? $"{cdr.RingDurationMs}ms" : "null")}, " +
			       $"CallStatus: {cdr.CallStatus?.ToString() ?? "null"}, " +
			       $"CallType: {cdr.CallType?.ToString() ?? "null"}, " +
			       $"TransferredToCallId: {cdr.TransferredToCallId ?? "null"}, " +
			       $"TransferredFromCallId: {cdr.TransferredFromCallId ?? "null"}, " +
			       $"TransferredFromReason: {cdr.TransferredFromReason?.ToString() ?? "null"}, " +
			       $"Success: {cdr.Success}, " +
			       $"FailureReason: {cdr.FailureReason ?? "null"}, " +
			       $"ConnectorName: {cdr.ConnectorName ?? "null"}, " +
			       $"CreatedAt: {cdr.CreatedAt:yyyy-MM-dd HH:mm:ss.fff}, " +
			       $"UpdatedAt: {(cdr.UpdatedAt?.ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "null")}";
		}
	}
}
