using SharpPcap;

namespace SolleVia.Sipy.Core.Buffers;

/// <summary>Queue of captured frames that a capture source fills and one consumer drains.</summary>
public interface IPacketBuffer : IDisposable
{
    void BufferPacket(RawCapture packet);

    Task ProcessBuffer(CancellationToken cancellationToken);

    void Complete();
}
