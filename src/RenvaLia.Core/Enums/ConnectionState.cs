/*
 * Lists the connection states; an uninitialized value equals Disconnected, the first member.
 */
namespace RenvaLia.Core.Enums;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Error
}
