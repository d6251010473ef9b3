/*
 * Lists the driver states; Unknown is the zero-valued default and is distinct from Missing.
 */
namespace RenvaLia.Core.Enums;

public enum WiresockDriverStatus
{
    Unknown,
    Missing,
    Installed,
    Stopped,
    Running
}
