/*
 * Result of one processor call: the accepted events and their counted diagnostics.
 */
namespace SolleVia.Viper;

public sealed record ViperConsoleFeedBatch(
    IReadOnlyList<ViperParkEvent> Events,
    IReadOnlyList<ViperConsoleFeedDiagnostic> Diagnostics);
