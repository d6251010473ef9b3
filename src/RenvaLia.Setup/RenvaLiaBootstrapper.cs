/*
 * Installs a launcher for the current user by unpacking a zip embedded in this assembly into a
 * folder under local application data, then starts it. Main runs the steps in a fixed order:
 * extract the payload, remove leftover files from the old layout, replace the desktop and Start
 * menu shortcuts, and launch the installed executable with this process's arguments passed on. Any
 * exception ends the run with an error dialog and exit code 1, and files written by earlier steps
 * stay in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class RenvaLiaBootstrapper
{
    private const string PayloadResourceName = "RenvaLia.Payload.zip";
    private const string InstallDirectoryName = "RenvaLiaLauncher";
    private const string LauncherExecutableName = "RenvaLiaLauncher.exe";
    private const string LegacyLauncherExecutableName = "RenvaLia.Launcher.UI.exe";
    private const string LegacyDebugLogName = "launcher-local-debug.txt";
    private const string ShortcutName = "RenvaLia Launcher.lnk";
    /// <summary>
    /// The current ShortcutName is also in this list, so an existing shortcut of that name is
    /// deleted and then written again on every run.
    /// </summary>
    private static readonly string[] LegacyShortcutNames = new[]
    {
        "RenvaLia.Launcher.UI.lnk",
        "RenvaLia Launcher.lnk"
    };

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string installDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                InstallDirectoryName);

            // CreateDirectory does nothing if the folder already exists, so running setup again
            // reuses the same install folder and extraction overwrites its files.
            Directory.CreateDirectory(installDirectory);
            ExtractPayload(installDirectory);
            // This runs after extraction, so only the old executable and debug log names are
            // removed and the newly extracted files are left alone.
            DeleteLegacyFiles(installDirectory);
            CreateShortcuts(Path.Combine(installDirectory, LauncherExecutableName));
            StartLauncher(installDirectory, args);
            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                "RenvaLia Launcher Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void DeleteLegacyFiles(string installDirectory)
    {
        string[] fileNames = new[]
        {
            LegacyLauncherExecutableName,
            LegacyDebugLogName
        };

        foreach (string fileName in fileNames)
        {
            string path = Path.Combine(installDirectory, fileName);
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    private static void ExtractPayload(string installDirectory)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream payloadStream = assembly.GetManifestResourceStream(PayloadResourceName))
        {
            if (payloadStream == null)
                throw new InvalidOperationException("Embedded launcher payload was not found.");

            using (var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read))
            {
                // Entries with a blank Name are folder entries, such as "bin/", and are skipped.
                // Their folders are created when a file inside them is extracted.
                foreach (ZipArchiveEntry entry in archive.Entries.Where(entry => !string.IsNullOrWhiteSpace(entry.Name)))
                {
                    // GetFullPath collapses ".." segments, so an entry such as "../x.exe" resolves
                    // outside installDirectory and fails the prefix check below.
                    string destination = Path.GetFullPath(Path.Combine(installDirectory, entry.FullName));
                    if (!destination.StartsWith(installDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Payload entry escapes the install directory.");

                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, true);
                }
            }
        }
    }

    private static void CreateShortcuts(string launcherPath)
    {
        string desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string programsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs");
        // The Start menu Programs folder is created first because the shortcut Save call writes
        // into it.
        Directory.CreateDirectory(programsDirectory);

        DeleteLegacyShortcuts(desktopDirectory);
        DeleteLegacyShortcuts(programsDirectory);

        CreateShortcut(Path.Combine(desktopDirectory, ShortcutName), launcherPath);
        CreateShortcut(Path.Combine(programsDirectory, ShortcutName), launcherPath);
    }

    private static void DeleteLegacyShortcuts(string directory)
    {
        foreach (string shortcutName in LegacyShortcutNames)
        {
            string path = Path.Combine(directory, shortcutName);
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    private static void CreateShortcut(string shortcutPath, string launcherPath)
    {
        Type shellType;
        try
        {
            shellType = Type.GetTypeFromProgID("WScript.Shell");
        }
        catch (NotImplementedException)
        {
            // Mono has no COM and throws here where .NET Framework returns null.
            shellType = null;
        }

        // If there is no WScript.Shell type, no shortcut is created and installation carries on
        // without an error.
        if (shellType == null)
            return;

        dynamic shell = Activator.CreateInstance(shellType);
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = launcherPath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(launcherPath);
        // Icon index 0 selects the first icon embedded in the launcher executable.
        shortcut.IconLocation = launcherPath + ",0";
        shortcut.Description = "RenvaLia Launcher";
        shortcut.Save();
    }

    private static void StartLauncher(string installDirectory, string[] args)
    {
        string launcherPath = Path.Combine(installDirectory, LauncherExecutableName);
        // This is checked because the payload might not contain the launcher under the expected
        // name, even though extraction succeeded.
        if (!File.Exists(launcherPath))
            throw new FileNotFoundException("Installed launcher executable was not found.", launcherPath);

        // The launcher is not awaited, so Main returns 0 as soon as the process has started.
        Process.Start(new ProcessStartInfo
        {
            FileName = launcherPath,
            WorkingDirectory = installDirectory,
            UseShellExecute = true,
            Arguments = string.Join(" ", args.Select(QuoteArgument)),
        });
    }

    private static string QuoteArgument(string argument)
    {
        // An empty or null argument becomes "" so that it still takes up its own position in the
        // launcher's argument list.
        if (string.IsNullOrEmpty(argument))
            return "\"\"";

        // Arguments with no space or quote are passed through unchanged. For example, --debug
        // stays --debug.
        if (argument.IndexOfAny(new[] { ' ', '"' }) < 0)
            return argument;

        // Backslashes before a quote or at the end are doubled so they stay literal. For example,
        // a"b becomes "a\"b", a b\ becomes "a b\\", and a b becomes "a b".
        string escaped = Regex.Replace(argument, @"(\\*)""", @"$1$1\""");
        return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
    }
}
