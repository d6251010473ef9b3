using RenvaLia.Core.Enums;

namespace RenvaLia.Application.Interfaces;

/// <summary>
/// Fronts the game server's online list; the launcher program hands in the implementation.
/// </summary>
public interface IOnlinePlayersService
{
    Task<OnlinePlayerStatus> GetPlayerStatusAsync(string userId, CancellationToken cancellationToken);
}
