using System;

namespace SolleVia.PlatformClient;

/// <summary>
/// Configures connection behavior for the HTTPS realtime Platform endpoint.
/// </summary>
public sealed class HttpPlatformRequestExecutorOptions
{
	/// <summary>
	/// Upper bound for RequestTimeout, checked in Validate.
	/// </summary>
	internal const uint MaximumRequestTimeoutMilliseconds = 4_294_967_294;

	/// <summary>
	/// Absolute HTTPS origin for the Platform realtime endpoint.
	/// </summary>
	public required Uri RealtimeBaseAddress { get; init; }

	/// <summary>
	/// Maximum duration for a single outgoing request.
	/// </summary>
	public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Maximum response payload size retained in memory.
	/// </summary>
	public int MaxResponseBodyBytes { get; init; } = 1024 * 1024;

	internal void Validate()
	{
		// Checked first, since Scheme on a relative Uri throws instead of returning a value.
		if (!RealtimeBaseAddress.IsAbsoluteUri)
		{
			throw new ArgumentException("RealtimeBaseAddress must be an absolute URI.", nameof(RealtimeBaseAddress));
		}

		if (!string.Equals(RealtimeBaseAddress.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
		{
			throw new ArgumentException("RealtimeBaseAddress must use HTTPS.", nameof(RealtimeBaseAddress));
		}

		// Zero and negative timeouts are rejected, as is anything above
		// MaximumRequestTimeoutMilliseconds.
		if (RequestTimeout <= TimeSpan.Zero || RequestTimeout.TotalMilliseconds > MaximumRequestTimeoutMilliseconds)
		{
			throw new ArgumentOutOfRangeException(
				nameof(RequestTimeout),
				RequestTimeout,
				$"RequestTimeout must be positive and no greater than {MaximumRequestTimeoutMilliseconds} milliseconds.");
		}

		// A positive limit keeps the copy buffer non-empty and the overflow check meaningful.
		if (MaxResponseBodyBytes <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(MaxResponseBodyBytes));
		}
	}
}
