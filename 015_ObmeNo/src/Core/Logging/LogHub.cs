using Microsoft.AspNetCore.SignalR;

namespace ObmeNo.Core.Logging;

/// <summary>
/// Streams the agent's log to connected clients: each connection joins the "LogListeners" group
/// that <see cref="RollingMemorySink"/> sends "ReceiveLog" to.
/// </summary>
public class LogHub : Hub
{
    public const string ListenersGroup = "LogListeners";

    public override async Task OnConnectedAsync()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, ListenersGroup);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, ListenersGroup);
        await base.OnDisconnectedAsync(exception);
    }
}
