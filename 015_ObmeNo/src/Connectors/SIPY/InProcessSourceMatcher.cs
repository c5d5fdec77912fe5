using System.Net;
using System.Text.RegularExpressions;
using SolleVia.Sipy.Core.SipRec.Contracts;
using Serilog;

namespace ObmeNo.Connectors.SIPY;

/// <summary>
/// Trivial <see cref="IInProcessSourceMatcher"/> that either accepts or rejects everything.
/// Used for fail-closed behavior (rejecting) and an explicit "feed everything"
/// configuration (match-all).
/// </summary>
public sealed class ConstantSourceMatcher : IInProcessSourceMatcher
{
	public static readonly ConstantSourceMatcher MatchAll = new(InProcessMatchDecision.Accept);
	public static readonly ConstantSourceMatcher MatchNone = new(InProcessMatchDecision.Reject);

	private readonly InProcessMatchDecision _decision;

	private ConstantSourceMatcher(
		InProcessMatchDecision decision)
	{
		_decision = decision;
	}

	public InProcessMatchDecision EvaluateRouting(SipRecTenantRouting? routing)
	{
		// A missing routing always rejects, even for MatchAll, so "all" never accepts traffic
		// without routing data.
		return routing is null ? InProcessMatchDecision.Reject : _decision;
	}
}

/// <summary>
/// Accepts requests whose parsed source IP falls inside one of the configured CIDR ranges.
/// </summary>
public sealed class CidrSourceMatcher : IInProcessSourceMatcher
{
	private readonly IReadOnlyList<IPNetwork> _networks;

	public CidrSourceMatcher(IReadOnlyList<IPNetwork> networks)
	{
		ArgumentNullException.ThrowIfNull(networks);
		_networks = networks;
	}

	public InProcessMatchDecision EvaluateRouting(SipRecTenantRouting? routing)
	{
		return EvaluateSource(routing?.SignalingSourceIpAddress);
	}

	private InProcessMatchDecision EvaluateSource(string? source)
	{
		// A missing or unparsable source address rejects without checking any network.
		if (!string.IsNullOrEmpty(source) && IPAddress.TryParse(source, out var ip))
		{
			// The first containing network accepts, so the order of the list does not change the
			// result.
			foreach (var network in _networks)
			{
				if (network.Contains(ip))
				{
					return InProcessMatchDecision.Accept;
				}
			}
		}

		return InProcessMatchDecision.Reject;
	}
}

/// <summary>
/// Accepts requests whose Request-URI hostname matches one of the configured
/// <c>*.suffix</c> patterns. Wildcards use glob semantics.
/// </summary>
public sealed class HostnameSourceMatcher : IInProcessSourceMatcher
{
	private readonly IReadOnlyList<Regex> _patterns;

	public HostnameSourceMatcher(IReadOnlyList<string> patterns)
	{
		ArgumentNullException.ThrowIfNull(patterns);
		_patterns = patterns.Select(GlobToRegex).ToList();
	}

	public InProcessMatchDecision EvaluateRouting(SipRecTenantRouting? routing)
	{
		// A blank host is rejected before the regexes run, so "*" cannot match an empty host.
		if (routing is null || string.IsNullOrWhiteSpace(routing.RequestUriHost))
		{
			return InProcessMatchDecision.Reject;
		}

		// Patterns are anchored and case-insensitive, so "*.example.org" matches "a.EXAMPLE.org"
		// but not "example.org".
		return _patterns.Any(pattern => pattern.IsMatch(routing.RequestUriHost))
			? InProcessMatchDecision.Accept
			: InProcessMatchDecision.Reject;
	}

	private static Regex GlobToRegex(string glob)
	{
		// Escape every regex metacharacter first, then turn only the escaped '*' back into ".*",
		// so '.' stays a literal dot.
		var escaped = Regex.Escape(glob).Replace(@"\*", ".*");
		return new Regex("^" + escaped + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}
}

/// <summary>
/// Accepts requests whose Tenant ID equals (case-insensitively) one of the configured filter strings.
/// </summary>
public sealed class TenantIdSourceMatcher : IInProcessSourceMatcher
{
	private readonly HashSet<string> _tenantIds;

	public TenantIdSourceMatcher(IReadOnlyCollection<string> tenantIds)
	{
		ArgumentNullException.ThrowIfNull(tenantIds);
		// Tenant ids compare ordinally and ignore case, so casing differences in configuration do
		// not cause misses.
		_tenantIds = new HashSet<string>(tenantIds, StringComparer.OrdinalIgnoreCase);
	}

	public InProcessMatchDecision EvaluateRouting(SipRecTenantRouting? routing)
	{
		if (routing is null || string.IsNullOrWhiteSpace(routing.TenantId))
		{
			return InProcessMatchDecision.Reject;
		}

		return _tenantIds.Contains(routing.TenantId)
			? InProcessMatchDecision.Accept
			: InProcessMatchDecision.Reject;
	}
}

/// <summary>
/// Builds an <see cref="IInProcessSourceMatcher"/> from the per-connector
/// strategy and filter settings. Supported strategies are "cidr" (default),
/// "hostname", "tenantid", and "all". The filter is fail-closed: a
/// null/empty/unusable filter rejects every record.
/// </summary>
public static class InProcessSourceMatcherFactory
{
	public const string CidrStrategy = "cidr";
	public const string HostnameStrategy = "hostname";
	public const string TenantIdStrategy = "tenantid";
	public const string AllStrategy = "all";

	/// <summary>
	/// Builds an <see cref="IInProcessSourceMatcher"/> from the supplied strategy and
	/// filter strings.
	/// </summary>
	/// <param name="strategy">One of "cidr" (default), "hostname", "tenantid", or "all" (case-insensitive).</param>
	/// <param name="filter">
	/// Comma-separated filter matching <paramref name="strategy"/>, or
	/// null/empty/whitespace to reject all traffic.
	/// </param>
	/// <param name="logger">Logger used to surface configuration warnings.</param>
	public static IInProcessSourceMatcher Create(string strategy, string? filter, ILogger logger)
	{
		ArgumentNullException.ThrowIfNull(logger);

		if (string.IsNullOrWhiteSpace(strategy))
		{
			logger.Warning(
				"In-process match strategy is missing; rejecting all traffic. " +
				"Select MatchStrategy=all explicitly to receive everything.");
			return ConstantSourceMatcher.MatchNone;
		}

		// Normalising here lets "CIDR", " Hostname " and "hostname" select the same strategy.
		var normalized = strategy.Trim().ToLowerInvariant();
		// "all" is checked before the filter so it works with an empty filter. It is the only
		// route to accepting everything.
		if (normalized is AllStrategy)
		{
			logger.Warning("In-process match strategy is ALL; this SIPY connector will intentionally receive every SIPREC call and PRR record.");
			return ConstantSourceMatcher.MatchAll;
		}

		// Every other strategy, including an unknown one, needs a filter. Without one the
		// connector rejects everything.
		if (string.IsNullOrWhiteSpace(filter))
		{
			logger.Warning(
				"In-process tenant filter is empty for strategy {Strategy}; rejecting all traffic. " +
				"Select MatchStrategy=all to intentionally receive everything.",
				normalized);
			return ConstantSourceMatcher.MatchNone;
		}

		var entries = filter
			.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

		return normalized switch
		{
			HostnameStrategy => BuildHostname(entries, filter, logger),
			CidrStrategy => BuildCidr(entries, filter, logger),
			TenantIdStrategy => BuildTenantId(entries, filter, logger),
			_ => BuildUnknownStrategy(normalized, entries, filter, logger),
		};
	}

	/// <summary>
	/// Convenience guard against a <c>null</c> matcher (in addition to the instances returned by
	/// <see cref="Create"/>) for callers that construct matchers from other sources.
	/// </summary>
	public static InProcessMatchDecision EvaluateOrReject(IInProcessSourceMatcher? matcher, SipRecTenantRouting? routing)
	{
		if (matcher is null)
		{
			return InProcessMatchDecision.Reject;
		}

		return matcher.EvaluateRouting(routing);
	}

	private static IInProcessSourceMatcher BuildUnknownStrategy(
		string strategy,
		string[] entries,
		string filter,
		ILogger logger)
	{
		logger.Warning(
			"Unknown in-process match strategy '{Strategy}'; defaulting to CIDR (source IP).",
			strategy);
		return BuildCidr(entries, filter, logger);
	}

	private static IInProcessSourceMatcher BuildCidr(
		string[] entries,
		string filter,
		ILogger logger)
	{
		var networks = new List<IPNetwork>();
		foreach (var entry in entries)
		{
			if (TryParseCidr(entry, out var network))
			{
				networks.Add(network);
			}
			else if (LooksLikeHostname(entry))
			{
				logger.Warning(
					"Ignoring in-process CIDR filter entry '{Entry}' — it looks like a hostname, not an IP/CIDR. " +
					"If this connector should filter by Request-URI hostname, set Sipy:InProcess:MatchStrategy to 'hostname'.",
					entry);
			}
			else
			{
				logger.Warning(
					"Ignoring invalid in-process CIDR filter entry '{Entry}' (expected an IP address or CIDR range).",
					entry);
			}
		}

		if (networks.Count == 0)
		{
			logger.Warning(
				"In-process CIDR filter '{Filter}' has no valid IP/CIDR entries; rejecting all " +
				"establishing INVITEs for this connector (fail-closed) to avoid accepting other " +
				"tenants' calls. Fix the filter.",
				filter);
			return ConstantSourceMatcher.MatchNone;
		}

		logger.Information("In-process feed configured with CIDR source filter ({Count} IP/CIDR range(s)).", networks.Count);
		return new CidrSourceMatcher(networks);
	}

	// Hostname alphabet: letters, digits, '.', '*', '_' and '-'. CIDR ranges and IPv6
	// addresses contain '/' or ':', which are outside this alphabet.
	private static readonly Regex ValidHostnamePattern = new(@"^[A-Za-z0-9.*_-]+$",
		RegexOptions.CultureInvariant);

	private static IInProcessSourceMatcher BuildHostname(
		string[] entries,
		string filter,
		ILogger logger)
	{
		var patterns = new List<string>();
		foreach (var entry in entries)
		{
			if (ValidHostnamePattern.IsMatch(entry))
			{
				patterns.Add(entry);
			}
			else if (TryParseCidr(entry, out _))
			{
				logger.Warning(
					"Ignoring in-process hostname filter entry '{Entry}' — it looks like an IP/CIDR, not a hostname. " +
					"If this connector should filter by source IP, set Sipy:InProcess:MatchStrategy to 'cidr'.",
					entry);
			}
			else
			{
				logger.Warning(
					"Ignoring invalid in-process hostname filter entry '{Entry}' (expected a hostname or wildcard pattern).",
					entry);
			}
		}

		if (patterns.Count == 0)
		{
			logger.Warning(
				"In-process hostname filter '{Filter}' has no valid hostname patterns; rejecting all " +
				"establishing INVITEs for this connector (fail-closed) to avoid accepting other " +
				"tenants' calls. Fix the filter.",
				filter);
			return ConstantSourceMatcher.MatchNone;
		}

		logger.Information("In-process feed configured with hostname (Request-URI) filter ({Count} pattern(s)).", patterns.Count);
		return new HostnameSourceMatcher(patterns);
	}

	private static IInProcessSourceMatcher BuildTenantId(
		string[] entries,
		string filter,
		ILogger logger)
	{
		var tenantIds = new List<string>();
		foreach (var entry in entries)
		{
			// This check only warns. The entry is still added, because a tenant id may
			// legitimately look like an address.
			if (TryParseCidr(entry, out _))
			{
				logger.Warning(
					"In-process Tenant ID filter entry '{Entry}' looks like an IP/CIDR, not a Tenant ID. " +
					"If this connector should filter by source IP, set MatchStrategy to 'cidr'.",
					entry);
			}

			tenantIds.Add(entry);
		}

		// Entries are never filtered in this loop, so this is reached only if the split produced
		// nothing, for example from a filter of ",".
		if (tenantIds.Count == 0)
		{
			logger.Warning(
				"In-process Tenant ID filter '{Filter}' has no usable entries; rejecting all " +
				"establishing calls for this connector (fail-closed) to avoid accepting other " +
				"tenants' calls. Fix the filter.",
				filter);
			return ConstantSourceMatcher.MatchNone;
		}

		logger.Information("In-process feed configured with Tenant ID filter ({Count} ID(s)).", tenantIds.Count);
		return new TenantIdSourceMatcher(tenantIds);
	}

	private static bool LooksLikeHostname(string entry)
	{
		// An entry looks like a hostname when it uses the hostname alphabet, contains at
		// least one letter, and has a dot or a wildcard.
		return ValidHostnamePattern.IsMatch(entry)
		       && entry.Any(char.IsLetter)
		       && (entry.Contains('.') || entry.Contains('*'));
	}

	// Accept "ip" or "ip/prefix". Plain IPs become /32 (IPv4) or /128 (IPv6).
	private static bool TryParseCidr(string entry, out IPNetwork network)
	{
		if (entry.Contains('/'))
		{
			// IPNetwork.TryParse decides whether "ip/prefix" is valid, including the prefix range.
			return IPNetwork.TryParse(entry, out network);
		}

		if (IPAddress.TryParse(entry, out var ip))
		{
			var prefix = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
			network = new IPNetwork(ip, prefix);
			return true;
		}

		network = default;
		return false;
	}
}
