/*
 * What the monitor hands its callback: the phase and the time left on the entry countdown.
 */
namespace RenvaLia.Application.DTOs;

public sealed record ServerEntryMonitorSnapshot
{
    public ServerEntryMonitorPhase Phase { get; init; }

    public TimeSpan Remaining { get; init; }
}
