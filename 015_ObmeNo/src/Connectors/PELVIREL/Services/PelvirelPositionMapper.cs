using ObmeNo.Models.Realtime;
using Serilog;
using System.Collections.Concurrent;

namespace ObmeNo.Connectors.PELVIREL.Services;

/// <summary>
/// Maps Pelvirel identifiers (ANI, SIP URI, user numbers) to Positions
/// Handles various identifier formats and normalization
/// </summary>
public class PelvirelPositionMapper : IDisposable
{
  private readonly ILogger _logger;
  private readonly ConcurrentDictionary<string, Position> _positionById = new();
  private readonly ConcurrentDictionary<string, Position> _positionByIdentifier = new();
  private bool _disposed;

  /// <summary>
  /// Initializes a new instance of the <see cref="PelvirelPositionMapper"/> class
  /// </summary>
  public PelvirelPositionMapper(ILogger logger)
  {
    _logger = logger.ForContext<PelvirelPositionMapper>();
  }

  /// <summary>
  /// Updates the position mappings with new positions
  /// </summary>
  public void UpdatePositions(List<Position> positions)
  {
    _logger.Debug("Updating position mappings with {Count} positions", positions.Count);

    // Both maps are cleared before refilling, so a lookup running concurrently with an update can
    // miss and return null.
    _positionById.Clear();
    _positionByIdentifier.Clear();

    foreach (var position in positions)
    {
      // Map by PositionId
      if (position.Id > 0)
      {
        // Ids of zero or below are not indexed, and such positions are also left out of
        // GetPositions.
        _positionById[position.Id.ToString()] = position;
      }

      // Map by identifier (if available)
      if (!string.IsNullOrWhiteSpace(position.Identifier))
      {
        // Only positions with a non-blank Identifier contribute their Identifiers list; keys are
        // lower-cased, and on a duplicate the later position wins.
        foreach (var id in position.Identifiers)
        {
          _positionByIdentifier[id.ToLowerInvariant()] = position;
        }
      }
    }

    _logger.Information("Position mappings updated: {IdMappings} by ID, {IdentifierMappings} by identifier",
        _positionById.Count, _positionByIdentifier.Count);
  }

  /// <summary>
  /// Maps a Pelvirel PositionId to a Position
  /// </summary>
  public Position? MapPositionIdToPosition(string positionId)
  {
    if (string.IsNullOrWhiteSpace(positionId))
      return null;

    // Direct lookup by PositionId
    if (_positionById.TryGetValue(positionId, out var position))
    {
      _logger.Verbose("Mapped PositionId {PositionId} to position {PositionName}", positionId, position.Name);
      return position;
    }

    // Try identifier lookup
    if (_positionByIdentifier.TryGetValue(positionId.ToLowerInvariant(), out position))
    {
      _logger.Verbose("Mapped PositionId {PositionId} to position {PositionName} via identifier", positionId, position.Name);
      return position;
    }

    _logger.Debug("No position mapping found for PositionId {PositionId}", positionId);
    return null;
  }

  /// <summary>
  /// Maps an ANI (phone number) to a Position
  /// </summary>
  public Position? MapAniToPosition(string ani)
  {
    if (string.IsNullOrWhiteSpace(ani))
      return null;

    // Digits only, so "+1 (555) 010" looks up "1555010"; an identifier stored with punctuation
    // will not match an ANI.
    var normalized = NormalizePhoneNumber(ani);

    if (_positionByIdentifier.TryGetValue(normalized, out var position))
    {
      _logger.Verbose("Mapped ANI {Ani} to position {PositionName}", ani, position.Name);
      return position;
    }

    _logger.Debug("No position mapping found for ANI {Ani}", ani);
    return null;
  }

  /// <summary>
  /// Maps a SIP URI to a Position
  /// </summary>
  public Position? MapSipUriToPosition(string sipUri)
  {
    if (string.IsNullOrWhiteSpace(sipUri))
      return null;

    // Extract user part from SIP URI (sip:userId@domain or sip:ani@domain)
    var user = ExtractUserFromSipUri(sipUri);
    if (string.IsNullOrWhiteSpace(user))
      return null;

    if (_positionByIdentifier.TryGetValue(user.ToLowerInvariant(), out var position))
    {
      _logger.Verbose("Mapped SIP URI {SipUri} to position {PositionName}", sipUri, position.Name);
      return position;
    }

    _logger.Debug("No position mapping found for SIP URI {SipUri}", sipUri);
    return null;
  }

  /// <summary>
  /// Maps an originating user name to a Position
  /// </summary>
  public Position? MapUserNameToPosition(string userName)
  {
    if (string.IsNullOrWhiteSpace(userName))
      return null;

    if (_positionByIdentifier.TryGetValue(userName.ToLowerInvariant(), out var position))
    {
      _logger.Verbose("Mapped UserName {UserName} to position {PositionName}", userName, position.Name);
      return position;
    }

    _logger.Debug("No position mapping found for UserName {UserName}", userName);
    return null;
  }

  /// <summary>
  /// Gets all positions
  /// </summary>
  public List<Position> GetPositions()
  {
    // Positions are stored by value under one id key each, so Distinct only removes repeats of the
    // same reference.
    return _positionById.Values.Distinct().ToList();
  }

  /// <summary>
  /// Normalizes phone numbers by removing non-digit characters
  /// </summary>
  private static string NormalizePhoneNumber(string phoneNumber)
  {
    // Remove all non-digit characters
    return new string(phoneNumber.Where(char.IsDigit).ToArray());
  }

  /// <summary>
  /// Extracts the user part from a SIP URI
  /// </summary>
  private static string? ExtractUserFromSipUri(string sipUri)
  {
    // SIP URI format: sip:userId@domain or sips:userId@domain
    var withoutScheme = sipUri
        .Replace("sip:", "", StringComparison.OrdinalIgnoreCase)
        .Replace("sips:", "", StringComparison.OrdinalIgnoreCase);

    var atIndex = withoutScheme.IndexOf('@');
    // An '@' at index 0 or none at all leaves the whole remainder, so "sip:@host" yields "@host".
    return atIndex > 0 ? withoutScheme[..atIndex] : withoutScheme;
  }

  /// <summary>
  /// Disposes the position mapper
  /// </summary>
  public void Dispose()
  {
    if (_disposed) return;

    _positionById.Clear();
    _positionByIdentifier.Clear();
    _disposed = true;
  }
}
