/*
 * Tells whether the process is administrator and relaunches it elevated, with a flag for starting
 * the tunnel afterwards.
 */
using RenvaLia.Application.DTOs;

namespace RenvaLia.Application.Interfaces;

public interface IApplicationElevationService
{
    bool IsAdministrator { get; }

    Task<ElevationLaunchResult> RelaunchElevatedAsync(bool startTunnelAfterElevation, CancellationToken cancellationToken);
}
