/*
 * Which stage a monitor snapshot reports: waiting for entry, or online.
 */
namespace RenvaLia.Application.DTOs;

public enum ServerEntryMonitorPhase
{
    WaitingForEntry,
    Online
}
