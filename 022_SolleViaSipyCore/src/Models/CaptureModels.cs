/*
 * Carries capture data: an ID paired with its handle, a network device's name, MAC and
 * description, and a handle that opens named VoIP streams.
 */
namespace SolleVia.Sipy.Core.Models;

public sealed record CaptureAllocation(string CaptureId, ICaptureHandle Handle);

public class DeviceInfo
{
    public required string Name {get; init;}
    public required string Description {get; init;}
    public required string MacAddress {get;init;}

    public override string ToString() => $"NAME[{Name}] MAC[{MacAddress}] - {Description}";
}

public interface ICaptureHandle
{
    Stream AddVoipFile(string name);
    bool IsActive => true;
}
