/*
 * Gives the current user's configuration. The tested implementation caches it per access token,
 * and forceRefresh bypasses that cache.
 */
using RenvaLia.Core.Models;

namespace RenvaLia.Application.Interfaces;

public interface ILauncherConfigurationService
{
    Task<LauncherConfiguration> GetCurrentConfigurationAsync(CancellationToken cancellationToken, bool forceRefresh = false);
}
