/*
 * Reports whether an elevated relaunch started or was cancelled, plus an optional error.
 */
namespace RenvaLia.Application.DTOs;

public sealed record ElevationLaunchResult
{
    public bool Started { get; init; }

    public bool Cancelled { get; init; }

    public string? ErrorMessage { get; init; }
}
