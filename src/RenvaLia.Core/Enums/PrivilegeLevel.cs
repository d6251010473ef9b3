/*
 * Lists the two privilege levels; an uninitialized value equals StandardUser, not Administrator.
 */
namespace RenvaLia.Core.Enums;

public enum PrivilegeLevel
{
    StandardUser,
    Administrator
}
