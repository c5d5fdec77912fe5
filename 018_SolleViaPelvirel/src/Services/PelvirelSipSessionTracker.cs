using System;
using System.Text.RegularExpressions;
using System.Threading;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Pelvirel.Models;
using SolleVia.Pelvirel.Parsing;
using SolleVia.Pelvirel.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SIPSorcery.Net;
using SIPSorcery.SIP;

using System.Collections.Generic;

using System.Linq;

namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Tracks Pelvirel SIP sessions based on SIP protocol events (INVITE, BYE)
/// </summary>
public partial class PelvirelSipSessionTracker : IDisposable
{
	private readonly ILogger<PelvirelSipSessionTracker> _logger;
	private readonly PelvirelOptions _options;

	private readonly IPelvirelPositionMapper _positionMapper;

	private readonly PelvirelSessionContainer _sessions;
	private readonly Timer _cleanupTimer;

	[GeneratedRegex(@"(\d+)$", RegexOptions.Compiled)]
	private static partial Regex TrailingDigitsRegex();

	private bool _disposed;


	public PelvirelSipSessionTracker(ILoggerFactory loggerFactory, IOptions<PelvirelOptions> options, IPelvirelPositionMapper positionMapper, IPelvirelSessionStore? sessionStore = null)
	{
		_logger = loggerFactory.CreateLogger<PelvirelSipSessionTracker>();
		_options = options.Value;

		_positionMapper = positionMapper;

		// The container gets its own buffer factory, timeout and optional store. Sessions built in
		// ProcessSipPacket create their own CircularRtpBuffer with the same length.
		_sessions = new PelvirelSessionContainer(loggerFactory.CreateLogger<PelvirelSessionContainer>(), sessionStore, () => new Buffers.CircularRtpBuffer(TimeSpan.FromSeconds(_options.RtpBufferSeconds)), TimeSpan.FromMinutes(_options.SessionTimeoutMinutes));

		// Initialize cleanup timer to remove stale sessions every 5 minutes
		_cleanupTimer = new Timer(CleanupStaleSessions, null, dueTime: TimeSpan.FromMinutes(5), period: TimeSpan.FromMinutes(5));

		_logger.LogInformation("Initialized Pelvirel SIP session tracker with cleanup timer (interval: 5 minutes, timeout: {Timeout} minutes)", _options.SessionTimeoutMinutes);
	}

	/// <summary>
	/// Process a SIP packet and update or create session based on SIP events
	/// </summary>
	public void ProcessSipPacket(SIPPacket packet)
	{
		if (packet.CallId is null)
		{
			_logger.LogTrace("Skipping SIP packet with null Call-ID");
			return;
		}

		// Skip OPTIONS and REGISTER requests/responses - these are not call-related
		if ((packet.Request is not null && packet.Request.Method == SIPMethodsEnum.OPTIONS)
			|| (packet.Response is not null && packet.Response.StatusCode == (int)SIPResponseStatusCodesEnum.Ok && packet.Response.Header.CSeqMethod == SIPMethodsEnum.OPTIONS)
			|| (packet.Request is not null && packet.Request.Method == SIPMethodsEnum.REGISTER)
			|| (packet.Response is not null && packet.Response.StatusCode == (int)SIPResponseStatusCodesEnum.Ok && packet.Response.Header.CSeqMethod == SIPMethodsEnum.REGISTER))
		{
			_logger.LogTrace("Ignoring SIP OPTIONS or REGISTER packet for Call-ID: {CallId}", packet.CallId);
			return;
		}

		var sipToLrdiId = packet.GetSipToLrdiId(_options.SipToLrdiHeaderName);

		// Determine packet type for better logging
		string packetType;
		if (packet.Request is null)
		{
			packetType = $"Response {packet.Response?.StatusCode}";
		}
		else
		{
			packetType = $"Request {packet.Request.Method}";
		}

		// Check if session already exists by Call-ID
		if (_sessions.GetByCallId(packet.CallId) is { } existingSession)
		{
			_logger.LogTrace("Processing SIP packet for existing session - CallId: {CallId}, Type: {PacketType}, SipToLrdiId: {SipToLrdiId}", packet.CallId, packetType, existingSession.SipToLrdiId ?? "null");

			// Update session state based on current SIP event
			if (packet.Request is { Method: SIPMethodsEnum.BYE })
			{
				_logger.LogInformation("SIP BYE received for session - CallId: {CallId}, SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}, Removing session", packet.CallId, existingSession.SipToLrdiId ?? "null", existingSession.PositionId ?? "null");

				// Remove session from tracking
				existingSession.ActiveCall = null;
				// A failed removal is only logged, because the session may already have been
				// purged by the cleanup timer.
				var removed = _sessions.TryRemove(existingSession);

				_logger.LogInformation("Removed session on BYE - CallId: {CallId}, Removed: {Removed}, RemainingSessionCount: {SessionCount}", packet.CallId, removed, _sessions.Count);
				return;
			}

			// Extract SDP from any 2xx response packet for RTP endpoints
			if (packet.Response is { } responseForSdp && responseForSdp.StatusCode is >= (int)SIPResponseStatusCodesEnum.Ok and < (int)SIPResponseStatusCodesEnum.MultipleChoices && responseForSdp.Body is not null)
			{
				this._logger.LogDebug("Processing SDP from response {StatusCode} for existing session {CallId}", responseForSdp.StatusCode, packet.CallId);
				if (ExtractAndCacheSdp(responseForSdp.Body, existingSession, packet.CallId))
				{
					_sessions.Persist(existingSession);
				}
			}
			else if (packet.Request is { Method: SIPMethodsEnum.INVITE } requestForSdp && requestForSdp.Body is not null && existingSession.FromEndpoint is null)
			{
				this._logger.LogDebug("Processing SDP from INVITE request for existing session {CallId}", packet.CallId);
				if (ExtractAndCacheSdp(requestForSdp.Body, existingSession, packet.CallId))
				{
					_sessions.Persist(existingSession);
				}
			}

			return;
		}

		// No existing session - only create new session for INVITE requests
		if (packet.Request is not { Method: SIPMethodsEnum.INVITE })
		{
			_logger.LogDebug("Ignoring non-INVITE packet with no existing session - CallId: {CallId}, Method: {Method}, Type: {PacketType}", packet.CallId, packet.Request?.Method.ToString() ?? "null", packetType);
			return;
		}

		_logger.LogInformation("Creating new Pelvirel SIP session - {HeaderName}: {SipToLrdiId}, CallId: {CallId}, Type: {PacketType}", _options.SipToLrdiHeaderName, sipToLrdiId, packet.CallId, packetType);

		// Use factory method to create new session
		var session = this._sessions.GetOrAdd(packet.CallId, callId =>
		{
			var incomingTime = DateTime.UtcNow;

			var newSession = new PelvirelSIPSession
			{
				SipCallId = callId,
				SipToLrdiId = sipToLrdiId,
				SessionStarted = incomingTime,
				LastActiveCallUpdate = incomingTime,
				RtpBuffer = new Buffers.CircularRtpBuffer(TimeSpan.FromSeconds(this._options.RtpBufferSeconds)),
			};

			this._logger.LogDebug("Created new Pelvirel SIP session - CallId: {CallId}, SipToLrdiId: {SipToLrdiId}, RtpBuffer: {BufferSeconds}s", callId, sipToLrdiId, this._options.RtpBufferSeconds);

			return newSession;
		});
		// The session is persisted straight away so it is stored even if the steps below return
		// early or throw.
		this._sessions.Persist(session);

		// Update SipToLrdiId mappings if ID for this CallId changed
		if (!string.IsNullOrWhiteSpace(sipToLrdiId) && session.SipToLrdiId != sipToLrdiId)
		{
			_logger.LogWarning("SipToLrdi identifier changed for CallId {CallId}: {OldId} -> {NewId} (This is unexpected)", packet.CallId, session.SipToLrdiId ?? "null", sipToLrdiId);

			if (this._sessions.TryUpdateSipToLrdiId(session, session.SipToLrdiId, sipToLrdiId))
			{
				this._sessions.Persist(session);
			}
		}
		// Ensure mapping exists for new SipToLrdiId if different or missing
		else if (!string.IsNullOrWhiteSpace(sipToLrdiId))
		{
			if (_sessions.TryAddSipToLrdiIdIndex(sipToLrdiId, session))
			{
				_logger.LogDebug("Added identifier mapping for session - SipToLrdiId: {SipToLrdiId}, CallId: {CallId}", sipToLrdiId, packet.CallId);
			}
		}

		// Extract SDP information from initial INVITE
		if (packet.Request is { Method: SIPMethodsEnum.INVITE } requestWithSdp && requestWithSdp.Body is not null)
		{
			if (ExtractAndCacheSdp(requestWithSdp.Body, session, packet.CallId))
			{
				this._sessions.Persist(session);
			}
		}
		else if (packet.Response is { StatusCode: >= (int)SIPResponseStatusCodesEnum.Ok and < (int)SIPResponseStatusCodesEnum.MultipleChoices } responseForNewSession && responseForNewSession.Body is not null)
		{
			if (ExtractAndCacheSdp(responseForNewSession.Body, session, packet.CallId))
			{
				this._sessions.Persist(session);
			}
		}

		// Try to extract Position ID from SIP To header
		if (this.TryExtractPositionId(packet, session))
		{
			this._sessions.Persist(session);
		}
	}

	/// <summary>
	/// Extract and cache SDP information including endpoint details and codec
	/// </summary>
	private bool ExtractAndCacheSdp(string sdpBody, PelvirelSIPSession session, string? callId)
	{
		try
		{
			_logger.LogDebug("Parsing SDP for CallId: {CallId}, BodyLength: {Length}", callId, sdpBody.Length);

			var sdp = SIPSorcery.Net.SDP.ParseSDPDescription(sdpBody);
			if (sdp is null)
			{
				_logger.LogWarning("Failed to parse SDP for CallId: {CallId} - Parser returned null", callId);
				return false;
			}

			// Only the session-level c= line is read; an audio stream with its own media-level
			// connection address is skipped here.
			if (sdp.Connection is not { } connection)
			{
				_logger.LogDebug("No connection info in SDP for CallId: {CallId} - Skipping endpoint extraction", callId);
				return false;
			}

			var audioMedia = sdp.Media?.FirstOrDefault(static m => string.Equals(m.Media.ToString(), "audio", StringComparison.OrdinalIgnoreCase));
			if (audioMedia is null)
			{
				var availableMedia = sdp.Media is { } mediaList ? string.Join(", ", mediaList.Select(static m => m.Media.ToString())) : "none";
				_logger.LogDebug("No audio media in SDP for CallId: {CallId} - Available media types: {MediaTypes}", callId, availableMedia);
				return false;
			}

			// Extract endpoint information
			var ipAddress = connection.ConnectionAddress;
			var port = audioMedia.Port;

			// Port 0 in SDP marks a rejected or disabled stream, so it is not cached as an
			// endpoint.
			if (string.IsNullOrWhiteSpace(ipAddress) || port == 0)
			{
				_logger.LogWarning("Invalid RTP endpoint in SDP for CallId: {CallId} - IP: {IP}, Port: {Port}", callId, ipAddress ?? "null", port);
				return false;
			}

			// Extract codec information from first media format (payload type 0 = PCMU, 8 = PCMA, etc.)
			var codec = audioMedia.MediaFormats?.FirstOrDefault().Value is { } mediaFormat ? mediaFormat.Name() : null;
			var mediaFormatCount = audioMedia.MediaFormats?.Count ?? 0;
			_logger.LogDebug("Extracted RTP endpoint from SDP - IP: {IP}, Port: {Port}, Codec: {Codec}, FormatCount: {FormatCount}", ipAddress, port, codec ?? "unknown", mediaFormatCount);

			// FROM endpoint is the first endpoint we receive
			if (session.FromEndpoint is null)
			{
				session.FromEndpoint = new RtpEndpointInfo
				{
					IpAddress = ipAddress,
					Port = (ushort)port,
					Ssrc = null,
					Codec = codec
				};
				_logger.LogInformation("Cached FROM RTP endpoint - CallId: {CallId}, SipToLrdiId: {SipToLrdiId}, Endpoint: {IP}:{Port}, Codec: {Codec}", callId, session.SipToLrdiId ?? "null", ipAddress, port, codec ?? "unknown");
				return true;
			}

			// TO endpoint is the second endpoint
			if (session.ToEndpoint is null)
			{
				session.ToEndpoint = new RtpEndpointInfo
				{
					IpAddress = ipAddress,
					Port = (ushort)port,
					Ssrc = null,
					Codec = codec
				};
				_logger.LogInformation("Cached TO RTP endpoint - CallId: {CallId}, SipToLrdiId: {SipToLrdiId}, Endpoint: {IP}:{Port}, Codec: {Codec}", callId, session.SipToLrdiId ?? "null", ipAddress, port, codec ?? "unknown");
				_logger.LogInformation("Both RTP endpoints cached for session - CallId: {CallId}, From: {FromIP}:{FromPort}, To: {ToIP}:{ToPort}", callId, session.FromEndpoint.IpAddress, session.FromEndpoint.Port, ipAddress, port);
				return true;
			}

			// Both endpoints already cached - this is a repeat packet, don't update
			_logger.LogDebug("RTP endpoints already cached for CallId: {CallId} - From: {FromIP}:{FromPort}, To: {ToIP}:{ToPort}, Current SDP: {IP}:{Port}", callId, session.FromEndpoint.IpAddress, session.FromEndpoint.Port, session.ToEndpoint.IpAddress, session.ToEndpoint.Port, ipAddress, port);

			return false;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error parsing SDP for CallId: {CallId} - Exception: {ExceptionType}", callId, ex.GetType().Name);

			return false;
		}
	}

	/// <summary>
	/// Extract codec name from SDP media format string (e.g., "0 PCMU/8000" -> "PCMU")
	/// </summary>
	private static string? ExtractCodecFromMediaFormat(string? mediaFormat)
	{
		if (string.IsNullOrWhiteSpace(mediaFormat))
		{
			return null;
		}

		try
		{
			// Media format typically looks like "0 PCMU/8000" or "8 PCMA/8000"
			// Extract the codec name (PCMU, PCMA, etc.) which comes after the payload type and space
			var parts = mediaFormat.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

			// If there are 2+ parts, the codec name is after the space
			// If there's just 1 part, check if it contains a slash (format with rate)
			var formatString = parts.Length > 1 ? parts[1] : parts[0];

			// Split on "/" and take the first part (the codec name without sample rate)
			var slashIndex = formatString.IndexOf('/');
			if (slashIndex > 0)
			{
				return formatString.Substring(0, slashIndex);
			}

			// No rate separator found - return whole format string
			return formatString;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Extract Pelvirel Position ID from SIP To header using position mapping configuration.
	/// </summary>
	private bool TryExtractPositionId(SIPPacket packet, PelvirelSIPSession session)
	{
		// Don't overwrite existing Position ID
		if (!string.IsNullOrWhiteSpace(session.PositionId))
		{
			_logger.LogTrace("PositionId already set for CallId: {CallId} - PositionId: {PositionId}", packet.CallId, session.PositionId);
			return false;
		}
		// Try to get To user and host from Request or Response header
		var toUser = packet.Request?.Header?.To?.ToURI?.User ?? packet.Response?.Header?.To?.ToURI?.User;
		var toHost = packet.Request?.Header?.To?.ToURI?.Host ?? packet.Response?.Header?.To?.ToURI?.Host;
		if (string.IsNullOrWhiteSpace(toUser))
		{
			_logger.LogTrace("No To user found in SIP packet for CallId: {CallId}", packet.CallId);
			return false;
		}
		// Try to map SIP endpoint to Pelvirel PositionId using configured mappings
		if (_positionMapper.TryMapPosition(toUser, out var mappedPositionId))
		{
			session.PositionId = mappedPositionId;
			// Index failure means the session is no longer in the container, such as after a
			// concurrent BYE or purge. PositionId stays set on the object but false is returned,
			// so it is not persisted.
			if (!_sessions.TryAddPositionIdIndex(mappedPositionId!, session))
			{
				_logger.LogError("Failed to add PositionId index - session not found in container. PositionId: {PositionId}, CallId: {CallId}, SipToLrdiId: {SipToLrdiId}", mappedPositionId, packet.CallId, session.SipToLrdiId ?? "null");
				return false;
			}
			_logger.LogInformation("Mapped and cached PositionId from SIP To header - SIP Position: {SipPosition}, LRDI PositionId: {PositionId}, CallId: {CallId}, SipToLrdiId: {SipToLrdiId}", toUser, mappedPositionId, packet.CallId, session.SipToLrdiId ?? "null");
			return true;
		}
		// Fall back to pattern-based extraction
		// Pattern: "prefix_301" -> "301", "prefix_3000" -> "300" (first digit plus last two)
		if (TryExtractPositionFromPattern(toUser, out var extractedPositionId))
		{
			session.PositionId = extractedPositionId;
			if (!_sessions.TryAddPositionIdIndex(extractedPositionId!, session))
			{
				_logger.LogError("Failed to add PositionId index - session not found in container. PositionId: {PositionId}, CallId: {CallId}, SipToLrdiId: {SipToLrdiId}", extractedPositionId, packet.CallId, session.SipToLrdiId ?? "null");
				return false;
			}
			_logger.LogInformation("Extracted PositionId from pattern in SIP To header - SIP Position: {SipPosition}, Extracted PositionId: {PositionId}, CallId: {CallId}, SipToLrdiId: {SipToLrdiId}", toUser, extractedPositionId, packet.CallId, session.SipToLrdiId ?? "null");
			return true;
		}

		_logger.LogWarning("No position mapping found for SIP To user '{ToUser}' (host: {ToHost}) for CallId: {CallId}, SipToLrdiId: {SipToLrdiId}. Add an entry for '{SipEndpointToAdd}' to the position mapper, or ensure the SIP endpoint follows the 'prefix_NNN' or 'prefix_NNNN' naming pattern for automatic extraction", toUser, toHost ?? "unknown", packet.CallId, session.SipToLrdiId ?? "null", toUser);
		return false;
	}

	/// <summary>
	/// Extract position ID from SIP agent using regex pattern.
	/// Pattern: matches trailing 3 or 4 digits in SIP endpoint ID.
	/// 3 digits -> PositionID (e.g., prefix_001 -> 001)
	/// 4 digits -> PositionID is first digit plus last two (e.g., prefix_2301 -> 201)
	/// </summary>
	private bool TryExtractPositionFromPattern(string sipPosition, out string? extractedPosition)
	{
		extractedPosition = null;

		if (string.IsNullOrWhiteSpace(sipPosition))
		{
			return false;
		}

		// The regex anchors at the end and takes every trailing digit, so "pos_12345" yields five
		// digits and is rejected below rather than trimmed to four.
		var match = TrailingDigitsRegex().Match(sipPosition);
		if (!match.Success)
		{
			_logger.LogTrace("No trailing digits found in SIP position '{SipPosition}'", sipPosition);
			return false;
		}

		var positionSuffix = match.Groups[1].Value;

		// If 3 digits: use them directly (prefix_001 -> "001")
		if (positionSuffix.Length == 3)
		{
			extractedPosition = positionSuffix;
			_logger.LogDebug("Extracted PositionId '{PositionId}' from pattern '{SipPosition}' (3 digits)", extractedPosition, sipPosition);
			return true;
		}

		// If 4 digits: use first digit plus last two (prefix_1234 -> "134")
		if (positionSuffix.Length == 4)
		{
			// Four digits keep the first digit and drop the second: "2301" -> '2' + "01" -> "201".
			// Char plus string concatenates, so the result is a string.
			extractedPosition = positionSuffix[0] + positionSuffix[2..];
			_logger.LogDebug("Extracted PositionId '{PositionId}' from pattern '{SipPosition}' (4 digits: '{Digits}')", extractedPosition, sipPosition, positionSuffix);
			return true;
		}

		// Any other length (1, 2, 5 or more digits) gives no position, so the caller logs the
		// mapping warning instead.
		_logger.LogTrace("Trailing digits '{Digits}' in SIP position '{SipPosition}' must be 3 or 4 digits (got {Length})", positionSuffix, sipPosition, positionSuffix.Length);
		return false;
	}

	/// <summary>
	/// Get session by SipToLrdiId (works for both request and response packets)
	/// </summary>
	public PelvirelSIPSession? GetSessionBySipToLrdiId(string sipToLrdiId)
	{
		return this._sessions.GetBySipToLrdiId(sipToLrdiId);
	}

	/// <summary>
	/// Get session by SIP Call-ID
	/// </summary>
	public PelvirelSIPSession? GetSessionByCallId(string? sipCallId)
	{
		return this._sessions.GetByCallId(sipCallId);
	}

	/// <summary>
	/// Get session by Pelvirel Position ID
	/// </summary>
	public PelvirelSIPSession? GetSessionByPosition(string positionId)
	{
		return this._sessions.GetByPositionId(positionId);
	}

	/// <summary>
	/// Get sessions that have seen activity within the specified time window
	/// </summary>
	public IEnumerable<PelvirelSIPSession> GetRecentSessions(int withinSeconds)
	{
		return this._sessions.GetRecentSessions(withinSeconds);
	}

	/// <summary>
	/// Remove session from tracking
	/// </summary>
	public void RemoveSession(PelvirelSIPSession session)
	{
		var sessionDuration = DateTime.UtcNow - session.SessionStarted;
		if (this._sessions.TryRemove(session))
		{
			_logger.LogInformation("Removed Pelvirel SIP session - CallId: {CallId}, SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}, Duration: {Duration}, RemainingSessions: {SessionCount}", session.SipCallId ?? "null", session.SipToLrdiId ?? "null", session.PositionId ?? "null", sessionDuration, this._sessions.Count);
		}
	}

	/// <summary>
	/// Get current session count
	/// </summary>
	public int SessionCount => this._sessions.Count;

	/// <summary>
	/// Cleanup stale sessions that haven't been active for a while
	/// </summary>
	private void CleanupStaleSessions(object? state)
	{
		// Timer callbacks can still fire after Dispose has started, so this flag stops late runs.
		if (_disposed)
		{
			return;
		}

		// Exceptions are caught because an exception escaping a thread-pool timer callback would
		// end the process.
		try
		{
			var staleThreshold = TimeSpan.FromMinutes(_options.SessionTimeoutMinutes);
			var removedCount = this._sessions.RemoveStaleSessionsOlderThan(staleThreshold);

			if (removedCount > 0)
			{
				_logger.LogInformation("Cleaned up {Count} stale sessions older than {Timeout} minutes (remaining sessions: {RemainingCount})", removedCount, _options.SessionTimeoutMinutes, this._sessions.Count);
			}
			else
			{
				_logger.LogDebug("No stale sessions to clean up (timeout: {Timeout} minutes, total sessions: {TotalCount})", _options.SessionTimeoutMinutes, this._sessions.Count);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error during session cleanup: {ExceptionType}", ex.GetType().Name);
		}
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		// Disposing the timer does not wait for a callback already running, so a cleanup pass can
		// overlap with shutdown.
		_cleanupTimer?.Dispose();
		_disposed = true;

		GC.SuppressFinalize(this);
	}
}
