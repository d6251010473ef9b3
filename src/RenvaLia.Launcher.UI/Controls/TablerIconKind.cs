namespace RenvaLia.Launcher.UI.Controls;

/// <summary>
/// Icon identifiers rendered by TablerIcon.
/// </summary>
public enum TablerIconKind
{
    /// <summary>
    /// Every member needs an entry in TablerIcon.IconPaths, or rendering it throws.
    /// </summary>
    X,
    ChevronCompactDown,
    Login,
    Logout,
    PlugConnected,
    PlugDisconnected,
    Gamepad,
    Download,
    ShieldLock,
    Home,
    Server,
    User,
    WorldWww,
    BrandDiscord
}
