namespace RenvaLia.Application.Interfaces;

/// <summary>
/// Text files under the launcher's storage folder, addressed by relative paths.
/// </summary>
public interface IAppStorageService
{
    string GetPath(params string[] parts);

    /// <summary>
    /// Gives null when the file does not exist.
    /// </summary>
    Task<string?> ReadTextAsync(string relativePath, CancellationToken cancellationToken);

    Task WriteTextAsync(string relativePath, string content, CancellationToken cancellationToken);
}
