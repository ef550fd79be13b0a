/*
 * Declares the contracts for a live terminal session, an SFTP file client and a store for saved
 * sessions, folders, snippets and settings. A session carries its config from construction,
 * connects with ConnectAsync, takes input and resize calls, then ends with DisconnectAsync. It
 * reports status changes, terminal output and host key prompts through its three events. The SFTP
 * client instead takes the config and an optional password at ConnectAsync and then works on
 * remote paths.
 */
using ZalveBex.Core.Events;
using ZalveBex.Core.Models;

namespace ZalveBex.Core.Interfaces;

public interface ISshSession
{
    string Id { get; }
    SshSessionConfig Config { get; }
    ConnectionStatus Status { get; }
    DateTime? ConnectedAtUtc { get; }

    event EventHandler<SessionStateChangedEventArgs>? StateChanged;
    event EventHandler<TerminalDataEventArgs>? OutputReceived;
    event EventHandler<HostKeyChallengeEventArgs>? HostKeyChallengeReceived;

    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task SendInputAsync(string text);
    /// <summary>
    /// Raw bytes for input that is not text, next to the string form above.
    /// </summary>
    Task SendInputBytesAsync(byte[] data);
    Task ResizeTerminalAsync(int columns, int rows);
    Task DisconnectAsync();
}

public interface ISftpService
{
    bool IsConnected { get; }
    /// <summary>
    /// In the SFTP tests this is the home directory after a password login and the last directory
    /// listed after that.
    /// </summary>
    string CurrentRemoteDirectory { get; }

    Task ConnectAsync(SshSessionConfig config, string? password = null, CancellationToken cancellationToken = default);
    Task<List<SftpFileItem>> ListDirectoryAsync(string remotePath);
    /// <summary>
    /// The tests expect the progress values to rise to the file's full byte count, as a running
    /// total.
    /// </summary>
    Task UploadFileAsync(string localPath, string remotePath, IProgress<long>? progress = null, CancellationToken cancellationToken = default);
    Task DownloadFileAsync(string remotePath, string localPath, IProgress<long>? progress = null, CancellationToken cancellationToken = default);
    Task CreateDirectoryAsync(string remotePath);
    Task DeleteFileAsync(string remotePath);
    Task DeleteDirectoryAsync(string remotePath);
    Task RenameAsync(string oldRemotePath, string newRemotePath);
    /// <summary>
    /// A numeric mode; the tests pass octal 640 converted to its integer value 416.
    /// </summary>
    Task ChmodAsync(string remotePath, int permissions);
    Task DisconnectAsync();
}

/// <summary>
/// Each kind of item is read whole, saved whole and deleted by its string id.
/// </summary>
public interface ISessionRepository
{
    Task InitializeAsync();
    Task<List<SshSessionConfig>> GetAllSessionsAsync();
    Task<SshSessionConfig?> GetSessionByIdAsync(string id);
    Task SaveSessionAsync(SshSessionConfig session);
    Task DeleteSessionAsync(string id);
    Task<List<FolderItem>> GetAllFoldersAsync();
    Task SaveFolderAsync(FolderItem folder);
    Task DeleteFolderAsync(string id);
    Task<List<CommandSnippet>> GetAllSnippetsAsync();
    Task SaveSnippetAsync(CommandSnippet snippet);
    Task DeleteSnippetAsync(string id);
    Task<AppSettings> GetSettingsAsync();
    Task SaveSettingsAsync(AppSettings settings);
}
