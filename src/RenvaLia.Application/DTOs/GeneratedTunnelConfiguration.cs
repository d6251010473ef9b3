/*
 * Where a generated config was written, with its SHA-256 as uppercase hex.
 */
namespace RenvaLia.Application.DTOs;

public sealed record GeneratedTunnelConfiguration
{
    public string FilePath { get; init; } = string.Empty;

    public string ContentHash { get; init; } = string.Empty;
}
