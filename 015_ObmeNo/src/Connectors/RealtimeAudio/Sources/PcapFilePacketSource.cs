/*
 * Replays packets from a pcap file on a background task and raises OnPacketReceived for each one.
 * Packets are spaced by the gaps between their recorded timestamps, divided by SpeedMultiplier and
 * capped at MaxDelayBetweenPackets. StartCapture opens the file and launches the replay. When the
 * file ends, the replay waits for in-flight handlers and raises OnCaptureComplete. StopCapture
 * cancels the replay, waits up to five seconds for it, then closes the file and disposes the
 * shared token source and event; it does this only once. A count of running handler calls, paired
 * with a reset event, lets the replay wait before it reports completion.
 */
using Serilog;
using SharpPcap;
using SharpPcap.LibPcap;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Connectors.RealtimeAudio.Sources
{
    /// <summary>
    /// Packet source that reads from a pcap file
    /// </summary>
    public class PcapFilePacketSource : IIPacketSource
    {
        private readonly CaptureFileReaderDevice _device;
        private readonly ILogger _logger;
        /// <summary>
        /// Set whenever the count of running handlers drops to zero; waited on once the replay
        /// ends.
        /// </summary>
        private readonly ManualResetEventSlim _processingComplete = new(false);
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// The number of OnPacketReceived invocations still running, changed only through
        /// Interlocked.
        /// </summary>
        private volatile int _packetsInProcess;
        private Task? _replayTask;
        /// <summary>
        /// Set on the first StopCapture, including one reached through Dispose, so cancellation and
        /// cleanup run at most once.
        /// </summary>
        private bool _stopped;

        /// <summary>
        /// Speed multiplier for packet replay (1.0 = original speed)
        /// </summary>
        public double SpeedMultiplier { get; set; } = 1.0;

        /// <summary>
        /// Whether to use real-time replay speed
        /// </summary>
        public bool EnableRealtimeSpeed { get; set; } = true;

        /// <summary>
        /// Maximum delay between packets (capping)
        /// </summary>
        public TimeSpan MaxDelayBetweenPackets { get; set; } = TimeSpan.FromSeconds(1);

        public event EventHandler<RawCapture>? OnPacketReceived;
        public event EventHandler? OnCaptureComplete;

        public PcapFilePacketSource(string filePath, double speedMultiplier = 1.0, bool enableRealtimeSpeed = true)
        {
            _device = new CaptureFileReaderDevice(filePath);
            _logger = Log.ForContext<PcapFilePacketSource>();

            SpeedMultiplier = speedMultiplier;
            EnableRealtimeSpeed = enableRealtimeSpeed;

            _logger.Information(
                "Initialized PcapFilePacketSource - File: {FilePath}, SpeedMultiplier: {Speed}x, RealtimeEnabled: {Enabled}",
                filePath, speedMultiplier, enableRealtimeSpeed);
        }

        public void StartCapture()
        {
            // The file must be open before the replay calls GetNextPacket. The 1000 is the read
            // timeout in milliseconds.
            _device.Open(DeviceModes.None, 1000);

            _logger.Debug("Starting capture with realtime speed control");
            // The replay runs on the thread pool, so StartCapture returns at once and packets
            // arrive on another thread.
            _replayTask = Task.Run(ReplayPacketsWithTiming);
        }

        public void StopCapture()
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;

            _logger.Debug("Stopping capture");
            _cancellationTokenSource.Cancel();

            try
            {
                // If the replay has not finished within five seconds, Cleanup runs anyway while
                // the task may still be reading.
                _replayTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
            {
                // Expected when cancelling
            }

            Cleanup();
        }

        private async Task ReplayPacketsWithTiming()
        {
            try
            {
                _logger.Debug("Starting packet replay with timing control");
                DateTime? previousPacketTime = null;
                DateTime? captureStartTime = null;

                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    var result = _device.GetNextPacket(out var packetCapture);
                    if (result != GetPacketStatus.PacketRead)
                    {
                        // Any status other than PacketRead, end of file included, ends the loop
                        // and goes on to the completion steps below.
                        break; // No more packets or error
                    }

                    var packet = packetCapture.GetPacket();

                    // Converts the Unix timeval to UTC. For example, Seconds 10 and MicroSeconds
                    // 500000 give 1970-01-01 00:00:10.5.
                    var currentTimestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                        .AddSeconds(packet.Timeval.Seconds)
                        .AddMicroseconds(packet.Timeval.MicroSeconds);

                    // Initialize start time from first packet
                    if (captureStartTime == null)
                    {
                        // Used only for logging; delays are measured from the previous packet, not
                        // from this start time.
                        captureStartTime = currentTimestamp;
                        _logger.Debug("Capture start time: {StartTime}", captureStartTime);
                    }

                    // Calculate delay only if this isn't the first packet
                    if (EnableRealtimeSpeed && previousPacketTime.HasValue)
                    {
                        var originalDelay = currentTimestamp - previousPacketTime.Value;
                        // Packets 200 ms apart give a 100 ms wait at multiplier 2.0 and a 400 ms
                        // wait at 0.5. Out-of-order timestamps give a negative delay, and no wait
                        // happens.
                        var adjustedDelay = TimeSpan.FromTicks((long)(originalDelay.Ticks / SpeedMultiplier));

                        // Cap the delay if it exceeds the maximum
                        if (adjustedDelay > MaxDelayBetweenPackets)
                        {
                            // With default settings, a 5 s gap in the file is replayed as a 1 s
                            // wait.
                            adjustedDelay = MaxDelayBetweenPackets;
                            _logger.Verbose("Capping delay between packets to {MaxDelay}", MaxDelayBetweenPackets);
                        }

                        if (adjustedDelay > TimeSpan.Zero)
                        {
                            try
                            {
                                await Task.Delay(adjustedDelay, _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // The packet just read is not delivered. Because this is a break
                                // and not a return, OnCaptureComplete is still raised after a
                                // stop.
                                break;
                            }
                        }
                    }

                    ProcessPacket(packet);
                    // Each gap is measured between consecutive packets, so the time spent in
                    // handlers adds to the replayed spacing.
                    previousPacketTime = currentTimestamp;
                }

                _logger.Debug("Finished packet replay");
                WaitForProcessingCompletion();
                OnCaptureComplete?.Invoke(this, EventArgs.Empty);
            }
            catch (OperationCanceledException)
            {
                _logger.Debug("Packet replay cancelled");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error during packet replay");
            }
        }

        private void ProcessPacket(RawCapture packet)
        {
            try
            {
                // The count goes up before the handlers run and comes down in finally. If a
                // handler throws, the count still drops, and the exception ends the replay through
                // its catch without OnCaptureComplete being raised.
                Interlocked.Increment(ref _packetsInProcess);
                OnPacketReceived?.Invoke(this, packet);
            }
            finally
            {
                if (Interlocked.Decrement(ref _packetsInProcess) == 0)
                {
                    _processingComplete.Set();
                }
            }
        }

        private void WaitForProcessingCompletion()
        {
            if (_packetsInProcess > 0)
            {
                _logger.Debug("Waiting for {PacketCount} packets to finish processing", _packetsInProcess);
                // After 30 seconds, the replay goes on and reports completion even if handlers are
                // still running.
                _processingComplete.Wait(TimeSpan.FromSeconds(30));
            }
        }

        private void Cleanup()
        {
            try
            {
                // The device is closed before the token source and event are disposed. A failure
                // is logged and not rethrown.
                _device.Close();
                _cancellationTokenSource.Dispose();
                _processingComplete.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error during cleanup");
            }
        }

        public void Dispose()
        {
            // Disposing stops any running replay through StopCapture, so a second Dispose or
            // StopCapture does nothing more.
            StopCapture();
            GC.SuppressFinalize(this);
        }
    }
}
