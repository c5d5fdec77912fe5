using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SIPSorcery.SIP;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.Services;
using SolleVia.Sipy.Core.SIP.Transfer;
using SolleVia.Sipy.Core.SipRec;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Passive user agent server: consumes captured SIP packets on one task, builds calls and dialogs
/// from them, and points the RTP media buffer at each participant's announced audio address so
/// that participant receives its RTP.
/// </summary>
public sealed class SIPUserAgentServer : IDisposable
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);

    private readonly ILogger<SIPUserAgentServer> _logger;
    private readonly SipOptions _options;
    private readonly ICallCaptureAllocator? _captureAllocator;
    private readonly ITransferDetector? _transferDetector;
    private readonly SipRecPacketConverter? _sipRecConverter;
    private readonly IDialogExpirationPolicy _expiration;
    private readonly SipInviteHeaderCapture? _inviteHeaderCapture;
    private readonly HashSet<IPAddress> _sipAccounts = new();
    private readonly Channel<SIPPacket> _packets = Channel.CreateUnbounded<SIPPacket>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
    });
    private readonly ConcurrentDictionary<string, SIPDialog> _dialogsByCallId = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SIPCall> _callsByCaptureId = new(StringComparer.Ordinal);
    private RTPMediaBuffer? _mediaBuffer;
    private DateTime _lastSweep = DateTime.UtcNow;
    private bool _disposed;

    public SIPUserAgentServer(
        ILogger<SIPUserAgentServer> logger,
        IOptions<SipOptions>? sipOptions = null,
        ICallCaptureAllocator? captureAllocator = null,
        ITransferDetector? transferDetector = null,
        SipRecPacketConverter? sipRecConverter = null,
        IDialogExpirationPolicy? expirationPolicy = null)
    {
        _logger = logger;
        _options = sipOptions?.Value ?? new SipOptions();
        _captureAllocator = captureAllocator;
        _transferDetector = transferDetector;
        _sipRecConverter = sipRecConverter;
        _expiration = expirationPolicy ?? DefaultExpirationPolicy.Instance;
        _inviteHeaderCapture = SipInviteHeaderCapture.Create(_options.CaptureInviteHeaders);
    }

    /// <summary>A new call was created: (call, SIP Call-ID, capture id).</summary>
    public event Action<SIPCall, string?, string?>? OnCallStarted;

    /// <summary>A call turned out to be a transfer of an earlier one: (result, new call, new Call-ID).</summary>
    public event Func<TransferResult, SIPCall, string, Task>? OnTransferDetected;

    /// <summary>A call whose signalling went quiet was ended: (call, capture id, Call-ID, reason).</summary>
    public event Action<SIPCall, string, string?, string>? OnCallExpired;

    public IReadOnlyCollection<SIPCall> Calls => _callsByCaptureId.Values.ToList();

    /// <summary>Queues a captured SIP packet; the PacketBuffer's SIP event is bound to this.</summary>
    public void BufferSIPPacket(SIPPacket packet)
    {
        if (_disposed) return;
        _packets.Writer.TryWrite(packet);
    }

    public Task ProcessBuffer(RTPMediaBuffer mediaBuffer, CancellationToken cancellationToken)
    {
        _mediaBuffer = mediaBuffer;
        return Task.Run(async () =>
        {
            try
            {
                Task<bool>? waitForPacket = null;
                while (true)
                {
                    // One wait stays outstanding across sweep ticks; the reader allows a single waiter.
                    waitForPacket ??= _packets.Reader.WaitToReadAsync(cancellationToken).AsTask();
                    var completed = await Task.WhenAny(waitForPacket, Task.Delay(SweepInterval, cancellationToken)).ConfigureAwait(false);
                    if (completed == waitForPacket)
                    {
                        if (!await waitForPacket.ConfigureAwait(false))
                            break;
                        waitForPacket = null;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    while (_packets.Reader.TryRead(out var packet))
                    {
                        try
                        {
                            Process(packet);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error processing SIP packet for call {CallId}", packet.CallId);
                        }
                    }
                    SweepIdleDialogs(DateTime.UtcNow);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("SIP processing cancelled");
            }
        }, cancellationToken);
    }

    public void Complete() => _packets.Writer.TryComplete();

    private void Process(SIPPacket packet)
    {
        packet.ProcessingStartTime = DateTimeOffset.UtcNow;
        packet.ProcessingStartTimestamp = Stopwatch.GetTimestamp();
        if (_sipRecConverter != null && _sipRecConverter.TryConvert(packet, out var converted))
        {
            foreach (var synthetic in converted) ProcessPacket(synthetic);
            return;
        }
        ProcessPacket(packet);
    }

    private void ProcessPacket(SIPPacket packet)
    {
        var callId = packet.CallId;
        if (string.IsNullOrEmpty(callId)) return;

        if (!_dialogsByCallId.TryGetValue(callId, out var dialog))
        {
            if (!packet.IsInitialInvite()) return;
            dialog = StartDialog(packet, callId);
            if (dialog == null) return;
        }

        dialog.Handle(packet);

        if (_transferDetector != null && packet.Response is { StatusCode: >= 200 and < 300 } ok &&
            ok.Header.CSeqMethod == SIPMethodsEnum.INVITE && _callsByCaptureId.TryGetValue(dialog.CaptureId, out var answeredCall) &&
            answeredCall.IsTransferCandidate)
        {
            var result = _transferDetector.Confirm(dialog, callId, packet.CaptureTimestamp);
            if (result != null && OnTransferDetected is { } transferHandler)
                _ = transferHandler(result, answeredCall, callId);
        }
    }

    private SIPDialog? StartDialog(SIPPacket invite, string callId)
    {
        var request = invite.Request!;
        if (request.Header.From == null || request.Header.To == null) return null;

        var allocation = _captureAllocator?.Allocate(callId, invite);
        var captureId = allocation?.CaptureId ?? callId;
        var headers = _inviteHeaderCapture?.Capture(request.ToString());
        var dialog = new SIPDialog(invite, captureId, _sipAccounts, headers, _logger);
        dialog.From.MediaEndpointChanged += BindMedia;
        dialog.To.MediaEndpointChanged += BindMedia;
        dialog.OnDialogCompleted += HandleDialogCompleted;
        _dialogsByCallId[callId] = dialog;

        var isNewCall = false;
        var call = _callsByCaptureId.GetOrAdd(captureId, id =>
        {
            isNewCall = true;
            return new SIPCall(id);
        });

        if (_transferDetector != null)
        {
            if (_transferDetector.Evaluate(invite) != null) call.IsTransferCandidate = true;
            _transferDetector.IndexCorrelationValues(invite, captureId, request.Header.To.ToURI.UserWithoutParameters);
        }

        call.AddDialog(dialog);
        _logger.LogDebug("New dialog {CallId} in capture {CaptureId} (new call: {IsNew})", callId, captureId, isNewCall);
        if (isNewCall) OnCallStarted?.Invoke(call, callId, captureId);
        return dialog;
    }

    /// <summary>RTP from the address and port a participant's SDP announced goes to that participant.</summary>
    private void BindMedia(SIPParticipant participant)
    {
        var mediaBuffer = _mediaBuffer;
        if (mediaBuffer == null) return;
        mediaBuffer.RemoveListener(participant.MediaCallback);
        if (participant.MediaAddress == null || participant.MediaPort == null) return;
        mediaBuffer.AddListener(new RTPStreamMatch
        {
            IP = participant.MediaAddress,
            Port = participant.MediaPort,
            SynchronizationSource = participant.MediaSyncSource,
            Direction = RTPStreamMatchDirection.Source,
        }, participant.MediaCallback);
    }

    private void HandleDialogCompleted(object? sender, DialogCompletedEventArgs e) => EndDialog(e.Dialog);

    private void EndDialog(SIPDialog dialog)
    {
        if (dialog.CallId == null || !_dialogsByCallId.TryRemove(new KeyValuePair<string, SIPDialog>(dialog.CallId, dialog)))
            return;
        _mediaBuffer?.RemoveListener(dialog.From.MediaCallback);
        _mediaBuffer?.RemoveListener(dialog.To.MediaCallback);
        _transferDetector?.RemoveCorrelationValues(dialog.CallId);
        _captureAllocator?.Release(dialog.CallId);
        if (_callsByCaptureId.TryGetValue(dialog.CaptureId, out var call) && call.RemoveDialog(dialog))
            _callsByCaptureId.TryRemove(new KeyValuePair<string, SIPCall>(dialog.CaptureId, call));
    }

    /// <summary>Ends dialogs whose signalling stopped: early ones, confirmed ones and unanswered BYEs.</summary>
    private void SweepIdleDialogs(DateTime now)
    {
        if (now - _lastSweep < SweepInterval) return;
        _lastSweep = now;
        _transferDetector?.PurgeExpiredCandidates(DateTimeOffset.UtcNow);
        foreach (var dialog in _dialogsByCallId.Values)
        {
            var idle = now - dialog.LastSipActivity;
            if (dialog.CurrentState == DialogState.CompletionPending && idle >= _expiration.TerminatedFinalGrace)
            {
                dialog.CompletePendingBye();
                continue;
            }
            var limit = dialog.CurrentState >= DialogState.Confirmed ? _expiration.ConfirmedSipIdle : _expiration.EarlySipIdle;
            if (idle < limit) continue;
            var call = _callsByCaptureId.GetValueOrDefault(dialog.CaptureId);
            _logger.LogInformation("Expiring idle dialog {CallId} in state {State} after {Idle}", dialog.CallId, dialog.CurrentState, idle);
            if (call != null) OnCallExpired?.Invoke(call, dialog.CaptureId, dialog.CallId, "sip_idle");
            dialog.ForceTerminate();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _packets.Writer.TryComplete();
        foreach (var dialog in _dialogsByCallId.Values) dialog.Dispose();
        _dialogsByCallId.Clear();
        _callsByCaptureId.Clear();
    }

    private sealed class DefaultExpirationPolicy : IDialogExpirationPolicy
    {
        public static readonly DefaultExpirationPolicy Instance = new();
        public TimeSpan EarlySipIdle => TimeSpan.FromMinutes(5);
        public TimeSpan ConfirmedSipIdle => TimeSpan.FromHours(4);
        public TimeSpan RtpIdle => TimeSpan.FromMinutes(2);
        public TimeSpan TerminatedFinalGrace => TimeSpan.FromSeconds(32);
    }
}
