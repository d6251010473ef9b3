/*
 * Reports whether WireSock is installed by asking the locator, and starts a bundled MSI installer.
 * To find the installer it tries a Prerequisites folder beside the executable, then one three
 * levels up, then a fixed local folder, then an embedded resource copied into the temp directory,
 * and uses the first path that exists. The installer is started through the shell and is not
 * waited on. Both public methods run synchronously and return completed tasks.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RenvaLia.Application.Interfaces;
using RenvaLia.Core.Enums;

namespace RenvaLia.Infrastructure.Wiresock;

public sealed class WiresockInstallerService : IWiresockInstallerService
{
    private readonly WiresockInstallationLocator _installationLocator;
    private readonly ILogger<WiresockInstallerService> _logger;
    private const string InstallerFileName = "wiresock-vpn-client-x64-1.2.37.1.msi";

    public WiresockInstallerService(
        WiresockInstallationLocator installationLocator,
        ILogger<WiresockInstallerService> logger)
    {
        _installationLocator = installationLocator;
        _logger = logger;
    }

    public Task<PrerequisiteState> GetInstallationStateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked only before the lookup: a null result from Find means Missing,
        // and anything else means Installed.
        return Task.FromResult(_installationLocator.Find() is null
            ? PrerequisiteState.Missing
            : PrerequisiteState.Installed);
    }

    public Task LaunchInstallerAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var installerPath = ResolveInstallerPath();

        // When no candidate exists, ResolveInstallerPath returns the deployed path, so the
        // exception names that location.
        if (!File.Exists(installerPath))
        {
            throw new FileNotFoundException("Wiresock installer was not found.", installerPath);
        }

        _logger.LogInformation("Launching WireSock installer from {InstallerPath}.", installerPath);

        // .msi files cannot be executed directly with Process.Start unless we use UseShellExecute = true
        // which allows Windows to launch the registered msiexec.exe handler.
        var startInfo = new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true
        };

        // Process.Start returns null when no new process is started, hence the null check; the
        // handle is released at once, so completion of the install is not observed here.
        Process.Start(startInfo)?.Dispose();
        return Task.CompletedTask;
    }

    private static string ResolveInstallerPath()
    {
        // 1. Check relative to executable (published/deployed structure)
        var deployedPath = Path.Combine(
            AppContext.BaseDirectory,
            "Prerequisites",
            InstallerFileName);

        if (File.Exists(deployedPath))
        {
            return deployedPath;
        }

        // 2. Check source structure (development - relative to project root)
        var sourcePath = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory,
            "..", "..", "..",
            "Prerequisites",
            InstallerFileName));

        if (File.Exists(sourcePath))
        {
            return sourcePath;
        }

        // 3. Check the absolute path where the file was placed during development
        var absoluteSourcePath = @"C:\Users\developer\Desktop\vpn-setup\" + InstallerFileName;
        if (File.Exists(absoluteSourcePath))
        {
            return absoluteSourcePath;
        }

        // 4. Check embedded resources and extract to temp
        var extractedPath = ExtractEmbeddedInstaller();
        // Extraction runs on every call that reaches this step, and it overwrites any earlier copy
        // whenever a matching resource is found.
        if (File.Exists(extractedPath))
        {
            return extractedPath;
        }

        // Fallback to deployed path for the error message
        return deployedPath;
    }

    /// <summary>
    /// Takes the first resource in each loaded assembly whose name ends with the installer file
    /// name, ignoring case, and skips to the next assembly if its stream is null. The temp path is
    /// returned even when nothing was extracted, so the caller's File.Exists check decides, and a
    /// copy left there by an earlier run also passes.
    /// </summary>
    private static string ExtractEmbeddedInstaller()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "RenvaLiaLauncher", "Prerequisites");
        var tempFilePath = Path.Combine(tempDir, InstallerFileName);

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(InstallerFileName, StringComparison.OrdinalIgnoreCase));

            if (resourceName is not null)
            {
                Directory.CreateDirectory(tempDir);
                using var resourceStream = assembly.GetManifestResourceStream(resourceName);
                if (resourceStream is null)
                {
                    continue;
                }

                // File.Create truncates an existing file, so a shorter resource leaves no trailing
                // bytes from an older copy.
                using var fileStream = File.Create(tempFilePath);
                resourceStream.CopyTo(fileStream);
                return tempFilePath;
            }
        }

        return tempFilePath;
    }
}
