/*
 * An application the tunnel may carry; when both are set, the path wins over the name.
 */
namespace RenvaLia.Core.Models;

public sealed record AllowedApplication
{
    public string ExecutableName { get; init; } = string.Empty;

    public string ExecutablePath { get; init; } = string.Empty;
}
