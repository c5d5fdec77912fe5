/*
 * Holds one participant of a call detail record: phone number, role, display and position details,
 * and join and leave times.
 */
using System;

namespace ObmeNo.Models.Realtime;

public class CdrParticipant
{
	public const string RoleCaller = "CALLER";

	public const string RoleCallTaker = "CALLTAKER";

	public const string RoleTransferredTo = "TRANSFERRED_TO";

	public const string RoleTransferredFrom = "TRANSFERRED_FROM";

	public string PhoneNumber { get; set; }

	/// <summary>
	/// Nullable string; nothing restricts it to the four role constants.
	/// </summary>
	public string? Role { get; set; }

	public string? DisplayName { get; set; }

	public string? PositionId { get; set; }

	public string? PositionName { get; set; }

	public DateTime? JoinedAt { get; set; }

	public DateTime? LeftAt { get; set; }
}
