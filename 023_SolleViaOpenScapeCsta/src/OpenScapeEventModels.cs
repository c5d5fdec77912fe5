/*
 * Immutable records for CSTA device identity, and for a connection scope that pairs two IP
 * endpoints with a generation number.
 */
using System.Net;

namespace SolleVia.OpenScape.Csta;

internal sealed record OpenScapeCstaDevice(string PrimaryNumber, string DisplayName, string DisplayNumber, string Ond, string Uid, string NumberingPlan);
internal sealed record OpenScapeCstaAssociationScope(OpenScapeCstaEndpoint FirstEndpoint, OpenScapeCstaEndpoint SecondEndpoint, long Generation);
internal sealed record OpenScapeCstaEndpoint(IPAddress Address, ushort Port);
