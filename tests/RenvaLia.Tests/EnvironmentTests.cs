/*
 * Integration tests that change process-wide state: environment variables, the PATH and HOME of a
 * child process, and files in a temporary folder. The collection disables parallelization so no
 * other test sees the changed variables. Dispose restores PATH, clears the override variable and
 * deletes the folder. The tests cover finding the client through RENVALIA_WIRESOCK_CLIENT_PATH and
 * opening the installer through a script named xdg-open. They also run the setup executable under
 * mono with HOME redirected to the folder.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using RenvaLia.Core.Enums;
using RenvaLia.Infrastructure.Wiresock;

namespace RenvaLia.Tests;

/// <summary>
/// Environment variables are global to the process, so these tests must not run alongside others.
/// </summary>
[CollectionDefinition(nameof(EnvironmentTests), DisableParallelization = true)]
[Collection(nameof(EnvironmentTests))]
public sealed class EnvironmentTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Captured before any test edits PATH, so Dispose can put it back.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    private readonly WiresockInstallerService _installer = new(
        new WiresockInstallationLocator(NullLogger<WiresockInstallationLocator>.Instance),
        NullLogger<WiresockInstallerService>.Instance);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RENVALIA_WIRESOCK_CLIENT_PATH", null);
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 s, for a file a child process writes. It then
    /// waits 200 ms more so the writer can finish. If the file never appears, ReadAllText throws.
    /// </summary>
    private static string WaitForFile(string path)
    {
        for (var attempt = 0; attempt < 100 && !File.Exists(path); attempt++)
        {
            Thread.Sleep(100);
        }

        Thread.Sleep(200);
        return File.ReadAllText(path);
    }

    [Fact]
    public async Task OverrideFindsOnlyANonEmptyWiresockClient()
    {
        var client = Path.Combine(_folder, "wiresock-client.exe");
        var renamed = Path.Combine(_folder, "other.exe");
        // Both files have content, but only the first has the client's file name.
        File.WriteAllText(client, "MZ");
        File.WriteAllText(renamed, "MZ");

        Environment.SetEnvironmentVariable("RENVALIA_WIRESOCK_CLIENT_PATH", client);
        Assert.Equal(PrerequisiteState.Installed, await _installer.GetInstallationStateAsync(default));

        Environment.SetEnvironmentVariable("RENVALIA_WIRESOCK_CLIENT_PATH", renamed);
        // A non-empty file under another name is reported as Missing.
        Assert.Equal(PrerequisiteState.Missing, await _installer.GetInstallationStateAsync(default));

        Environment.SetEnvironmentVariable("RENVALIA_WIRESOCK_CLIENT_PATH", client);
        File.WriteAllText(client, string.Empty);
        // The right name with empty content is also Missing.
        Assert.Equal(PrerequisiteState.Missing, await _installer.GetInstallationStateAsync(default));
    }

    [Fact]
    public async Task InstallerLaunchHandsThePlaceholderToTheShell()
    {
        var opened = Path.Combine(_folder, "opened.txt");
        var xdgOpen = Path.Combine(_folder, "xdg-open");
        // The script writes its first argument to opened.txt. With the folder placed first on
        // PATH, the shell open call finds this script before any other.
        File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _folder + Path.PathSeparator + _path);

        await _installer.LaunchInstallerAsync(default);

        // Trim drops the newline that echo appends.
        Assert.Equal(
            Path.Combine(AppContext.BaseDirectory, "Prerequisites", "wiresock-vpn-client-x64-1.2.37.1.msi"),
            WaitForFile(opened).Trim());
    }

    [Fact]
    public void SetupInstallsAndStartsTheLauncherWithItsArguments()
    {
        // Single throws when the metadata entry is missing or duplicated.
        var setup = typeof(EnvironmentTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "SetupExecutable").Value!;
        // With XDG_DATA_HOME removed below, HOME/.local/share is the data folder, so the install
        // path is predictable.
        var install = Path.Combine(_folder, ".local", "share", "RenvaLiaLauncher");
        Directory.CreateDirectory(install);
        // A leftover file that setup is expected to remove.
        File.WriteAllText(Path.Combine(install, "launcher-local-debug.txt"), "old");
        // A space, a quote and an empty string check that each argument reaches the launcher
        // unchanged.
        string[] arguments = ["--plain", "with space", "with\"quote", ""];

        var startInfo = new ProcessStartInfo("mono") { WorkingDirectory = _folder };
        startInfo.ArgumentList.Add(setup);
        // ArgumentList quotes each argument separately, so none are split or merged.
        arguments.ToList().ForEach(startInfo.ArgumentList.Add);
        startInfo.Environment["HOME"] = _folder;
        startInfo.Environment.Remove("XDG_DATA_HOME");
        // Without a display an error box fails at once instead of waiting for a click.
        startInfo.Environment.Remove("DISPLAY");
        using var process = Process.Start(startInfo)!;
        Assert.True(process.WaitForExit(60_000));

        Assert.Equal(0, process.ExitCode);
        Assert.True(File.Exists(Path.Combine(install, "RenvaLiaLauncher.exe")));
        Assert.False(File.Exists(Path.Combine(install, "launcher-local-debug.txt")));
        // The launcher writes one argument per line with a trailing newline. Split('\n') therefore
        // ends with an extra empty element, which [..^1] drops; the empty argument remains as the
        // line before it.
        Assert.Equal(
            arguments,
            WaitForFile(Path.Combine(install, "launcher-arguments.txt")).Split('\n')[..^1]);
    }
}
