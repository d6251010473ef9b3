/*
 * Lists the update channels; an uninitialized value equals Stable, the first member.
 */
namespace RenvaLia.Core.Enums;

public enum UpdateChannel
{
    Stable,
    Beta,
    Internal
}
