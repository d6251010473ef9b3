// Generates a WireSock config from the launcher configuration in the JSON file named by the first
// argument, then prints the WireSock installation state.
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RenvaLia.Application.Services;
using RenvaLia.Core.Models;
using RenvaLia.Infrastructure.Wiresock;

// JsonSerializerOptions.Web matches camelCase JSON names case-insensitively. Running with no
// argument fails here with IndexOutOfRangeException.
var configuration = JsonSerializer.Deserialize<LauncherConfiguration>(
    File.ReadAllText(args[0]),
    JsonSerializerOptions.Web)!;
// The parameterless constructor roots storage in the user's ApplicationData folder. This one
// instance is shared, so runtime options and the generated file live under the same root.
var storage = new AppStorageService();
var configurationService = new WiresockConfigurationService(
    storage,
    new TunnelSafetyValidator(),
    new WiresockRuntimeOptionsService(storage, NullLogger<WiresockRuntimeOptionsService>.Instance),
    NullLogger<WiresockConfigurationService>.Instance);

// Only the two exception types that generation throws become exit code 1. Tests show these for a
// rejected configuration or a missing development file; anything else escapes.
try
{
    var generated = await configurationService.GenerateAsync(configuration, CancellationToken.None);
    Console.WriteLine($"FilePath: {generated.FilePath}");
    Console.WriteLine($"ContentHash: {generated.ContentHash}");
}
catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

// This is reached only after generation has succeeded.
var installerService = new WiresockInstallerService(
    new WiresockInstallationLocator(NullLogger<WiresockInstallationLocator>.Instance),
    NullLogger<WiresockInstallerService>.Instance);
Console.WriteLine($"WireSock: {await installerService.GetInstallationStateAsync(CancellationToken.None)}");
return 0;
