/*
 * Holds immutable settings for running the WireSock client, each with a default.
 */
using RenvaLia.Core.Enums;

namespace RenvaLia.Infrastructure.Wiresock;

public sealed record WiresockRuntimeOptions
{
    public TunnelConfigurationMode Mode { get; init; } = TunnelConfigurationMode.Production;

    /// <summary>
    /// The %AppData% token is kept literally here; this record does not expand it.
    /// </summary>
    public string DevelopmentConfigPath { get; init; } = Path.Combine("%AppData%", "RenvaLiaLauncher", "wiresock", "development.conf.example");

    public string LogLevel { get; init; } = "debug";

    public bool UseVirtualAdapter { get; init; }

    public bool NetworkLockEnabled { get; init; }

    public int StartupTimeoutSeconds { get; init; } = 12;
}
