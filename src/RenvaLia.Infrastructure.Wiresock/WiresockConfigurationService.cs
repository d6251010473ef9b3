/*
 * Produces a tunnel configuration file and returns its path with an uppercase hex SHA-256 of its
 * text. GenerateAsync reads runtime options first. In Development mode it checks and reuses an
 * existing local file and writes nothing. Otherwise it runs the safety validator, builds the text,
 * re-parses it with WiresockConfigurationInspector as a self-check, deletes an older fixed-name
 * copy from app storage, and writes a new GUID-named file under a temp folder. Any validation
 * failure throws InvalidOperationException before a file is written.
 */
using Microsoft.Extensions.Logging;
using RenvaLia.Application.DTOs;
using RenvaLia.Application.Interfaces;
using RenvaLia.Core.Enums;
using RenvaLia.Core.Models;
using System.Security.Cryptography;
using System.Text;

namespace RenvaLia.Infrastructure.Wiresock;

public sealed class WiresockConfigurationService : IWiresockConfigurationService
{
    /// <summary>
    /// Fixed root under the user's temp path; each generated file gets a new GUID name here rather
    /// than reusing an earlier one.
    /// </summary>
    private static readonly string TemporaryConfigRoot = Path.Combine(
        Path.GetTempPath(),
        "RenvaLiaLauncher",
        "wiresock");

    private readonly IAppStorageService _appStorageService;
    private readonly ITunnelSafetyValidator _tunnelSafetyValidator;
    private readonly WiresockRuntimeOptionsService _runtimeOptionsService;
    private readonly ILogger<WiresockConfigurationService> _logger;

    public WiresockConfigurationService(
        IAppStorageService appStorageService,
        ITunnelSafetyValidator tunnelSafetyValidator,
        WiresockRuntimeOptionsService runtimeOptionsService,
        ILogger<WiresockConfigurationService> logger)
    {
        _appStorageService = appStorageService;
        _tunnelSafetyValidator = tunnelSafetyValidator;
        _runtimeOptionsService = runtimeOptionsService;
        _logger = logger;
    }

    public async Task<GeneratedTunnelConfiguration> GenerateAsync(
        LauncherConfiguration configuration,
        CancellationToken cancellationToken)
    {
        var runtimeOptions = await _runtimeOptionsService.GetOptionsAsync(cancellationToken);
        // Development mode returns before the safety validator runs, so a local file gets only the
        // inspector's structural check.
        if (runtimeOptions.Mode == TunnelConfigurationMode.Development)
        {
            return await UseDevelopmentConfigurationAsync(runtimeOptions, cancellationToken);
        }

        var validation = _tunnelSafetyValidator.Validate(configuration);
        if (!validation.IsValid)
        {
            // Each validator message goes on its own line of one exception message.
            throw new InvalidOperationException(string.Join(
                Environment.NewLine,
                validation.Issues.Select(issue => issue.Message)));
        }

        var content = BuildConfiguration(configuration);
        // The built text is parsed with the same rules used for development files, so a missing
        // required line or section fails here before anything touches disk.
        var inspection = WiresockConfigurationInspector.Inspect(content);
        if (!inspection.IsValid)
        {
            throw new InvalidOperationException(
                "Generated WireSock configuration is invalid: " + string.Join(" ", inspection.Issues));
        }

        // This runs only after both checks pass, so a rejected configuration leaves any existing
        // app-storage copy in place.
        DeleteLegacyAppDataConfiguration();

        var filePath = CreateTemporaryConfigurationPath();
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(filePath, content, cancellationToken);
        // Hiding is best-effort, and the returned path is valid whether or not it succeeds.
        TryHideFile(filePath);

        // The hash covers the exact text written, encoded as UTF-8, so a log entry can be matched
        // to a file without logging the private key.
        var contentHash = ComputeSha256(content);
        _logger.LogInformation(
            "Generated temporary production WireSock config at {ConfigPath}. Sha256={ConfigHash}. AllowedIpCount={AllowedIpCount}. AllowedAppCount={AllowedAppCount}.",
            filePath,
            contentHash,
            inspection.AllowedIps.Count,
            configuration.AllowedApplications.Count);

        return new GeneratedTunnelConfiguration
        {
            FilePath = filePath,
            ContentHash = contentHash
        };
    }

    private async Task<GeneratedTunnelConfiguration> UseDevelopmentConfigurationAsync(
        WiresockRuntimeOptions runtimeOptions,
        CancellationToken cancellationToken)
    {
        var developmentConfigPath = _runtimeOptionsService.ResolveDevelopmentConfigPath(runtimeOptions);
        // The file is used in place and its own path is returned, so it is neither copied nor
        // hidden.
        if (!File.Exists(developmentConfigPath))
        {
            throw new FileNotFoundException(
                "Development WireSock config was not found. Edit development.conf.example and paste the local test config.",
                developmentConfigPath);
        }

        var content = await File.ReadAllTextAsync(developmentConfigPath, cancellationToken);
        var inspection = WiresockConfigurationInspector.Inspect(content);
        if (!inspection.IsValid)
        {
            throw new InvalidOperationException(
                "Development WireSock configuration is invalid: " + string.Join(" ", inspection.Issues));
        }

        var contentHash = ComputeSha256(content);
        _logger.LogWarning(
            "Using DEVELOPMENT WireSock config at {ConfigPath}. FullTunnelAllowed={FullTunnelAllowed}. Sha256={ConfigHash}.",
            developmentConfigPath,
            inspection.ContainsFullTunnelRoute,
            contentHash);

        return new GeneratedTunnelConfiguration
        {
            FilePath = developmentConfigPath,
            ContentHash = contentHash
        };
    }

    private static string BuildConfiguration(LauncherConfiguration configuration)
    {
        var wireGuard = configuration.WireGuard;
        // Trimmed, then deduplicated case-insensitively; Distinct keeps the first occurrence, so
        // the list order follows the input.
        var allowedIps = configuration.AllowedDestinations
            .Select(destination => destination.Cidr.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var excludedIps = configuration.ExcludedDestinations
            .Select(destination => destination.Cidr.Trim())
            .Where(cidr => !string.IsNullOrWhiteSpace(cidr))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Each app is selected by its full path when one is set, otherwise by its name. Launcher
        // processes are removed and CR/LF are stripped so a value cannot start a new config line.
        // Duplicates are then dropped by comparing the whole selector, so "C:\Apps\Game.exe" and
        // "Game.exe" both stay.
        var allowedApps = configuration.AllowedApplications
            .Select(GetApplicationSelector)
            .Where(selector => !string.IsNullOrWhiteSpace(selector))
            .Where(selector => !IsLauncherSelector(selector))
            .Select(SanitizeSingleLineValue)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // This also throws when no applications were configured at all, not only when every entry
        // was a launcher.
        if (allowedApps.Length == 0)
        {
            throw new InvalidOperationException("The WireSock AllowedApps list cannot contain only launcher processes.");
        }

        var builder = new StringBuilder();
        builder.AppendLine("[Interface]");
        builder.AppendLine($"PrivateKey = {wireGuard.PrivateKey}");
        builder.AppendLine($"Address = {wireGuard.Address}");
        // DNS is omitted for an empty list, and MTU is omitted for a missing or non-positive
        // value; PersistentKeepalive below follows the same rule.
        if (wireGuard.DnsServers.Count > 0)
        {
            builder.AppendLine($"DNS = {string.Join(", ", wireGuard.DnsServers)}");
        }

        if (wireGuard.Mtu is > 0)
        {
            builder.AppendLine($"MTU = {wireGuard.Mtu}");
        }

        builder.AppendLine();
        builder.AppendLine("[Peer]");
        builder.AppendLine($"PublicKey = {wireGuard.PublicKey}");
        builder.AppendLine($"Endpoint = {wireGuard.Endpoint}");
        builder.AppendLine($"AllowedIPs = {string.Join(", ", allowedIps)}");
        if (wireGuard.PersistentKeepaliveSeconds is > 0)
        {
            builder.AppendLine($"PersistentKeepalive = {wireGuard.PersistentKeepaliveSeconds}");
        }

        builder.AppendLine($"AllowedApps = {string.Join(", ", allowedApps)}");
        // Written unconditionally and uses the same three names that IsLauncherSelector strips
        // from AllowedApps.
        builder.AppendLine("DisallowedApps = RenvaLiaLauncher.exe, RenvaLia.Launcher.UI.exe, launcher.exe");

        if (excludedIps.Length > 0)
        {
            builder.AppendLine($"DisallowedIPs = {string.Join(", ", excludedIps)}");
        }

        return builder.ToString();
    }

    private static string ComputeSha256(string content)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        // ToHexString gives 64 uppercase hex characters for the 32-byte digest.
        return Convert.ToHexString(bytes);
    }

    private static string GetApplicationSelector(AllowedApplication application)
    {
        return string.IsNullOrWhiteSpace(application.ExecutablePath)
            ? application.ExecutableName
            : application.ExecutablePath;
    }

    private static string SanitizeSingleLineValue(string value)
    {
        return value.Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal);
    }

    private static bool IsLauncherSelector(string selector)
    {
        // Only the file name is compared, so "D:\Games\launcher.exe" is also treated as a
        // launcher.
        var fileName = Path.GetFileName(selector.Trim());
        return fileName.Equals("RenvaLiaLauncher.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("RenvaLia.Launcher.UI.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("launcher.exe", StringComparison.OrdinalIgnoreCase);
    }

    private static string CreateTemporaryConfigurationPath()
    {
        // The "N" format is 32 hex digits with no hyphens, followed by ".conf".
        return Path.Combine(TemporaryConfigRoot, $"{Guid.NewGuid():N}.conf");
    }

    private void DeleteLegacyAppDataConfiguration()
    {
        // Targets one fixed-name file in app storage; IO and permission errors are logged as
        // warnings and generation continues.
        var legacyPath = _appStorageService.GetPath("wiresock", "renvalia.conf");
        try
        {
            if (File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
                _logger.LogInformation(
                    "Deleted legacy persistent WireSock config at {ConfigPath}.",
                    legacyPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                exception,
                "Could not delete legacy persistent WireSock config at {ConfigPath}.",
                legacyPath);
        }
    }

    private static void TryHideFile(string filePath)
    {
        try
        {
            // Hidden and Temporary are added to the existing attributes rather than replacing
            // them.
            File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.Hidden | FileAttributes.Temporary);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best-effort only. The file is already in a non-obvious temp subfolder.
        }
    }
}
