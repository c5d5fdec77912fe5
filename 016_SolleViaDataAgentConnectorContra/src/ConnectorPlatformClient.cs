/*
 * Defines immutable value types exchanged with a connector platform. A route pairs a route ID with
 * a tenant ID; a request adds an HTTP method, an origin-relative path and a body; a response
 * carries a status code and body. A media-session request is keyed by a platform call ID, and a
 * media frame carries participant, dialog, encoding, sequence, timestamp and payload. Constructors
 * validate their inputs and copy byte buffers with ToArray, so later changes to the caller's
 * memory do not alter stored values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace SolleVia.DataAgent.ConnectorContracts;

public sealed record ConnectorPlatformRoute
{
	public ConnectorPlatformRoute(
		string routeId,
		string tenantId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(routeId);
		ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

		// IDs are trimmed only after the whitespace check, so " a " and "a" give equal routes
		// under record equality.
		this.RouteId = routeId.Trim();
		this.TenantId = tenantId.Trim();
	}

	public string RouteId { get; }

	public string TenantId { get; }
}

public sealed class ConnectorPlatformRequest
{
	public ConnectorPlatformRequest(
		ConnectorPlatformRoute route,
		string method,
		string path,
		ReadOnlyMemory<byte> body,
		string? contentType,
		bool expectsResponseBody = true)
	{
		ArgumentNullException.ThrowIfNull(route);
		ArgumentException.ThrowIfNullOrWhiteSpace(method);
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		// The whitespace check above guarantees that path[0] exists. The path must begin with
		// exactly one '/'. For example, "/calls/1" passes, while "//host/x" (scheme-relative),
		// "/a\b", "/a#f" or any control character throws.
		if (path[0] is not '/' ||
		    path.StartsWith("//", StringComparison.Ordinal) ||
		    path.Contains('\\') ||
		    path.Contains('#') ||
		    path.Any(char.IsControl))
		{
			throw new ArgumentException(
				"Path must be relative to the platform origin.",
				nameof(path));
		}

		this.Route = route;
		this.Method = method;
		this.Path = path;
		// The body is copied, so the caller may reuse its buffer after construction.
		this.Body = body.ToArray();
		this.ContentType = contentType;
		this.ExpectsResponseBody = expectsResponseBody;
	}

	public ConnectorPlatformRoute Route { get; }

	public string Method { get; }

	public string Path { get; }

	public ReadOnlyMemory<byte> Body { get; }

	public string? ContentType { get; }

	public bool ExpectsResponseBody { get; }
}

public sealed class ConnectorPlatformResponse
{
	public ConnectorPlatformResponse(
		HttpStatusCode statusCode,
		ReadOnlyMemory<byte> body)
	{
		this.StatusCode = statusCode;
		this.Body = body.ToArray();
	}

	public HttpStatusCode StatusCode { get; }

	public ReadOnlyMemory<byte> Body { get; }

	/// <summary>
	/// The status is cast to int before the range test: 204 counts as success, while 199 and 300 do
	/// not.
	/// </summary>
	public bool IsSuccessStatusCode =>
		((int)this.StatusCode) is >= 200 and < 300;
}

public sealed record ConnectorPlatformMediaSessionRequest
{
	public ConnectorPlatformMediaSessionRequest(
		ConnectorPlatformRoute route,
		string platformCallId)
	{
		ArgumentNullException.ThrowIfNull(route);
		ArgumentException.ThrowIfNullOrWhiteSpace(platformCallId);
		// A call ID of "." or ".." used as a URI path segment would be resolved as the current or
		// parent segment, so both are refused.
		if (platformCallId is "." or "..")

		{
			throw new ArgumentException(
				"Platform call ID cannot be a URI dot segment.",
				nameof(platformCallId));
		}

		this.Route = route;
		this.PlatformCallId = platformCallId;
	}

	public ConnectorPlatformRoute Route { get; }

	public string PlatformCallId { get; }
}

public sealed class ConnectorPlatformMediaFrame
{
	public ConnectorPlatformMediaFrame(
		string participantId,
		string dialogId,
		string encoding,
		ushort sequence,
		uint timestamp,
		ReadOnlyMemory<byte> payload)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(participantId);
		ArgumentException.ThrowIfNullOrWhiteSpace(dialogId);
		ArgumentException.ThrowIfNullOrWhiteSpace(encoding);

		this.ParticipantId = participantId;
		this.DialogId = dialogId;
		this.Encoding = encoding;
		this.Sequence = sequence;
		this.Timestamp = timestamp;
		// Sequence and Timestamp are taken as given, with no range or ordering check.
		this.Payload = payload.ToArray();
	}

	public string ParticipantId { get; }

	public string DialogId { get; }

	public string Encoding { get; }

	public ushort Sequence { get; }

	public uint Timestamp { get; }

	public ReadOnlyMemory<byte> Payload { get; }
}
