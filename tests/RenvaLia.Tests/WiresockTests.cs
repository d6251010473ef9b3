/*
 * Tests for WireSock config generation, runtime options and the config inspector, each against a
 * fresh temporary storage root. One AppStorageService on that root is shared by the options
 * service and the generator, so options written through storage change how generation behaves.
 * Dispose deletes the root. Complete builds a configuration that passes validation once it has an
 * application, with two destinations that differ only by whitespace.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using RenvaLia.Application.Services;
using RenvaLia.Core.Enums;
using RenvaLia.Core.Models;
using RenvaLia.Infrastructure.Wiresock;

namespace RenvaLia.Tests;

public sealed class WiresockTests : IDisposable
{
    /// <summary>
    /// Generated text is split on Environment.NewLine, so these tests expect the generator to use
    /// the platform newline.
    /// </summary>
    private static readonly string NewLine = Environment.NewLine;
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly AppStorageService _storage;
    private readonly WiresockRuntimeOptionsService _options;
    private readonly WiresockConfigurationService _service;

    public WiresockTests()
    {
        _storage = new AppStorageService(_root);
        _options = new WiresockRuntimeOptionsService(_storage, NullLogger<WiresockRuntimeOptionsService>.Instance);
        _service = new WiresockConfigurationService(
            _storage, new TunnelSafetyValidator(), _options, NullLogger<WiresockConfigurationService>.Instance);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Internal static so TunnelSafetyValidatorTests can reuse it.
    /// </summary>
    internal static LauncherConfiguration Complete(params AllowedApplication[] applications) => new()
    {
        AllowedApplications = applications,
        AllowedDestinations = [new NetworkDestination { Cidr = " 10.0.0.0/8 " }, new NetworkDestination { Cidr = "10.0.0.0/8" }],
        WireGuard = new WireGuardSettings { PrivateKey = "priv", PublicKey = "pub", Endpoint = "vpn.test:51820", Address = "10.8.0.2/32" }
    };

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, which ContentHash is compared against.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private Task WriteOptions(string json) => _storage.WriteTextAsync("wiresock/runtime-options.json", json, default);

    [Fact]
    public async Task ProductionWritesTheFilteredConfigurationAndDeletesTheLegacyFile()
    {
        // A legacy file that generation must delete.
        await _storage.WriteTextAsync("wiresock/renvalia.conf", "old", default);
        // The first entry keeps its path and its name is ignored. "other.exe\n" is trimmed, and
        // "OTHER.exe" is dropped as a case-insensitive duplicate. Both launcher names are dropped
        // from AllowedApps whatever their case or folder.
        var generated = await _service.GenerateAsync(Complete(
            new AllowedApplication { ExecutableName = "ignored.exe", ExecutablePath = "/games/Game.exe" },
            new AllowedApplication { ExecutableName = "other.exe\n" },
            new AllowedApplication { ExecutableName = "OTHER.exe" },
            new AllowedApplication { ExecutablePath = "/opt/x/Launcher.EXE" },
            new AllowedApplication { ExecutableName = "renvalialauncher.exe" }), default);

        var text = File.ReadAllText(generated.FilePath);
        Assert.Equal(Sha256(generated.FilePath), generated.ContentHash);
        // Unset DNS, MTU and keepalive give no lines, and the two equal destinations become one
        // AllowedIPs entry. The trailing empty element comes from the final newline.
        // DisallowedApps always lists three launcher names.
        Assert.Equal(
            ["[Interface]", "PrivateKey = priv", "Address = 10.8.0.2/32", "", "[Peer]", "PublicKey = pub",
             "Endpoint = vpn.test:51820", "AllowedIPs = 10.0.0.0/8", "AllowedApps = /games/Game.exe, other.exe",
             "DisallowedApps = RenvaLiaLauncher.exe, RenvaLia.Launcher.UI.exe, launcher.exe", ""],
            text.Split(NewLine));
        Assert.False(File.Exists(_storage.GetPath("wiresock", "renvalia.conf")));
    }

    [Fact]
    public async Task ProductionWritesOptionalLinesOnlyWhenSet()
    {
        // The blank excluded destination is dropped, and the trimmed one becomes DisallowedIPs.
        var configuration = Complete(new AllowedApplication { ExecutableName = "game.exe" }) with
        {
            ExcludedDestinations = [new NetworkDestination { Cidr = " 10.1.0.0/16 " }, new NetworkDestination { Cidr = " " }]
        };
        configuration = configuration with
        {
            WireGuard = configuration.WireGuard with { DnsServers = ["1.1.1.1", "9.9.9.9"], Mtu = 1280, PersistentKeepaliveSeconds = 0 }
        };

        var text = File.ReadAllText((await _service.GenerateAsync(configuration, default)).FilePath);
        // DNS servers are joined with ", ".
        Assert.Contains($"DNS = 1.1.1.1, 9.9.9.9{NewLine}MTU = 1280{NewLine}", text);
        Assert.Contains($"DisallowedIPs = 10.1.0.0/16{NewLine}", text);
        Assert.DoesNotContain("PersistentKeepalive", text);
    }

    [Fact]
    public async Task ProductionRefusesInvalidAndLauncherOnlyConfigurations()
    {
        // An empty configuration fails, and the message carries several validation messages at
        // once.
        var invalid = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GenerateAsync(new LauncherConfiguration(), default));
        Assert.Contains("WireGuard private key is missing.", invalid.Message);
        Assert.Contains("WireGuard tunnel address is missing.", invalid.Message);

        // This passes validation because the list is not empty, but it is refused because
        // launcher.exe is filtered out and no application is left.
        var launcherOnly = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GenerateAsync(
            Complete(new AllowedApplication { ExecutableName = "launcher.exe" }), default));
        Assert.Contains("only launcher processes", launcherOnly.Message);
    }

    [Fact]
    public async Task DevelopmentModeUsesTheConfiguredFileInPlace()
    {
        var path = Path.Combine(_root, "dev.conf");
        // Anonymous properties give the camelCase names the options file uses.
        await WriteOptions(JsonSerializer.Serialize(new { mode = "Development", developmentConfigPath = path }));
        // Holds every required key; no spaces around '=' are needed.
        File.WriteAllText(path, "[Interface]\nPrivateKey=k\nAddress=a\n[Peer]\nPublicKey=p\nEndpoint=e\nAllowedIPs=0.0.0.0/0\n");

        // The launcher configuration is empty yet accepted, and the returned path is the
        // development file itself, not a copy.
        var generated = await _service.GenerateAsync(new LauncherConfiguration(), default);
        Assert.Equal(path, generated.FilePath);
        Assert.Equal(Sha256(path), generated.ContentHash);

        File.WriteAllText(path, "[Interface]\nPrivateKey=k\n");
        // An incomplete file throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GenerateAsync(new LauncherConfiguration(), default));
        File.Delete(path);
        // A missing file throws FileNotFoundException; these are the two types the example program
        // catches.
        await Assert.ThrowsAsync<FileNotFoundException>(() => _service.GenerateAsync(new LauncherConfiguration(), default));
    }

    [Fact]
    public async Task FirstReadCreatesDefaultsAndTheExampleAndKeepsAnEditedExample()
    {
        // With no options file, the first read returns defaults and writes both the options file
        // and an example config.
        Assert.Equal(new WiresockRuntimeOptions(), await _options.GetOptionsAsync(default));
        Assert.NotNull(await _storage.ReadTextAsync("wiresock/runtime-options.json", default));
        Assert.Contains("[Interface]", await _storage.ReadTextAsync("wiresock/development.conf.example", default));

        // An example that already exists is not overwritten.
        await _storage.WriteTextAsync("wiresock/development.conf.example", "edited", default);
        await _options.GetOptionsAsync(default);
        Assert.Equal("edited", await _storage.ReadTextAsync("wiresock/development.conf.example", default));
    }

    [Fact]
    public async Task LegacyEntriesMigrateAndTheFileIsRewritten()
    {
        // Production mode, the default development path in %AppData% form and an empty log level
        // all migrate to defaults. Only UseVirtualAdapter stays true.
        await WriteOptions("""{"mode":"Production","developmentConfigPath":"%AppData%\\RenvaLiaLauncher\\wiresock\\development.conf","logLevel":"","useVirtualAdapter":true}""");
        var migrated = await _options.GetOptionsAsync(default);
        Assert.Equal(new WiresockRuntimeOptions { UseVirtualAdapter = true }, migrated);
        // The rewritten file reads back as the same options when enums are written as strings.
        Assert.Equal(migrated, JsonSerializer.Deserialize<WiresockRuntimeOptions>(
            (await _storage.ReadTextAsync("wiresock/runtime-options.json", default))!,
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } }));

        await WriteOptions("""{"mode":"ServerProfile","logLevel":"INFO"}""");
        // This input falls back to full defaults, mode included.
        Assert.Equal(new WiresockRuntimeOptions(), await _options.GetOptionsAsync(default));

        // With a lowercase log level and a startup timeout, ServerProfile survives.
        await WriteOptions("""{"mode":"ServerProfile","logLevel":"info","startupTimeoutSeconds":13}""");
        Assert.Equal(TunnelConfigurationMode.ServerProfile, (await _options.GetOptionsAsync(default)).Mode);
    }

    [Fact]
    public async Task InvalidOptionsRethrowAndStayAsTheyAre()
    {
        await WriteOptions("{ not json");
        // Malformed JSON is rethrown, and the file is left as it was instead of being replaced by
        // defaults.
        await Assert.ThrowsAsync<JsonException>(() => _options.GetOptionsAsync(default));
        Assert.Equal("{ not json", await _storage.ReadTextAsync("wiresock/runtime-options.json", default));
    }

    [Fact]
    public void ResolvesBlankRelativeAndAbsoluteDevelopmentPaths()
    {
        // A blank path gives the example file, a relative one resolves under the wiresock folder,
        // and an absolute one is normalised, so a/../b.conf becomes b.conf.
        Assert.Equal(_storage.GetPath("wiresock", "development.conf.example"),
            _options.ResolveDevelopmentConfigPath(new WiresockRuntimeOptions { DevelopmentConfigPath = " " }));
        Assert.Equal(_storage.GetPath("wiresock", "my.conf"),
            _options.ResolveDevelopmentConfigPath(new WiresockRuntimeOptions { DevelopmentConfigPath = "my.conf" }));
        var absolute = Path.Combine(_root, "a", "..", "b.conf");
        Assert.Equal(Path.Combine(_root, "b.conf"),
            _options.ResolveDevelopmentConfigPath(new WiresockRuntimeOptions { DevelopmentConfigPath = absolute }));
    }

    [Fact]
    public void InspectorReadsSectionsMarkedLinesAndFullTunnelRoutes()
    {
        // A "#@ws: " line counts as a key line, "=skipped" with no key is ignored, and AllowedIPs
        // is split on commas and trimmed. "::/0" counts as a full-tunnel route.
        var inspection = WiresockConfigurationInspector.Inspect(
            "[Interface]\n#@ws: PrivateKey = k\nAddress=a\n=skipped\n[Peer]\nPublicKey=p\nEndpoint=e\nAllowedIPs = 10.0.0.0/8, ::/0\n");
        Assert.True(inspection.IsValid);
        Assert.Equal(["10.0.0.0/8", "::/0"], inspection.AllowedIps);
        Assert.True(inspection.ContainsFullTunnelRoute);
        Assert.False(WiresockConfigurationInspector.Inspect("[Peer]\nAllowedIPs=10.0.0.0/8\n").ContainsFullTunnelRoute);

        // A key before any section and a "#" line do not count. Both headers appear but hold no
        // keys, and they are still reported as missing sections after the five key issues.
        Assert.Equal(
            ["Missing [Interface] PrivateKey.", "Missing [Interface] Address.", "Missing [Peer] PublicKey.",
             "Missing [Peer] Endpoint.", "Missing [Peer] AllowedIPs.", "Missing [Interface] section.", "Missing [Peer] section."],
            WiresockConfigurationInspector.Inspect("PrivateKey = before\n[Interface]\n# Address = a\n[Peer]\n").Issues);
    }
}
