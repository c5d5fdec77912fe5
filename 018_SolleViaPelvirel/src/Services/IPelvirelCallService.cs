using SolleVia.Pelvirel.Events;
using SolleVia.Pelvirel.Models;

namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Contract for a call service: four events report call start, call stop, each RTP packet and
/// errors. Calls can be looked up by identifier or position, and sessions by position. StartAsync
/// and StopAsync control its run.
/// </summary>
public interface IPelvirelCallService
{
   event EventHandler<PelvirelCallStartedEventArgs>? CallStarted;
   event EventHandler<PelvirelCallStoppedEventArgs>? CallStopped;
   event EventHandler<RtpPacketReceivedEventArgs>? RtpPacketReceived;
   event EventHandler<PelvirelCallErrorEventArgs>? CallError;

   PelvirelCall? GetCall(string sipToLrdiId);
   IEnumerable<PelvirelCall> GetActiveCalls();
   IEnumerable<PelvirelCall> GetCallsForPosition(string positionId);

   PelvirelSIPSession? GetSession(string positionId);
   IEnumerable<PelvirelSIPSession> GetActiveSessions();

   Task StartAsync(CancellationToken cancellationToken = default);
   Task StopAsync(CancellationToken cancellationToken = default);
}
