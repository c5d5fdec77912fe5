using SolleVia.Sipy.Core.SIP;
using Serilog;

namespace ObmeNo.Connectors.SIPY;

/// <summary>
/// Trivial <see cref="ICncIdMatcher"/> that accepts every CNC ID.
/// </summary>
public sealed class MatchAllCncIdMatcher : ICncIdMatcher
{
	/// <summary>
	/// There is one shared instance because the matcher has no state.
	/// </summary>
	public static readonly MatchAllCncIdMatcher Instance = new();

	private MatchAllCncIdMatcher()
	{
	}

	public bool Matches(string? cncId)
	{
		return true;
	}
}

/// <summary>
/// Trivial <see cref="ICncIdMatcher"/> that rejects every CNC ID. Used for
/// fail-closed behavior when no filter has been configured — a SIPY connector
/// must always be explicit about which CNC IDs it accepts.
/// </summary>
public sealed class MatchNoneCncIdMatcher : ICncIdMatcher
{
	/// <summary>
	/// A single stateless instance is shared wherever the fail-closed default is needed.
	/// </summary>
	public static readonly MatchNoneCncIdMatcher Instance = new();

	private MatchNoneCncIdMatcher()
	{
	}

	public bool Matches(string? cncId)
	{
		return false;
	}
}

/// <summary>
/// Exact-match <see cref="ICncIdMatcher"/> backed by a case-insensitive
/// <see cref="HashSet{T}"/>. CNC IDs in the filter are compared using
/// <see cref="StringComparer.OrdinalIgnoreCase"/>.
/// </summary>
public sealed class ExactCncIdMatcher : ICncIdMatcher
{
	private readonly HashSet<string> _cncIds;

	public ExactCncIdMatcher(IReadOnlyCollection<string> cncIds)
	{
		ArgumentNullException.ThrowIfNull(cncIds);
		// Duplicates collapse, and ids that differ only in case count as the same id.
		_cncIds = new HashSet<string>(cncIds, StringComparer.OrdinalIgnoreCase);
	}

	public bool Matches(string? cncId)
	{
		// A null or empty id never matches, even if the filter somehow contains an empty entry.
		return !string.IsNullOrEmpty(cncId) && _cncIds.Contains(cncId);
	}
}

/// <summary>
/// Builds an <see cref="ICncIdMatcher"/> from the per-connector
/// <c>Sipy:InProcess:MatchFilter</c> configuration value.
/// </summary>
/// <remarks>
/// <para>
/// Fail-closed semantics: every SIPY connector must be explicit about which CNC IDs it
/// accepts. A null, empty, or whitespace-only filter therefore returns
/// <see cref="MatchNoneCncIdMatcher"/>, which rejects every record. This ensures that a
/// misconfigured connector cannot silently accept records intended for another site.
/// </para>
/// <para>
/// A filter that yields no valid entries (e.g. "," or "   ") also returns
/// <see cref="MatchNoneCncIdMatcher"/>.
/// </para>
/// </remarks>
public static class CncIdMatcherFactory
{
	/// <summary>
	/// Builds a CNC ID matcher from the supplied filter string. Leading and trailing whitespace is
	/// trimmed from each entry before comparison.
	/// </summary>
	/// <param name="filter">Comma-separated CNC ID filter, or <c>null</c>/empty to reject all.</param>
	/// <param name="logger">Logger used to surface configuration warnings.</param>
	public static ICncIdMatcher Create(string? filter, ILogger logger)
	{
		ArgumentNullException.ThrowIfNull(logger);

		// This check keeps a missing filter from being treated as "accept all".
		if (string.IsNullOrWhiteSpace(filter))
		{
			logger.Warning(
				"MatchFilter not configured; rejecting every PRR. " +
				"Select MatchStrategy=all to intentionally receive every CNC ID.");
			return MatchNoneCncIdMatcher.Instance;
		}

		// Trimming and dropping empties means " a , ,b " yields ["a","b"], while "," yields an
		// empty array that is rejected below.
		var entries = filter
			.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (entries.Length == 0)
		{
			logger.Warning(
				"MatchFilter '{Filter}' has no usable CNC ID entries; rejecting all PRRs for this " +
				"connector (fail-closed) to avoid accepting another site's records. Fix the filter.",
				filter);
			return MatchNoneCncIdMatcher.Instance;
		}

		logger.Information("PRR dispatch configured with {Count} CNC ID(s) from MatchFilter.", entries.Length);
		return new ExactCncIdMatcher(entries);
	}

	/// <summary>
	/// Convenience guard against a <c>null</c> matcher reference (in addition to the
	/// instances returned by <see cref="Create"/>) for callers that construct matchers
	/// from different sources.
	/// </summary>
	public static bool MatchesOrReject(ICncIdMatcher? matcher, string? cncId)
	{
		// A null matcher counts as a rejection, which keeps the fail-closed rule for callers.
		return matcher is not null && matcher.Matches(cncId);
	}
}
