namespace ObmeNo.Connectors.SIPY.ViperFeed;

/// <summary>
/// A dialog's interpretation of its captured Viper headers.
/// </summary>
/// <param name="Kind">What kind of leg the headers indicate.</param>
/// <param name="TrunkChannel">
/// The channel the leg concerns: the remote channel (<see cref="ViperLegKind.ParkService"/>,
/// <see cref="ViperLegKind.ParkTimeout"/>) or the operation header's parameter.
/// </param>
/// <param name="UniqueCallId">The per-call unique identifier, when carried.</param>
/// <param name="PositionOriginated">
/// Whether the leg carried a Viper operation header.
/// </param>
internal sealed record ViperLegHeaders(ViperLegKind Kind, string TrunkChannel, string? UniqueCallId,
    bool PositionOriginated)
{
    /// <summary>
    /// TrunkChannel is declared non-nullable, yet this instance carries null, so callers must check
    /// Kind before reading the channel.
    /// </summary>
    public static ViperLegHeaders None { get; } = new(ViperLegKind.None, null, null, false);
}
