/*
 * Loads WireSock runtime options from a JSON file in app storage, creating that file and an
 * example tunnel config the first time. Each read first writes any missing default file, then
 * deserializes the options and runs them through a migration step. If the migration changes
 * anything, the result is written back, so later reads start from the migrated form. Relative or
 * empty development config paths are resolved under the storage "wiresock" folder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using RenvaLia.Application.Interfaces;
using RenvaLia.Core.Enums;

namespace RenvaLia.Infrastructure.Wiresock;

public sealed class WiresockRuntimeOptionsService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the converter
    /// stores enum values as their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IAppStorageService _appStorageService;
    private readonly ILogger<WiresockRuntimeOptionsService> _logger;
    private const string OptionsRelativePath = "wiresock/runtime-options.json";
    private const string DevelopmentExampleRelativePath = "wiresock/development.conf.example";
    private const string LegacyDevelopmentConfigPath = "%AppData%\\RenvaLiaLauncher\\wiresock\\development.conf";
    private const string CurrentDevelopmentConfigPath = "%AppData%\\RenvaLiaLauncher\\wiresock\\development.conf.example";

    public WiresockRuntimeOptionsService(
        IAppStorageService appStorageService,
        ILogger<WiresockRuntimeOptionsService> logger)
    {
        _appStorageService = appStorageService;
        _logger = logger;
    }

    public async Task<WiresockRuntimeOptions> GetOptionsAsync(CancellationToken cancellationToken)
    {
        // This must run before the read so that a first run reads freshly written defaults; an
        // empty fresh instance is still returned if the text is blank.
        await EnsureDefaultFilesAsync(cancellationToken);
        var raw = await _appStorageService.ReadTextAsync(OptionsRelativePath, cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new WiresockRuntimeOptions();
        }

        try
        {
            var options = JsonSerializer.Deserialize<WiresockRuntimeOptions>(raw, SerializerOptions)
                          ?? new WiresockRuntimeOptions();
            var normalizedOptions = NormalizeLegacyOptions(options);
            // A write and log entry happen only when NormalizeLegacyOptions returned something
            // that compares unequal to the input. Invalid JSON is logged and rethrown below, and
            // the file is left untouched.
            if (!Equals(options, normalizedOptions))
            {
                var normalizedRaw = JsonSerializer.Serialize(normalizedOptions, SerializerOptions);
                await _appStorageService.WriteTextAsync(
                    OptionsRelativePath,
                    normalizedRaw,
                    cancellationToken);

                _logger.LogInformation(
                    "Migrated WireSock runtime options at {OptionsPath}. RuntimeMode={RuntimeMode}, DevelopmentConfigPath={DevelopmentConfigPath}.",
                    _appStorageService.GetPath(OptionsRelativePath),
                    normalizedOptions.Mode,
                    normalizedOptions.DevelopmentConfigPath);
            }

            return normalizedOptions;
        }
        catch (JsonException exception)
        {
            _logger.LogError(
                exception,
                "WireSock runtime options are invalid at {OptionsPath}.",
                _appStorageService.GetPath(OptionsRelativePath));
            throw;
        }
    }

    public string ResolveDevelopmentConfigPath(WiresockRuntimeOptions options)
    {
        // The value is expanded first. An empty result falls back to the example file, a relative
        // value such as "dev.conf" becomes GetPath("wiresock", "dev.conf"), and a rooted value is
        // normalized by GetFullPath.
        var path = Environment.ExpandEnvironmentVariables(options.DevelopmentConfigPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            return _appStorageService.GetPath("wiresock", "development.conf.example");
        }

        if (!Path.IsPathRooted(path))
        {
            return _appStorageService.GetPath("wiresock", path);
        }

        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Each file is written only when it is missing or blank, so user edits to either file survive
    /// later calls.
    /// </summary>
    private async Task EnsureDefaultFilesAsync(CancellationToken cancellationToken)
    {
        var optionsRaw = await _appStorageService.ReadTextAsync(OptionsRelativePath, cancellationToken);
        if (string.IsNullOrWhiteSpace(optionsRaw))
        {
            var defaultOptions = JsonSerializer.Serialize(new WiresockRuntimeOptions(), SerializerOptions);
            await _appStorageService.WriteTextAsync(OptionsRelativePath, defaultOptions, cancellationToken);
            _logger.LogInformation(
                "Created default WireSock runtime options at {OptionsPath}.",
                _appStorageService.GetPath(OptionsRelativePath));
        }

        var developmentExample = await _appStorageService.ReadTextAsync(DevelopmentExampleRelativePath, cancellationToken);
        if (string.IsNullOrWhiteSpace(developmentExample))
        {
            await _appStorageService.WriteTextAsync(
                DevelopmentExampleRelativePath,
                BuildDevelopmentExample(),
                cancellationToken);
            _logger.LogInformation(
                "Created WireSock development config example at {ExamplePath}.",
                _appStorageService.GetPath(DevelopmentExampleRelativePath));
        }
    }

    /// <summary>
    /// The steps chain together. A stored legacy path with an empty LogLevel is first rewritten to
    /// DevelopmentConfig mode with the current path and "debug". The second check then matches that
    /// result and rebuilds it as a fresh instance that keeps only "debug" and the adapter,
    /// network-lock and timeout values.
    /// </summary>
    private static WiresockRuntimeOptions NormalizeLegacyOptions(WiresockRuntimeOptions options)
    {
        if (string.Equals(
                options.DevelopmentConfigPath,
                LegacyDevelopmentConfigPath,
                StringComparison.OrdinalIgnoreCase))
        {
            options = options with
            {
                Mode = TunnelConfigurationMode.DevelopmentConfig,
                DevelopmentConfigPath = CurrentDevelopmentConfigPath,
                LogLevel = string.IsNullOrWhiteSpace(options.LogLevel) ? "debug" : options.LogLevel
            };
        }

        // A fresh instance is built here, so Mode and DevelopmentConfigPath take the type's
        // initial values instead of the stored ones.
        if (options.Mode == TunnelConfigurationMode.DevelopmentConfig &&
            IsDefaultDevelopmentPath(options.DevelopmentConfigPath))
        {
            return new WiresockRuntimeOptions
            {
                LogLevel = string.IsNullOrWhiteSpace(options.LogLevel) ? "debug" : options.LogLevel,
                UseVirtualAdapter = options.UseVirtualAdapter,
                NetworkLockEnabled = options.NetworkLockEnabled,
                StartupTimeoutSeconds = options.StartupTimeoutSeconds
            };
        }

        // Options that match exactly ServerProfile, "info" (in any case), both flags off and a
        // 12-second timeout are replaced by a fresh instance. Any other combination is returned
        // unchanged.
        if (options.Mode == TunnelConfigurationMode.ServerProfile &&
            string.Equals(options.LogLevel, "info", StringComparison.OrdinalIgnoreCase) &&
            !options.UseVirtualAdapter &&
            !options.NetworkLockEnabled &&
            options.StartupTimeoutSeconds == 12)
        {
            return new WiresockRuntimeOptions();
        }

        return options;
    }

    /// <summary>
    /// Matches either stored spelling, ignoring case; a null value matches neither.
    /// </summary>
    private static bool IsDefaultDevelopmentPath(string? value)
    {
        return string.Equals(value, LegacyDevelopmentConfigPath, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, CurrentDevelopmentConfigPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This text is written to wiresock/development.conf.example, the same file
    /// ResolveDevelopmentConfigPath falls back to when no path is set. The private key line is a
    /// placeholder that must be filled in by hand.
    /// </summary>
    private static string BuildDevelopmentExample()
    {
        return """
# Local development-only WireGuard/WireSock config.
# Paste the provided development private key into PrivateKey.
# Do not commit private keys into repository files.

[Interface]
PrivateKey = <paste-development-private-key-here>
Address = 10.1.2.134/32
DNS = 8.8.8.8
MTU = 1320

[Peer]
PublicKey = FYoVQgebGcthzJlMJK/MSuDcWaLNGCUMWOZELeHwo14=
Endpoint = 203.0.113.10:443
AllowedIPs = 0.0.0.0/0
PersistentKeepalive = 5
""";
    }
}
