/*
 * Decodes received location-transport events into decode results; Reset also returns a result, and
 * implementations must be disposable.
 */
using SolleVia.Location.Core.Transport;

namespace SolleVia.Vesta.Core;

public interface ICallFeedDecoder : IDisposable
{
    VestaDecodeResult Decode(LocationDataReceivedEventArgs input);

    VestaDecodeResult Reset();
}
