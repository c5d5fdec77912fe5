/*
 * Describes one network interface by its system name, friendly name and description.
 */
namespace ObmeNo.Models.Realtime;

public class NetworkInterface
{
    public required string Name { get; set; }
    public required string FriendlyName { get; set; }
    public required string Description { get; set; }
}
