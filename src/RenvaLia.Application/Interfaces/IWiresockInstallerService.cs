/*
 * Reports whether a WireSock client is present and hands the bundled installer package to the
 * shell.
 */
using RenvaLia.Core.Enums;

namespace RenvaLia.Application.Interfaces;

public interface IWiresockInstallerService
{
    Task<PrerequisiteState> GetInstallationStateAsync(CancellationToken cancellationToken);

    Task LaunchInstallerAsync(CancellationToken cancellationToken);
}
