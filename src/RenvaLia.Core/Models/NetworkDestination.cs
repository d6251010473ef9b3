/*
 * One CIDR range; generation trims it and drops blanks and duplicates.
 */
namespace RenvaLia.Core.Models;

public sealed record NetworkDestination
{
    public string Cidr { get; init; } = string.Empty;
}
