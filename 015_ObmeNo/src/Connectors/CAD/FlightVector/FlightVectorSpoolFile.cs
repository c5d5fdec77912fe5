/*
 * Wraps a spool file path as a typed record with value-based equality.
 */
namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed record FlightVectorSpoolFile(string Path);
