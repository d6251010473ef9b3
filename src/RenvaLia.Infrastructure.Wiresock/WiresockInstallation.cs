/*
 * Where a WireSock client executable was found, and its product version when known.
 */
namespace RenvaLia.Infrastructure.Wiresock;

public sealed record WiresockInstallation
{
    public string ExecutablePath { get; init; } = string.Empty;

    public string? ProductVersion { get; init; }
}
