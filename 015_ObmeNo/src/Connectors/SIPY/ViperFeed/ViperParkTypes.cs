/*
 * Records that describe a parked call. FromSession reads a call session's INVITE headers to build
 * a parkable leg, which holds a snapshot of the call's participants. ViperParkRecord stores a
 * park's slot, who parked it, its outcome and how it resumed. The leg's matching helpers compare a
 * leg with a station and with a call id.
 */
using System;
using System.Net;

using SolleVia.DataAgent.ConnectorContracts;

using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY.ViperFeed;

internal sealed record ViperParkCallSnapshot(
	string CaptureId,
	string? CallId,
	string? SolleViaCallId,
	SipyCallParticipantContext? Caller,
	string CallerAni,
	Position? CallerPosition,
	Position? CallTakerPosition,
	CallType CallType)
{
	public ConnectorCallLineType LineType { get; init; }
}

internal sealed record ViperParkLeg(
	ViperLegKind Kind,
	string TrunkChannel,
	string? UniqueCallId,
	string? Station,
	ViperParkCallSnapshot Call)
{
	public static ViperParkLeg FromSession (SipyCallSession session)
	{
		SipyCallContext? context = session.CallContext;
		System.Collections.Generic.IReadOnlyDictionary<string, string>? invite = context?.InviteHeaders;
		// The adopted dialed user wins over the call taker's user. It is only a fallback for
		// header parsing.
		string? fallbackDialedUser = session.AdoptedViperDialedUser ?? context?.CallTaker?.User;
		ViperLegHeaders headers = ViperSipHeaders.Parse(invite, fallbackDialedUser);

		// Null is returned through the null-forgiving operator, so callers must check for null
		// even though the type is non-nullable.
		if (headers.Kind == ViperLegKind.NotParkable || headers.TrunkChannel is null)
			return null!;

		// A position-originated call takes the caller as the leg's own user.
		SipyCallParticipantContext? legPeer = headers.PositionOriginated ? context?.Caller : context?.CallTaker;
		// An adopted station takes priority. Otherwise the chosen peer's user is used, trimmed,
		// and a blank user becomes null.
		string? station = session.AdoptedViperStation ?? NullIfEmpty(legPeer?.User);

		return new ViperParkLeg(headers.Kind, headers.TrunkChannel, headers.UniqueCallId, station,
			AssistSessionBridge.DescribeForPark(session));
	}

	/// <summary>
	/// Only the incoming position is trimmed, and the comparison ignores case. For example, Station
	/// "P1" matches " p1 ".
	/// </summary>
	public bool IsAtStation(string? position)
		=> Station is not null && position is not null
		   && string.Equals(Station, position.Trim(), StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// A missing id on either side counts as a match. For example, null against "abc" returns true,
	/// and only two differing non-null ids return false.
	/// </summary>
	public bool IsSameCall(string? uniqueCallId)
		=> UniqueCallId is null || uniqueCallId is null
		   || string.Equals(UniqueCallId, uniqueCallId, StringComparison.Ordinal);

	private static string? NullIfEmpty(string? value)
		=> string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

internal sealed record ViperParkRecord(
	long ParkId,
	string? TrunkChannel,
	string? UniqueCallId,
	IPAddress? NodeAddress,
	string ParkSlot,
	string ParkedBy,
	DateTimeOffset ParkedAt,
	ViperParkCallSnapshot? ParkedLeg,
	ViperParkOutcome Outcome,
	DateTimeOffset? EndedAt,
	string? UnparkedBy,
	ViperParkResumption Resumption,
	ViperParkCallSnapshot? PickupLeg,
	string? RingbackPosition,
	bool TimedOut,
	bool LineHold = false);
