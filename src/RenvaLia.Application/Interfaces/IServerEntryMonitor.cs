/*
 * Polls a user's online status and reports snapshots through stateChanged. The run ends when the
 * entry countdown expires or the token is cancelled.
 */
using RenvaLia.Application.DTOs;

namespace RenvaLia.Application.Interfaces;

public interface IServerEntryMonitor
{
    Task<ServerEntryMonitorResult> RunAsync(
        string userId,
        TimeSpan entryTimeout,
        Func<ServerEntryMonitorSnapshot, CancellationToken, Task> stateChanged,
        CancellationToken cancellationToken);
}
