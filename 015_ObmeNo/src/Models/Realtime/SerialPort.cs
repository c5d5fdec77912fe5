/*
 * Describes one serial port by its name and description.
 */
namespace ObmeNo.Models.Realtime;

public class SerialPort
{
    public required string Name { get; set; }
    public required string Description { get; set; }
}
