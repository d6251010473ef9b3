using RenvaLia.Core.Models;

namespace RenvaLia.Application.Interfaces;

/// <summary>
/// Fronts the backend API; the launcher program hands in the implementation.
/// </summary>
public interface IApiClientService
{
    Task<LauncherConfiguration> GetLauncherConfigurationAsync(UserSession session, CancellationToken cancellationToken);
}
