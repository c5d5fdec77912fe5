using System;

namespace SolleVia.PlatformClient;

/// <summary>
/// Closed line type for registration of a Platform-owned call.
/// </summary>
public sealed record PlatformCallLineType
{
	/// <summary>
	/// Explicit backing fields let the init accessors assign them directly; record equality
	/// compares all six fields.
	/// </summary>
	private readonly string value;
	private readonly string method;
	private readonly string reason;
	private readonly string ruleId;
	private readonly string inputField;
	private readonly long revision;

	/// <summary>
	/// The exposed Platform parameter value.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("value")]
	public required string Value
	{
		get => value;
		// The "this." qualifier is needed because the field shares its name with the accessor's
		// implicit value parameter.
		init => this.value = value;
	}

	/// <summary>
	/// Method identifier.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("method")]
	public required string Method
	{
		get => method;
		// No qualifier is needed: "value" here is the accessor parameter, and the field is named
		// method.
		init => method = value;
	}

	/// <summary>
	/// Reason within the method.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("reason")]
	public required string Reason
	{
		get => reason;
		init => reason = value;
	}

	/// <summary>
	/// Rule identifier for DTMF-method registrations.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("ruleId")]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string? RuleId
	{
		// Null is valid and, through the JsonIgnore condition, omits "ruleId" from serialized
		// JSON.
		get => ruleId;
		init => ruleId = value;
	}

	/// <summary>
	/// Input field for DTMF-method registrations.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("inputField")]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string? InputField
	{
		// Null omits "inputField" from serialized JSON, the same as RuleId.
		get => inputField;
		init => inputField = value;
	}

	/// <summary>
	/// Platform-side revision.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("revision")]
	public long Revision
	{
		get => revision;
		// Revision is not required, so it defaults to 0 when not set.
		init => this.revision = value;
	}
}

/// <summary>
/// Call registration for a Platform-owned call.
/// </summary>
public sealed class PlatformCallRegistration
{
	/// <summary>
	/// Closed Platform-owned call-line discriminator.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("lineType")]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public PlatformCallLineType? LineType { get; init; }

	/// <summary>
	/// Unique call identifier.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("callId")]
	public required string SolleViaCallId { get; init; }

	/// <summary>
	/// Timestamp of the start of the call.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("startTime")]
	public DateTime StartTime { get; init; }

	/// <summary>
	/// Caller's reference call identifier.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("referenceCallId")]
	public required string ReferenceCallId { get; init; }

	/// <summary>
	/// ANI number of the call.
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("aniNumber")]
	public string? AniNumber { get; init; }
}
