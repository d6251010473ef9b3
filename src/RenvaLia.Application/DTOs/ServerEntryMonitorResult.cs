/*
 * How a monitor run ends normally; a failed status lookup throws instead.
 */
namespace RenvaLia.Application.DTOs;

public enum ServerEntryMonitorResult
{
    TimedOut,
    Cancelled
}
