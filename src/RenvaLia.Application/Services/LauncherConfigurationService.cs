/*
 * Returns the launcher configuration for the current session by fetching it through the API
 * client, then reuses that result while the session's access token stays the same. The cache is a
 * single configuration paired with the token it was fetched with, and both fields are overwritten
 * on every fetch.
 */
using RenvaLia.Application.Interfaces;
using RenvaLia.Core.Models;

namespace RenvaLia.Application.Services;

public sealed class LauncherConfigurationService(
    IUserSessionService userSessionService,
    IApiClientService apiClientService) : ILauncherConfigurationService
{
    private LauncherConfiguration? _cachedConfiguration;
    private string? _cachedAccessToken;

    public async Task<LauncherConfiguration> GetCurrentConfigurationAsync(
        CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        var session = await userSessionService.GetCurrentSessionAsync(cancellationToken);
        // An absent or expired session throws before the cache is read, so a cached configuration
        // is never returned without a live session.
        if (session is null || session.IsExpired(DateTimeOffset.UtcNow))
        {
            throw new InvalidOperationException("An authenticated user session is required.");
        }

        // The cache is used only if no refresh is forced, something is cached and the tokens match
        // ordinally. A renewed token therefore causes a new fetch.
        if (!forceRefresh &&
            _cachedConfiguration is not null &&
            string.Equals(_cachedAccessToken, session.AccessToken, StringComparison.Ordinal))
        {
            return _cachedConfiguration;
        }

        _cachedConfiguration = await apiClientService.GetLauncherConfigurationAsync(session, cancellationToken);
        _cachedAccessToken = session.AccessToken;
        return _cachedConfiguration;
    }
}
