/*
 * Value and label pair, with an optional description, for one selectable choice.
 */
namespace ObmeNo.Models.Realtime;

public class SelectOption
{
    public required string Value { get; set; }
    public required string Label { get; set; }
    public string? Description { get; set; }
}
