/*
 * Lists the causes a tunnel can fail for; None is the zero-valued default member.
 */
namespace RenvaLia.Core.Enums;

public enum TunnelFailureReason
{
    None,
    WiresockNotInstalled,
    WiresockExecutableNotFound,
    DriverUnavailable,
    AdministratorPrivilegesRequired,
    InvalidConfiguration,
    TunnelStartupFailure
}
