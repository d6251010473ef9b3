/*
 * Lists the states a prerequisite can be in; Unknown is the zero-valued default member.
 */
namespace RenvaLia.Core.Enums;

public enum PrerequisiteState
{
    Unknown,
    Installed,
    Missing,
    Installing,
    Error
}
