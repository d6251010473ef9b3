/*
 * Checks whether the process runs as a Windows Administrator and, if it does not, asks the Windows
 * shell to start a second copy of the same executable through the "runas" verb, which shows the
 * UAC prompt. A flag can be passed so that the elevated copy starts the tunnel. Outcomes come back
 * as an ElevationLaunchResult in an already completed task, not as exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using RenvaLia.Application.DTOs;
using RenvaLia.Application.Interfaces;

namespace RenvaLia.Infrastructure.Wiresock;

public sealed class WindowsApplicationElevationService : IApplicationElevationService
{
    private readonly ILogger<WindowsApplicationElevationService> _logger;
    /// <summary>
    /// Native error code that the cancellation catch filter matches to tell a declined UAC prompt
    /// apart from other launch failures.
    /// </summary>
    private const int ErrorCancelled = 1223;
    public WindowsApplicationElevationService(ILogger<WindowsApplicationElevationService> logger) { _logger=logger; }
    public bool IsAdministrator
    {
        // On other operating systems this returns false without calling WindowsIdentity; the
        // identity is disposed after the role check.
        get{if(!OperatingSystem.IsWindows())return false;using var identity=WindowsIdentity.GetCurrent();return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);}
    }
    public Task<ElevationLaunchResult> RelaunchElevatedAsync(bool startTunnelAfterElevation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // If the process is already elevated, no second copy is launched and the result carries a
        // message instead.
        if(IsAdministrator)return Task.FromResult(new ElevationLaunchResult{Started=false,ErrorMessage="The launcher is already running as Administrator."});
        var executablePath=Environment.ProcessPath;
        if(string.IsNullOrWhiteSpace(executablePath)||!File.Exists(executablePath))
            return Task.FromResult(new ElevationLaunchResult{Started=false,ErrorMessage="The launcher executable path could not be resolved."});
        // The "runas" verb only takes effect with UseShellExecute=true; the working directory is
        // the app base directory, not the current one.
        var startInfo=new ProcessStartInfo{FileName=executablePath,WorkingDirectory=AppContext.BaseDirectory,UseShellExecute=true,Verb="runas"};
        if(startTunnelAfterElevation)startInfo.ArgumentList.Add("--start-tunnel-after-elevation");
        try
        {
            _logger.LogInformation("Requesting UAC elevation for launcher. Executable={ExecutablePath}, StartTunnelAfterElevation={StartTunnelAfterElevation}.",executablePath,startTunnelAfterElevation);
            // Disposing the handle does not end the launched process; Started only reports whether
            // Start returned a handle.
            using var process=Process.Start(startInfo);
            return Task.FromResult(new ElevationLaunchResult{Started=process is not null,ErrorMessage=process is null?"Windows did not start the elevated launcher process.":null});
        }
        catch(Win32Exception exception)when(exception.NativeErrorCode==ErrorCancelled)
        {
            _logger.LogInformation("The user cancelled the UAC elevation request.");
            return Task.FromResult(new ElevationLaunchResult{Started=false,Cancelled=true});
        }
        catch(Exception exception)
        {
            _logger.LogError(exception,"Failed to relaunch the launcher with Administrator privileges.");
            return Task.FromResult(new ElevationLaunchResult{Started=false,ErrorMessage=exception.Message});
        }
    }
}
