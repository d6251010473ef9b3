/*
 * Maps relative paths onto one root folder and reads or writes whole text files there. Reading a
 * missing file gives null, and writing first creates any missing folders, so the first write into
 * a fresh root works.
 */
using RenvaLia.Application.Interfaces;

namespace RenvaLia.Infrastructure.Wiresock;

/// <summary>
/// Text files under the launcher's storage folder, by default %AppData%\RenvaLiaLauncher, the
/// folder that the runtime options' %AppData% paths name.
/// </summary>
public sealed class AppStorageService : IAppStorageService
{
    private readonly string _rootDirectory;

    /// <summary>
    /// SpecialFolderOption.Create makes the ApplicationData folder if it does not exist yet.
    /// </summary>
    public AppStorageService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RenvaLiaLauncher"))
    {
    }

    public AppStorageService(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
    }

    public string GetPath(params string[] parts)
    {
        // Path.Combine restarts at any rooted part, so an absolute part replaces the root.
        return Path.Combine([_rootDirectory, .. parts]);
    }

    public async Task<string?> ReadTextAsync(string relativePath, CancellationToken cancellationToken)
    {
        var path = GetPath(relativePath);
        return File.Exists(path) ? await File.ReadAllTextAsync(path, cancellationToken) : null;
    }

    public async Task WriteTextAsync(string relativePath, string content, CancellationToken cancellationToken)
    {
        var path = GetPath(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, content, cancellationToken);
    }
}
