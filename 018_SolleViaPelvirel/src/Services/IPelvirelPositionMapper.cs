namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Maps positions both ways between SIP and LRDI; false means no mapping.
/// </summary>
public interface IPelvirelPositionMapper
{
   bool TryMapPosition(string sipPosition, out string lrdiPosition);
   bool TryMapPositionReverse(string lrdiPosition, out string sipPosition);
}
