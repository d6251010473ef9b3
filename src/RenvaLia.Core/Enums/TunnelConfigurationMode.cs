namespace RenvaLia.Core.Enums;

public enum TunnelConfigurationMode
{
    /// <summary>
    /// Production is 0, so an unset mode falls back to Production.
    /// </summary>
    Production,
    Development,
    /// <summary>
    /// Legacy modes, kept so that older runtime-options.json files still load;
    /// WiresockRuntimeOptionsService migrates them.
    /// </summary>
    DevelopmentConfig,
    ServerProfile
}
