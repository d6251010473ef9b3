/*
 * Access token and its expiry; the session counts as expired from ExpiresAt itself onward.
 */
namespace RenvaLia.Core.Models;

public sealed record UserSession
{
    public string AccessToken { get; init; } = string.Empty;

    public DateTimeOffset ExpiresAt { get; init; }

    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;
}
