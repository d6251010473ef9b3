/*
 * Produces a WireSock config file for a configuration and returns its path and hash. In
 * development mode the path is an existing file.
 */
using RenvaLia.Application.DTOs;
using RenvaLia.Core.Models;

namespace RenvaLia.Application.Interfaces;

public interface IWiresockConfigurationService
{
    Task<GeneratedTunnelConfiguration> GenerateAsync(LauncherConfiguration configuration, CancellationToken cancellationToken);
}
