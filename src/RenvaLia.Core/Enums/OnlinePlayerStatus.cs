/*
 * Lists player presence states; an uninitialized value reads as Unavailable, not Offline.
 */
namespace RenvaLia.Core.Enums;

public enum OnlinePlayerStatus
{
    Unavailable,
    Offline,
    Online
}
