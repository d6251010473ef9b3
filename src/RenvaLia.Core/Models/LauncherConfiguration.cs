namespace RenvaLia.Core.Models;

/// <summary>
/// Split-tunnel settings that the backend hands to the signed-in user.
/// </summary>
public sealed record LauncherConfiguration
{
    public IReadOnlyList<AllowedApplication> AllowedApplications { get; init; } = [];

    public IReadOnlyList<NetworkDestination> AllowedDestinations { get; init; } = [];

    public IReadOnlyList<NetworkDestination> ExcludedDestinations { get; init; } = [];

    public WireGuardSettings WireGuard { get; init; } = new();
}
