using RenvaLia.Core.Models;

namespace RenvaLia.Application.Interfaces;

/// <summary>
/// Fronts the sign-in service; the launcher program hands in the implementation.
/// </summary>
public interface IUserSessionService
{
    Task<UserSession?> GetCurrentSessionAsync(CancellationToken cancellationToken);
}
