/*
 * Sends one authenticated Platform request per SendAsync call through a single HttpClient and
 * turns the reply into a PlatformResponse holding a status code and body bytes. The request path
 * is resolved against the configured realtime origin and rejected if it would leave that origin.
 * The message is then built, authorized and sent, reading only the headers first. Failure statuses
 * are returned rather than thrown, and carry a small body only for reconnect paths. A success
 * carries a body only when the request asks for one, read in chunks under a configured byte limit.
 * The client, authorizer and validated options are fixed in the constructor and shared by every
 * call.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SolleVia.PlatformClient;

/// <summary>
/// Sends authenticated HTTP requests to the HTTPS realtime Platform endpoint.
/// </summary>
public sealed class HttpPlatformRequestExecutor : IPlatformRequestExecutor, IDisposable
{
	/// <summary>
	/// Caps the read chunk size; the chunk actually used is the smaller of this and
	/// MaxResponseBodyBytes.
	/// </summary>
	private const int MaxResponseCopyBufferSize = 80 * 1024;
	private const int TakeoverErrorCodeMaxResponseBodyBytes = 4 * 1024;

	private readonly HttpClient _httpClient;
	private readonly IPlatformRequestAuthorizer _authorizer;
	private readonly HttpPlatformRequestExecutorOptions _options;

	/// <summary>
	/// Creates an executor using the default HTTP handler.
	/// </summary>
	/// <param name="authorizer">Authorizes outgoing HTTP requests immediately before dispatch.</param>
	/// <param name="options">Connection options for the Platform realtime endpoint.</param>
	public HttpPlatformRequestExecutor(
		IPlatformRequestAuthorizer authorizer,
		HttpPlatformRequestExecutorOptions options)
		: this(CreateDefaultHandler(), authorizer, options, disposeHandler: true)
	{
	}

	/// <summary>
	/// Leaves the handler to the caller, because HttpClient is told not to dispose it.
	/// </summary>
	internal HttpPlatformRequestExecutor(
		HttpMessageHandler handler,
		IPlatformRequestAuthorizer authorizer,
		HttpPlatformRequestExecutorOptions options)
		: this(handler, authorizer, options, disposeHandler: false)
	{
	}

	private HttpPlatformRequestExecutor(
		HttpMessageHandler handler,
		IPlatformRequestAuthorizer authorizer,
		HttpPlatformRequestExecutorOptions options,
		bool disposeHandler)
	{
		ArgumentNullException.ThrowIfNull(handler);
		ArgumentNullException.ThrowIfNull(authorizer);
		ArgumentNullException.ThrowIfNull(options);
		// Validation runs before any field is set, so a bad option throws before an HttpClient is
		// created.
		options.Validate();

		_httpClient = CreateHttpClient(handler, disposeHandler);
		_authorizer = authorizer;
		_options = options;
	}

	/// <inheritdoc />
	public async ValueTask<PlatformResponse> SendAsync(
		PlatformRequestContext context,
		PlatformRequest request,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(context);
		ArgumentNullException.ThrowIfNull(request);

		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// One linked token covers authorization, sending and body reading, so the caller's
		// cancellation or this deadline stops any of them. The HttpClient timeout is infinite, so
		// this is the only request deadline.
		timeout.CancelAfter(_options.RequestTimeout);

		Uri requestUri = ResolveRequestUri(request.Path);
		using var message = new HttpRequestMessage(request.Method, requestUri);
		// An empty body still gets Content when a content type is given, because the Content-Type
		// header lives on the content object.
		if (!request.Body.IsEmpty || request.ContentType is not null)
		{
			message.Content = new ReadOnlyMemoryContent(request.Body);
			if (request.ContentType is not null)
			{
				message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
			}
		}

		message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		// Authorization runs after the content and Accept header are set, so the authorizer sees
		// the final message.
		await _authorizer.AuthorizeAsync(context, message, timeout.Token).ConfigureAwait(false);

		using HttpResponseMessage response = await _httpClient.SendAsync(
				message,
				HttpCompletionOption.ResponseHeadersRead,
				timeout.Token)
			.ConfigureAwait(false);

		// Non-success statuses, including 3xx because redirects are not followed, come back as
		// responses rather than exceptions.
		if (!response.IsSuccessStatusCode)
		{
			ReadOnlyMemory<byte> errorBody = IsReconnectPath(request.Path)
				? await ReadTakeoverErrorCodeAsync(response.Content, timeout.Token).ConfigureAwait(false)
				: ReadOnlyMemory<byte>.Empty;
			return new PlatformResponse(response.StatusCode, errorBody);
		}

		if (!request.ExpectsResponseBody)
		{
			return new PlatformResponse(response.StatusCode, ReadOnlyMemory<byte>.Empty);
		}

		ReadOnlyMemory<byte> responseBody = await ReadResponseBodyAsync(response.Content, timeout.Token)
			.ConfigureAwait(false);
		return new PlatformResponse(response.StatusCode, responseBody);
	}

	/// <inheritdoc />
	public void Dispose()
	{
		_httpClient.Dispose();
	}

	private static bool IsReconnectPath(string path)
	{
		// Ordinal and case-sensitive: "/u/agent/call/42/reconnect" matches,
		// "/U/agent/call/42/reconnect" does not.
		return path.StartsWith("/u/agent/call/", StringComparison.Ordinal) &&
			path.EndsWith("/reconnect", StringComparison.Ordinal);
	}

	private static async ValueTask<ReadOnlyMemory<byte>> ReadTakeoverErrorCodeAsync(
		HttpContent content,
		CancellationToken cancellationToken)
	{
		// A declared length over 4096 bytes yields an empty body without reading. A missing length
		// compares false and falls through to the bounded read.
		if (content.Headers.ContentLength > TakeoverErrorCodeMaxResponseBodyBytes)
		{
			return ReadOnlyMemory<byte>.Empty;
		}

		await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		using var projected = new MemoryStream();
		byte[] chunk = new byte[1024];
		while (true)
		{
			int remaining = TakeoverErrorCodeMaxResponseBodyBytes - (int)projected.Length;
			// Asks for one byte more than remains, so overflow is detectable: with 4096 bytes
			// held, remaining is 0, and any byte read makes bytesRead exceed remaining.
			int bytesRead = await stream.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, remaining + 1)), cancellationToken)
				.ConfigureAwait(false);
			if (bytesRead == 0)
			{
				return PlatformTakeoverErrorCode.Project(projected.ToArray());
			}

			if (bytesRead > remaining)
			{
				return ReadOnlyMemory<byte>.Empty;
			}

			projected.Write(chunk, 0, bytesRead);
		}
	}

	internal static SocketsHttpHandler CreateDefaultHandler()
	{
		// With redirects off, a 3xx is returned to SendAsync as-is. With cookies off, no state
		// carries between requests.
		return new SocketsHttpHandler
		{
			AllowAutoRedirect = false,
			UseCookies = false
		};
	}

	internal static HttpClient CreateHttpClient(HttpMessageHandler handler, bool disposeHandler)
	{
		return new HttpClient(handler, disposeHandler)
		{
			Timeout = Timeout.InfiniteTimeSpan
		};
	}

	private async ValueTask<ReadOnlyMemory<byte>> ReadResponseBodyAsync(
		HttpContent content,
		CancellationToken cancellationToken)
	{
		// A declared oversized length throws before any byte is read. The chunked loop still
		// enforces the limit when the length is absent or wrong.
		if (content.Headers.ContentLength > _options.MaxResponseBodyBytes)
		{
			throw ResponseBodyTooLarge();
		}

		// Pre-sizes the buffer to a trusted length; an unknown length starts at 0 and grows.
		int initialCapacity = content.Headers.ContentLength is >= 0 and <= int.MaxValue
			? (int)content.Headers.ContentLength.Value
			: 0;

		using var projected = new MemoryStream(initialCapacity);
		await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		// For the default 1 MiB limit the chunk is 81920 bytes; for a 1000-byte limit it is 1000.
		byte[] chunk = new byte[Math.Min(MaxResponseCopyBufferSize, _options.MaxResponseBodyBytes)];
		while (true)
		{
			long remaining = _options.MaxResponseBodyBytes - projected.Length;
			// Requests remaining + 1 bytes, capped by the chunk length, so the int cast fits. At
			// the limit, remaining is 0 and any further byte throws.
			int bytesRead = await stream.ReadAsync(
					chunk.AsMemory(0, (int)Math.Min(chunk.Length, remaining + 1)),
					cancellationToken)
				.ConfigureAwait(false);
			if (bytesRead == 0)
			{
				return projected.ToArray();
			}

			if (bytesRead > remaining)
			{
				throw ResponseBodyTooLarge();
			}

			await projected.WriteAsync(chunk.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Only builds the exception; callers throw it.
	/// </summary>
	private InvalidDataException ResponseBodyTooLarge()
	{
		return new InvalidDataException(
			$"Platform response body exceeds the configured limit of {_options.MaxResponseBodyBytes} bytes.");
	}

	private Uri ResolveRequestUri(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		var resolved = new Uri(_options.RealtimeBaseAddress, path);
		// Rejects a path that resolves to another origin, such as an absolute URI or a "//host/x"
		// form. Scheme, IDN host and port must all equal the base address.
		if (!string.Equals(resolved.Scheme, _options.RealtimeBaseAddress.Scheme, StringComparison.OrdinalIgnoreCase) ||
			!string.Equals(resolved.IdnHost, _options.RealtimeBaseAddress.IdnHost, StringComparison.OrdinalIgnoreCase) ||
			resolved.Port != _options.RealtimeBaseAddress.Port)
		{
			throw new InvalidOperationException("Platform requests must target the configured realtime origin.");
		}

		return resolved;
	}
}
