/*
 * WireGuard values written into the generated config. Validation requires the four strings, and
 * DNS, MTU and keepalive lines appear only when set; a keepalive of 0 is left out.
 */
namespace RenvaLia.Core.Models;

public sealed record WireGuardSettings
{
    public string PrivateKey { get; init; } = string.Empty;

    public string PublicKey { get; init; } = string.Empty;

    public string Endpoint { get; init; } = string.Empty;

    public string Address { get; init; } = string.Empty;

    public IReadOnlyList<string> DnsServers { get; init; } = [];

    public int? Mtu { get; init; }

    public int? PersistentKeepaliveSeconds { get; init; }
}
