/*
 * Searches for a WireSock client executable and returns the first candidate path that passes the
 * file checks. Candidates are built in order from an environment override, fixed install folders
 * under Program Files and common application data, PATH entries and Windows uninstall registry
 * entries. Each candidate is expanded, made absolute and deduplicated case-insensitively, keeping
 * the first occurrence, so the override wins over every other source. HasInstallationEvidence
 * reuses the same root and folder lists to report a likely install even when no usable executable
 * is found.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace RenvaLia.Infrastructure.Wiresock;

public sealed class WiresockInstallationLocator
{
    private const string ExecutableName = "wiresock-client.exe";
    /// <summary>
    /// Name of an environment variable whose value, when not blank, is tried before every built-in
    /// location; it may hold %VAR% tokens, which Find expands.
    /// </summary>
    private const string EnvironmentOverride = "RENVALIA_WIRESOCK_CLIENT_PATH";

    private readonly ILogger<WiresockInstallationLocator> _logger;

    public WiresockInstallationLocator(ILogger<WiresockInstallationLocator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns the first valid candidate with its file ProductVersion, or null once every candidate
    /// fails. Inspection errors are logged at debug level and skipped rather than ending the
    /// search.
    /// </summary>
    public WiresockInstallation? Find()
    {
        // ToArray runs the whole enumeration up front, including the registry scan, before any
        // file is touched.
        var candidates = GetCandidatePaths()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Environment.ExpandEnvironmentVariables)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var candidate in candidates)
        {
            try
            {
                if (IsValidExecutable(candidate))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(candidate);

                    _logger.LogInformation(
                        "Detected WireSock client at {ExecutablePath}. ProductVersion={ProductVersion}.",
                        candidate,
                        versionInfo.ProductVersion);

                    return new WiresockInstallation
                    {
                        ExecutablePath = candidate,
                        ProductVersion = versionInfo.ProductVersion
                    };
                }

                // Only files that exist but fail the name or size check reach this warning;
                // plainly missing paths stay silent.
                if (File.Exists(candidate))
                {
                    _logger.LogWarning(
                        "Rejected invalid WireSock executable candidate at {CandidatePath}.",
                        candidate);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                _logger.LogDebug(exception, "Failed to inspect WireSock candidate path {CandidatePath}.", candidate);
            }
        }

        _logger.LogWarning("WireSock client executable was not found.");
        return null;
    }

    /// <summary>
    /// Looser than Find: true when any known install folder exists, or when any uninstall entry
    /// mentioning WireSock yields a location or icon path, even if no executable is there.
    /// </summary>
    public bool HasInstallationEvidence()
    {
        if (GetKnownInstallationDirectories().Any(Directory.Exists))
        {
            return true;
        }

        return GetRegistryCandidates().Any();
    }

    /// <summary>
    /// Accepts a path only if the file exists, its file name equals wiresock-client.exe ignoring
    /// case, and its length is above zero; a file whose size cannot be read counts as invalid.
    /// </summary>
    public static bool IsValidExecutable(string path)
    {
        if (!File.Exists(path) ||
            !string.Equals(Path.GetFileName(path), ExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            return new FileInfo(path).Length > 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Known install paths are made absolute and deduplicated, which removes repeats when two roots
    /// resolve to the same folder; environment tokens are not expanded here.
    /// </summary>
    public static IReadOnlyList<string> GetCommonInstallationCandidates()
    {
        return GetKnownInstallCandidates()
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Lazy sequence ordered by priority: override, known folders, PATH, then registry.
    /// </summary>
    private static IEnumerable<string> GetCandidatePaths()
    {
        var configuredPath = Environment.GetEnvironmentVariable(EnvironmentOverride);
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            yield return configuredPath;
        }

        foreach (var path in GetCommonInstallationCandidates())
        {
            yield return path;
        }

        foreach (var path in GetPathEnvironmentCandidates())
        {
            yield return path;
        }

        foreach (var path in GetRegistryCandidates())
        {
            yield return path;
        }
    }

    private static IEnumerable<string> GetKnownInstallCandidates()
    {
        // Each root is paired with all seven layouts, so three roots give up to 21 paths, grouped
        // root by root.
        string[] relativePaths =
        [
            Path.Combine("WireSock VPN Client", "bin", ExecutableName),
            Path.Combine("WireSock Secure Connect", "bin", ExecutableName),
            Path.Combine("WireSock Foundation", "WireSock Secure Connect", "bin", ExecutableName),
            Path.Combine("WireSock VPN Client", ExecutableName),
            Path.Combine("WireSock Secure Connect", ExecutableName),
            Path.Combine("WireSock Foundation", "WireSock Secure Connect", ExecutableName),
            Path.Combine("NT KERNEL", "WireSock VPN Client", ExecutableName)
        ];

        foreach (var root in GetKnownInstallationRoots())
        {
            foreach (var relativePath in relativePaths)
            {
                yield return Path.Combine(root, relativePath);
            }
        }
    }

    private static IEnumerable<string> GetKnownInstallationDirectories()
    {
        string[] relativeDirectories =
        [
            "WireSock VPN Client",
            "WireSock Secure Connect",
            Path.Combine("WireSock Foundation", "WireSock Secure Connect"),
            Path.Combine("NT KERNEL", "WireSock VPN Client")
        ];

        foreach (var root in GetKnownInstallationRoots())
        {
            foreach (var relativeDirectory in relativeDirectories)
            {
                yield return Path.Combine(root, relativeDirectory);
            }
        }
    }

    /// <summary>
    /// Blank roots are dropped, because GetFolderPath returns an empty string for an unavailable
    /// folder and combining with it would give relative paths.
    /// </summary>
    private static IEnumerable<string> GetKnownInstallationRoots()
    {
        return new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
        }.Where(root => !string.IsNullOrWhiteSpace(root));
    }

    private static IEnumerable<string> GetPathEnvironmentCandidates()
    {
        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // For example "C:\a; ;C:\b" gives C:\a\wiresock-client.exe and C:\b\wiresock-client.exe,
        // since blank entries are trimmed to empty and removed.
        var entries = pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var entry in entries)
        {
            yield return Path.Combine(entry, ExecutableName);
        }
    }

    private static IEnumerable<string> GetRegistryCandidates()
    {
        // Registry access exists only on Windows; on other systems the sequence is empty.
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        // Both hives are read in the 64-bit and 32-bit views, so entries stored under either
        // registry view are seen.
        var views = new[]
        {
            (Hive: Microsoft.Win32.RegistryHive.LocalMachine, View: Microsoft.Win32.RegistryView.Registry64),
            (Hive: Microsoft.Win32.RegistryHive.LocalMachine, View: Microsoft.Win32.RegistryView.Registry32),
            (Hive: Microsoft.Win32.RegistryHive.CurrentUser, View: Microsoft.Win32.RegistryView.Registry64),
            (Hive: Microsoft.Win32.RegistryHive.CurrentUser, View: Microsoft.Win32.RegistryView.Registry32)
        };

        foreach (var entry in views)
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(entry.Hive, entry.View);
            using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstallKey is null)
            {
                continue;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using var appKey = uninstallKey.OpenSubKey(subKeyName);
                var displayName = appKey?.GetValue("DisplayName") as string;
                // Any uninstall entry whose DisplayName contains WireSock, ignoring case, counts;
                // entries without a string name are skipped.
                if (displayName is null || displayName.IndexOf("WireSock", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                var installLocation = appKey?.GetValue("InstallLocation") as string;
                var displayIcon = appKey?.GetValue("DisplayIcon") as string;
                if (!string.IsNullOrWhiteSpace(installLocation))
                {
                    // Quotes around InstallLocation are stripped, and both the bin subfolder and
                    // the folder itself are offered.
                    yield return Path.Combine(installLocation.Trim('"'), "bin", ExecutableName);
                    yield return Path.Combine(installLocation.Trim('"'), ExecutableName);
                }

                if (!string.IsNullOrWhiteSpace(displayIcon))
                {
                    // DisplayIcon may carry an icon index, so only the text before the first comma
                    // is kept and quotes are stripped: "C:\W\wiresock-client.exe",0 gives
                    // C:\W\wiresock-client.exe.
                    yield return displayIcon.Split(',', 2)[0].Trim('"');
                }
            }
        }
    }
}
