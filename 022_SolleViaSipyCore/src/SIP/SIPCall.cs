using System.Collections.Concurrent;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// The dialogs captured under one capture id (one dialog, or several B2BUA legs correlated into
/// one capture). The call is empty, and raises OnCallEmpty, once its last dialog has ended.
/// </summary>
public sealed class SIPCall
{
    private readonly ConcurrentDictionary<string, SIPDialog> _dialogs = new(StringComparer.Ordinal);

    internal SIPCall(string captureId)
    {
        CaptureId = captureId;
    }

    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string CaptureId { get; }

    /// <summary>Dialogs by SIP Call-ID.</summary>
    public IReadOnlyDictionary<string, SIPDialog> Dialogs => _dialogs;

    public IReadOnlyList<SIPParticipant> Participants =>
        _dialogs.Values.SelectMany(d => new[] { d.From, d.To }).ToList();

    /// <summary>Set when the transfer detector matched this call's INVITE to an earlier call.</summary>
    public bool IsTransferCandidate { get; internal set; }

    public event Action<SIPCall, string, string?>? OnCallEmpty;
    public event Action<SIPCall, SIPDialog, string, string?>? OnDialogAdded;

    internal void AddDialog(SIPDialog dialog)
    {
        if (_dialogs.TryAdd(dialog.CallId!, dialog))
            OnDialogAdded?.Invoke(this, dialog, CaptureId, dialog.CallId);
    }

    /// <summary>Removes a finished dialog; true when it was the last one.</summary>
    internal bool RemoveDialog(SIPDialog dialog)
    {
        _dialogs.TryRemove(new KeyValuePair<string, SIPDialog>(dialog.CallId!, dialog));
        if (!_dialogs.IsEmpty) return false;
        OnCallEmpty?.Invoke(this, CaptureId, dialog.CallId);
        return true;
    }
}
