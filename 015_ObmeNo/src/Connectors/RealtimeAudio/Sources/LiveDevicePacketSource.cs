/*
 * Finds a live capture device by name, opens it in promiscuous mode when capture starts and
 * forwards each packet it captures to OnPacketReceived subscribers as a RawCapture. The
 * constructor throws when no device has the given name, so a constructed instance always has a
 * device. StartCapture attaches the arrival handler, then opens and starts the device. StopCapture
 * stops, closes and detaches in that order. The token source is created on each start and disposed
 * on each stop, even when stopping fails.
 */
using Serilog;
using SharpPcap;

namespace ObmeNo.Connectors.RealtimeAudio.Sources
{
    /// <summary>
    /// Packet source that captures packets from a live network device in real-time
    /// </summary>
    public class LiveDevicePacketSource : IIPacketSource
    {
        private readonly ILogger _logger;
        private readonly ICaptureDevice _device;

        private CancellationTokenSource? _cancellationTokenSource;

        public event EventHandler<RawCapture>? OnPacketReceived;

        public LiveDevicePacketSource(ILogger logger, string deviceName)
        {
            _logger = logger.ForContext<LiveDevicePacketSource>();
            _logger.Debug("Initializing LiveDevicePacketSource for device {DeviceName}", deviceName);

            try
            {
                // The name must match exactly, with case, and the first device in the list with
                // that name is used.
                _device = CaptureDeviceList.Instance.FirstOrDefault(d => d.Name == deviceName);
                if (_device == null)
                {
                    _logger.Error("Device {DeviceName} not found", deviceName);
                    throw new ArgumentException($"Device {deviceName} not found.");
                }

                _logger.Debug("Device {DeviceName} found successfully", deviceName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error initializing packet capture device {DeviceName}", deviceName);
                // Rethrowing means no instance exists when lookup fails. The not-found error is
                // logged twice: once above and once here.
                throw;
            }
        }

        public void StartCapture()
        {
            try
            {
                if (_device == null)
                {
                    _logger.Warning("Cannot start capture - device is null");
                    return;
                }

                _logger.Information("Starting capture on device {DeviceName}", _device.Name);

                _cancellationTokenSource = new CancellationTokenSource();
                // The handler is attached before the device starts, so packets from the first
                // moment of capture reach subscribers.
                _device.OnPacketArrival += Device_OnPacketArrival;
                // Promiscuous mode also captures frames not addressed to this host. The 1000 is
                // the read timeout in milliseconds.
                _device.Open(DeviceModes.Promiscuous, 1000);
                _device.StartCapture();

                _logger.Debug("Capture started successfully on device {DeviceName}", _device.Name);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error starting capture on device {DeviceName}", _device?.Name);
                throw;
            }
        }

        public void StopCapture()
        {
            try
            {
                if (_device != null)
                {
                    _logger.Debug("Stopping capture on device {DeviceName}", _device.Name);

                    // The device is stopped before it is closed, and the handler is detached only
                    // after both steps succeed.
                    _cancellationTokenSource?.Cancel();
                    _device.StopCapture();
                    _device.Close();
                    _device.OnPacketArrival -= Device_OnPacketArrival;

                    _logger.Information("Capture stopped on device {DeviceName}", _device.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error stopping capture on device {DeviceName}", _device?.Name);
                throw;
            }
            finally
            {
                // This runs even when stopping throws, so a later StartCapture always begins with
                // a new token source.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private void Device_OnPacketArrival(object sender, PacketCapture e)
        {
            try
            {
                // When nothing is subscribed, the packet is dropped without calling GetPacket.
                if (OnPacketReceived != null)
                {
                    var packet = e.GetPacket();
                    if (packet != null)
                    {
                        OnPacketReceived(this, packet);
                    }
                    else
                    {
                        _logger.Warning("Null packet received from device {DeviceName}", _device?.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by subscribers also land here, so one bad packet or handler
                // does not stop the device's capture.
                _logger.Error(ex, "Error processing packet from device {DeviceName}", _device?.Name);
                // Don't rethrow - we want to keep capturing even if one packet fails
            }
        }
    }
}
