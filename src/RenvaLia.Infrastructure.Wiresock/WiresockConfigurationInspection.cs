/*
 * Holds what an inspection of a tunnel configuration found: which sections and keys were present,
 * the AllowedIps entries it listed and any issues. Validity and full-tunnel detection are derived
 * only from these two lists.
 */
namespace RenvaLia.Infrastructure.Wiresock;

public sealed record WiresockConfigurationInspection
{
    public bool HasInterfaceSection { get; init; }
    public bool HasPeerSection { get; init; }
    public bool HasPrivateKey { get; init; }
    public bool HasAddress { get; init; }
    public bool HasPublicKey { get; init; }
    public bool HasEndpoint { get; init; }
    public bool HasAllowedIps { get; init; }
    public IReadOnlyList<string> AllowedIps { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Issues { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The Has* flags are not consulted; a configuration is valid exactly when Issues is empty.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    public bool ContainsFullTunnelRoute => AllowedIps.Any(IsFullTunnelRoute);

    private static bool IsFullTunnelRoute(string value)
    {
        var normalized=value.Trim();
        return string.Equals(normalized,"0.0.0.0/0",StringComparison.OrdinalIgnoreCase)||string.Equals(normalized,"::/0",StringComparison.OrdinalIgnoreCase);
    }
}
