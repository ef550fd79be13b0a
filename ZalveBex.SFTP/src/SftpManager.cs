/*
 * Wraps a single SSH.NET SftpClient behind async methods that run each blocking SSH call on the
 * thread pool via Task.Run. ConnectAsync must succeed before any other operation; every later
 * method checks that the shared client exists and is connected, and throws
 * InvalidOperationException otherwise. Listing, upload and download first check remote paths with
 * SecurePathValidator. Transfers copy data in 32 KB chunks to a temporary name, report cumulative
 * bytes, and then swap that name into place. Disconnect, DisconnectAsync and Dispose all release
 * the client through one shared cleanup path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using ZalveBex.Core.Interfaces;
using ZalveBex.Core.Models;
using ZalveBex.Security;

namespace ZalveBex.SFTP;

/// <summary>
/// Service layer implementing <see cref="ISftpService"/> using SSH.NET.
/// </summary>
public class SftpManager : ISftpService, IDisposable
{
    /// <summary>
    /// Null whenever no session is open; ConnectAsync replaces it and Disconnect clears it.
    /// </summary>
    private SftpClient? _client;
    /// <summary>
    /// Starts at "/" and is then set by ConnectAsync to the server's working directory and by each
    /// successful listing.
    /// </summary>
    private string _currentRemoteDir = "/";
    /// <summary>
    /// Set on the first Dispose so later calls return without touching the client again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Indicates whether the SFTP service is currently connected to a remote host.
    /// </summary>
    public bool IsConnected => _client != null && _client.IsConnected;

    /// <summary>
    /// Current remote working directory.
    /// </summary>
    public string CurrentRemoteDirectory => _currentRemoteDir;

    /// <inheritdoc/>
    public async Task ConnectAsync(SshSessionConfig config, string? password = null, CancellationToken cancellationToken = default)
    {
        await Task.Run(() =>
        {
            // Tears down any earlier session first, so a second ConnectAsync never leaves an old
            // client open.
            Disconnect();

            ConnectionInfo connectionInfo;
            // Key authentication is used only when a key path is set; otherwise it falls back to
            // password authentication.
            if (config.AuthenticationMethod == AuthMethod.PrivateKey && !string.IsNullOrEmpty(config.PrivateKeyPath))
            {
                // Here the password argument serves as the key file's passphrase, not as a login
                // password.
                var keyFile = new PrivateKeyFile(config.PrivateKeyPath, password);
                var authMethod = new PrivateKeyAuthenticationMethod(config.Username, keyFile);
                connectionInfo = new ConnectionInfo(config.Host, config.Port, config.Username, authMethod);
            }
            else
            {
                // A null password is sent as an empty string.
                var authMethod = new PasswordAuthenticationMethod(config.Username, password ?? string.Empty);
                connectionInfo = new ConnectionInfo(config.Host, config.Port, config.Username, authMethod);
            }

            // A timeout of zero or less falls back to 30 seconds, so a config of 0 gives a
            // 30-second connection timeout.
            connectionInfo.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 30);
            _client = new SftpClient(connectionInfo);
            _client.Connect();
            // Starts the tracked directory at wherever the server puts the user after login.
            _currentRemoteDir = _client.WorkingDirectory;
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<List<SftpFileItem>> ListDirectoryAsync(string remotePath)
    {
        return await Task.Run(() =>
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("SFTP is not connected.");

            if (!SecurePathValidator.IsSafeRemotePath(remotePath))
                throw new ArgumentException("Unsafe remote directory path.");

            var list = new List<SftpFileItem>();
            // If this call throws, the tracked directory set below is left unchanged.
            var files = _client.ListDirectory(remotePath);

            foreach (var file in files)
            {
                // The self and parent entries are left out, so the result holds only real
                // children.
                if (file.Name == "." || file.Name == "..")
                    continue;

                var item = new SftpFileItem
                {
                    Name = file.Name,
                    FullPath = file.FullName,
                    Size = file.Length,
                    IsDirectory = file.IsDirectory,
                    IsSymlink = file.IsSymbolicLink,
                    Permissions = FormatPermissions(file),
                    OwnerUid = file.UserId,
                    GroupGid = file.GroupId,
                    LastModified = file.LastWriteTimeUtc
                };

                list.Add(item);
            }

            // Updated only after the listing succeeds, so it always names a directory that was
            // last listed without error.
            _currentRemoteDir = remotePath;

            // Order: directories first, then alphabetically
            return list.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Name).ToList();
        });
    }

    /// <inheritdoc/>
    public async Task UploadFileAsync(string localPath, string remotePath, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        // Local and remote checks run before any work is queued, so bad arguments fail without a
        // network round trip.
        if (!File.Exists(localPath))
            throw new FileNotFoundException("Local file not found.", localPath);

        if (!SecurePathValidator.IsSafeRemotePath(remotePath))
            throw new ArgumentException("Unsafe remote destination path.");

        // A fresh GUID suffix keeps concurrent or repeated uploads of the same target from sharing
        // a temporary name.
        var tempRemote = $"{remotePath}.zalvebex-tmp.{Guid.NewGuid():N}";

        await Task.Run(() =>
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("SFTP is not connected.");

            try
            {
                using (var fileStream = File.OpenRead(localPath))
                using (var uploadStream = _client.Create(tempRemote))
                {
                    // With 32768-byte chunks, a 70000-byte file reports progress as 32768, 65536
                    // and then 70000.
                    var buffer = new byte[32768];
                    int bytesRead;
                    long totalRead = 0;

                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read and before the write, so cancellation stops the
                        // copy at a chunk boundary and goes through the cleanup below.
                        cancellationToken.ThrowIfCancellationRequested();
                        uploadStream.Write(buffer, 0, bytesRead);
                        totalRead += bytesRead;
                        progress?.Report(totalRead);
                    }
                }
            }
            catch
            {
                // A cancelled or failed transfer leaves no partial temporary file behind.
                try { _client.DeleteFile(tempRemote); } catch { }
                throw;
            }

            // An existing target is removed first so the rename moves the finished temporary file
            // onto a free name.
            if (_client.Exists(remotePath))
                _client.DeleteFile(remotePath);

            // Runs only when the whole file was written, so the target name never holds a partly
            // written upload.
            _client.RenameFile(tempRemote, remotePath);
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task DownloadFileAsync(string remotePath, string localPath, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!SecurePathValidator.IsSafeRemotePath(remotePath))
            throw new ArgumentException("Unsafe remote source path.");

        // The temporary file sits next to the target, so the final move stays within the same
        // directory.
        var tempLocal = $"{localPath}.zalvebex-tmp.{Guid.NewGuid():N}";

        await Task.Run(() =>
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("SFTP is not connected.");

            // Missing parent folders of the target are created; a bare file name gives an empty
            // directory and is skipped.
            var localDir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
            }

            try
            {
                // Opening the remote file before creating the local one means a missing remote
                // file fails before any local file exists.
                using (var remoteStream = _client.OpenRead(remotePath))
                using (var localStream = File.Create(tempLocal))
                {
                    var buffer = new byte[32768];
                    int bytesRead;
                    long totalRead = 0;

                    while ((bytesRead = remoteStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        localStream.Write(buffer, 0, bytesRead);
                        totalRead += bytesRead;
                        progress?.Report(totalRead);
                    }
                }
            }
            catch
            {
                // A cancelled or failed transfer leaves no partial temporary file behind.
                File.Delete(tempLocal);
                throw;
            }

            // File.Move does not overwrite here, so any old copy is deleted first.
            if (File.Exists(localPath))
                File.Delete(localPath);

            File.Move(tempLocal, localPath);
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task CreateDirectoryAsync(string remotePath)
    {
        await Task.Run(() =>
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("SFTP is not connected.");

            // Creating a directory, deleting and renaming pass the path straight to SSH.NET, and
            // server errors surface as its exceptions.
            _client.CreateDirectory(remotePath);
        });
    }

    /// <inheritdoc/>
    public async Task DeleteFileAsync(string remotePath)
    {
        await Task.Run(() =>
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("SFTP is not connected.");

            _client.DeleteFile(remotePath);
        });
    }

    /// <inheritdoc/>
    public async Task DeleteDirectoryAsync(string remotePath)
    {
        await Task.Run(() =>
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("SFTP is not connected.");

            _client.DeleteDirectory(remotePath);
        });
    }

    /// <inheritdoc/>
    public async Task RenameAsync(string oldRemotePath, string newRemotePath)
    {
        await Task.Run(() =>
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("SFTP is not connected.");

            _client.RenameFile(oldRemotePath, newRemotePath);
        });
    }

    /// <inheritdoc/>
    public async Task ChmodAsync(string remotePath, int permissions)
    {
        await Task.Run(() =>
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("SFTP is not connected.");

            // SSH.NET reads the mode as octal digits written in decimal (755), so 493 is passed as 755.
            _client.ChangePermissions(remotePath, short.Parse(Convert.ToString(permissions, 8)));
        });
    }

    /// <summary>
    /// Builds a ten-character ls-style string such as "drwxr-xr-x" from the entry's type and its
    /// nine owner, group and others bits.
    /// </summary>
    private static string FormatPermissions(ISftpFile file)
    {
        // The directory test comes first, so an entry reporting both directory and link gets 'd'.
        char type = file.IsDirectory ? 'd' : (file.IsSymbolicLink ? 'l' : '-');
        char ur = file.OwnerCanRead ? 'r' : '-';
        char uw = file.OwnerCanWrite ? 'w' : '-';
        char ux = file.OwnerCanExecute ? 'x' : '-';
        char gr = file.GroupCanRead ? 'r' : '-';
        char gw = file.GroupCanWrite ? 'w' : '-';
        char gx = file.GroupCanExecute ? 'x' : '-';
        char or_ = file.OthersCanRead ? 'r' : '-';
        char ow = file.OthersCanWrite ? 'w' : '-';
        char ox = file.OthersCanExecute ? 'x' : '-';

        return $"{type}{ur}{uw}{ux}{gr}{gw}{gx}{or_}{ow}{ox}";
    }

    /// <inheritdoc/>
    public Task DisconnectAsync()
    {
        // Unlike Dispose, this does not set the disposed flag, so the manager can connect again
        // afterwards.
        return Task.Run(() => Disconnect());
    }

    /// <summary>
    /// Shared cleanup for reconnects, DisconnectAsync and Dispose, which swallows any error so
    /// teardown never throws.
    /// </summary>
    private void Disconnect()
    {
        try
        {
            if (_client != null && _client.IsConnected)
            {
                _client.Disconnect();
            }
            // Dispose runs even when the client is already disconnected, so a dropped session
            // still releases its resources.
            _client?.Dispose();
            _client = null;
        }
        catch
        {
            // Suppress cleanup exceptions
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Repeated Dispose calls return here, so cleanup runs only once.
        if (_disposed) return;
        _disposed = true;
        Disconnect();
    }
}
