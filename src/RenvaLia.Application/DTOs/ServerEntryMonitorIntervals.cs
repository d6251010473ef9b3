/*
 * Poll and refresh periods for the entry monitor. The monitor's constructor rejects a zero display
 * interval.
 */
namespace RenvaLia.Application.DTOs;

public sealed record ServerEntryMonitorIntervals
{
    public TimeSpan EntryPollInterval { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan OnlinePollInterval { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan DisplayRefreshInterval { get; init; } = TimeSpan.FromSeconds(1);
}
