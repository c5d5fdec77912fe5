namespace ObmeNo.Core.SchemaDiscovery;

/// <summary>
/// Oracle-specific schema discovery scripts.
/// </summary>
public static partial class OracleDiscoveryScript
{
    /// <summary>
    /// Recomputed on every access; statements are separated by one blank line.
    /// </summary>
    public static string Chunk1Sql => string.Join("\n\n", Chunk1Statements);
}
