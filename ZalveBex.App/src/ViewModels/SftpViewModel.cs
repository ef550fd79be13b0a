/*
 * Backs a two-pane file browser: the local pane is read straight from the file system, and the
 * remote pane and all transfers go through one SftpManager. Each transfer is shown as a job in
 * TransferQueue. Connecting fills the remote list. Each successful remote change ends by relisting
 * RemoteCurrentPath, and a finished download rereads the local folder. Each running transfer keeps
 * a CancellationTokenSource under its job Id, which is what CancelTransfer looks up. The instance
 * must be created on a thread that has a DispatcherQueue, because transfer progress is posted back
 * through it.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using ZalveBex.Core.Models;
using ZalveBex.SFTP;
using ZalveBex.SSH;

namespace ZalveBex.App.ViewModels;

/// <summary>
/// MVVM ViewModel for the embedded SFTP File Browser panel.
/// Holds dual local/remote file trees and active transfer queues.
/// </summary>
public class SftpViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly SftpManager _sftp = new();
    /// <summary>
    /// Maps a job Id to the token source of a transfer still running. An entry is added when a
    /// transfer starts and removed in its finally block, so only live transfers can be cancelled.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _transferCts = new();
    private readonly DispatcherQueue _dispatcher;

    public ObservableCollection<SftpFileItem> LocalFiles { get; } = new();
    public ObservableCollection<SftpFileItem> RemoteFiles { get; } = new();
    public ObservableCollection<SftpTransferJob> TransferQueue { get; } = new();

    private string _localCurrentPath;
    public string LocalCurrentPath
    {
        get => _localCurrentPath;
        set { _localCurrentPath = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Starts at the root. RefreshRemoteFilesAsync replaces it with the directory the manager
    /// reports after each successful listing.
    /// </summary>
    private string _remoteCurrentPath = "/";
    public string RemoteCurrentPath
    {
        get => _remoteCurrentPath;
        set { _remoteCurrentPath = value; OnPropertyChanged(); }
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(); }
    }

    private string _statusMessage = "Ready";
    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(); }
    }

    public bool IsConnected => _sftp.IsConnected;

    public SftpViewModel()
    {
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        // The local pane opens at the user's profile folder and is filled at once, while the
        // remote pane stays empty until ConnectAsync.
        _localCurrentPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        LoadLocalFiles(_localCurrentPath);
    }

    public async Task ConnectAsync(SshSessionConfig config, string? password = null)
    {
        IsLoading = true;
        StatusMessage = $"Connecting SFTP to {config.Host}...";
        try
        {
            await _sftp.ConnectAsync(config, password);
            // IsConnected is computed from the manager and has no setter to raise this notice, so
            // bindings are told here once the connection is up.
            OnPropertyChanged(nameof(IsConnected));
            StatusMessage = "SFTP Connected";
            await RefreshRemoteFilesAsync();
        }
        catch (Exception ex)
        {
            // Connection failures are reported here rather than thrown to the caller; listing
            // errors are already caught inside RefreshRemoteFilesAsync.
            StatusMessage = $"SFTP Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void LoadLocalFiles(string path)
    {
        try
        {
            // A missing folder returns silently and leaves the list, the current path and the
            // status unchanged.
            if (!Directory.Exists(path))
            {
                return;
            }

            // The list is cleared and the path updated before enumerating. If reading the folder
            // then throws, the pane shows the new path with an empty or partial list, and the
            // error goes to StatusMessage.
            LocalFiles.Clear();
            LocalCurrentPath = path;

            var dirInfo = new DirectoryInfo(path);
            // Folders are added before files so they appear first. Entries with the Hidden
            // attribute are skipped in both loops, and Size is not set for folders.
            foreach (var dir in dirInfo.GetDirectories())
            {
                if (!dir.Attributes.HasFlag(FileAttributes.Hidden))
                    LocalFiles.Add(new SftpFileItem
                    {
                        Name = dir.Name,
                        FullPath = dir.FullName,
                        IsDirectory = true,
                        LastModified = dir.LastWriteTimeUtc
                    });
            }

            foreach (var file in dirInfo.GetFiles())
            {
                if (!file.Attributes.HasFlag(FileAttributes.Hidden))
                    LocalFiles.Add(new SftpFileItem
                    {
                        Name = file.Name,
                        FullPath = file.FullName,
                        Size = file.Length,
                        IsDirectory = false,
                        LastModified = file.LastWriteTimeUtc
                    });
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Local read error: {ex.Message}";
        }
    }

    public async Task RefreshRemoteFilesAsync()
    {
        if (!_sftp.IsConnected)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // RemoteFiles is replaced only after the listing succeeds, so on an error the previous
            // entries stay visible.
            var files = await _sftp.ListDirectoryAsync(RemoteCurrentPath);
            RemoteFiles.Clear();
            foreach (var f in files)
            {
                RemoteFiles.Add(f);
            }

            // The shown path is whatever the manager reports, not necessarily the string that was
            // passed in.
            RemoteCurrentPath = _sftp.CurrentRemoteDirectory;
            StatusMessage = $"{RemoteFiles.Count} remote items loaded.";
        }
        catch (Exception ex)
        {
            // The path goes back to the folder the list still shows, so uploads, new folders and
            // renames are not made in a folder that failed to open.
            RemoteCurrentPath = _sftp.CurrentRemoteDirectory;
            StatusMessage = $"Remote error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task NavigateRemoteAsync(string path)
    {
        // The path is set before listing. If the listing fails, RemoteCurrentPath returns to the
        // folder that RemoteFiles still shows.
        RemoteCurrentPath = path;
        await RefreshRemoteFilesAsync();
    }

    public async Task UploadFileAsync(SftpFileItem localFile)
    {
        if (localFile.IsDirectory)
        {
            return;
        }

        // TrimEnd leaves exactly one separator: "/" gives "/notes.txt", and "/home/me/" gives
        // "/home/me/notes.txt".
        var remoteDest = RemoteCurrentPath.TrimEnd('/') + "/" + localFile.Name;
        var job = new SftpTransferJob
        {
            LocalPath = localFile.FullPath,
            RemotePath = remoteDest,
            IsUpload = true,
            TotalBytes = localFile.Size,
            Status = TransferStatus.InProgress
        };

        // Newest jobs go to the top, and finished jobs stay in the queue with their final status.
        TransferQueue.Insert(0, job);

        var cts = new CancellationTokenSource();
        _transferCts[job.Id] = cts;

        // Each reported byte count is posted to the dispatcher queue, so TransferredBytes changes
        // on the dispatcher's thread. The TryEnqueue result is ignored, so a rejected update is
        // dropped.
        var progress = new Progress<long>(bytes =>
        {
            _dispatcher.TryEnqueue(() =>
            {
                job.TransferredBytes = bytes;
            });
        });

        try
        {
            await _sftp.UploadFileAsync(localFile.FullPath, remoteDest, progress, cts.Token);
            job.Status = TransferStatus.Completed;
            job.CompletedUtc = DateTime.UtcNow;
            await RefreshRemoteFilesAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation from CancelTransfer arrives as OperationCanceledException. It is caught
            // before the general handler so it is not recorded as a failure.
            job.Status = TransferStatus.Cancelled;
            job.CompletedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            job.Status = TransferStatus.Failed;
            job.ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on every outcome, so the entry is removed before its source is disposed and
            // CancelTransfer can no longer reach it.
            _transferCts.TryRemove(job.Id, out _);
            cts.Dispose();
        }
    }

    public async Task DownloadFileAsync(SftpFileItem remoteFile)
    {
        if (remoteFile.IsDirectory)
        {
            return;
        }

        // The download lands in the folder the local pane shows, under the remote file's name.
        var localDest = Path.Combine(LocalCurrentPath, remoteFile.Name);
        var job = new SftpTransferJob
        {
            LocalPath = localDest,
            RemotePath = remoteFile.FullPath,
            IsUpload = false,
            TotalBytes = remoteFile.Size,
            Status = TransferStatus.InProgress
        };

        TransferQueue.Insert(0, job);

        var cts = new CancellationTokenSource();
        _transferCts[job.Id] = cts;

        var progress = new Progress<long>(bytes =>
        {
            _dispatcher.TryEnqueue(() =>
            {
                job.TransferredBytes = bytes;
            });
        });

        try
        {
            await _sftp.DownloadFileAsync(remoteFile.FullPath, localDest, progress, cts.Token);
            job.Status = TransferStatus.Completed;
            job.CompletedUtc = DateTime.UtcNow;
            LoadLocalFiles(LocalCurrentPath);
        }
        catch (OperationCanceledException)
        {
            job.Status = TransferStatus.Cancelled;
            job.CompletedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            job.Status = TransferStatus.Failed;
            job.ErrorMessage = ex.Message;
        }
        finally
        {
            _transferCts.TryRemove(job.Id, out _);
            cts.Dispose();
        }
    }

    public void CancelTransfer(SftpTransferJob job)
    {
        // A finished or unknown job is ignored. Cancel signals the token handed to the manager,
        // and the transfer method then records the Cancelled status.
        if (_transferCts.TryGetValue(job.Id, out var cts))
        {
            cts.Cancel();
        }
    }

    public async Task CreateRemoteDirectoryAsync(string folderName)
    {
        // A blank name or a disconnected session returns without any status message.
        if (!_sftp.IsConnected || string.IsNullOrWhiteSpace(folderName))
        {
            return;
        }

        // The name is trimmed before joining, so "  logs " under "/srv" becomes "/srv/logs".
        var fullPath = RemoteCurrentPath.TrimEnd('/') + "/" + folderName.Trim();
        try
        {
            await _sftp.CreateDirectoryAsync(fullPath);
            StatusMessage = $"Created remote directory '{folderName.Trim()}'.";
            await RefreshRemoteFilesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Create folder error: {ex.Message}";
        }
    }

    public async Task DeleteRemoteItemAsync(SftpFileItem item)
    {
        if (!_sftp.IsConnected)
        {
            return;
        }

        try
        {
            if (item.IsDirectory)
            {
                await _sftp.DeleteDirectoryAsync(item.FullPath);
            }
            else
            {
                await _sftp.DeleteFileAsync(item.FullPath);
            }

            StatusMessage = $"Deleted remote item '{item.Name}'.";
            await RefreshRemoteFilesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete error: {ex.Message}";
        }
    }

    public async Task RenameRemoteItemAsync(SftpFileItem item, string newName)
    {
        if (!_sftp.IsConnected || string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        var trimmedName = newName.Trim();
        // A name that is unchanged after trimming does nothing and makes no call to the server.
        if (trimmedName == item.Name)
        {
            return;
        }

        // The new path is built in the folder the remote pane shows, not from item.FullPath. At
        // the root currentDir is empty and the prefix falls back to "/", so "b.txt" becomes
        // "/b.txt".
        var currentDir = RemoteCurrentPath.TrimEnd('/');
        var prefix = string.IsNullOrEmpty(currentDir) ? "/" : currentDir + "/";
        var newPath = prefix + trimmedName;

        try
        {
            await _sftp.RenameAsync(item.FullPath, newPath);
            StatusMessage = $"Renamed '{item.Name}' to '{trimmedName}'.";
            await RefreshRemoteFilesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Rename error: {ex.Message}";
        }
    }

    public async Task ChmodRemoteItemAsync(SftpFileItem item, string octalPermissions)
    {
        if (!_sftp.IsConnected || string.IsNullOrWhiteSpace(octalPermissions))
        {
            return;
        }

        // Base 8 parsing turns "755" into 7*64 + 5*8 + 5 = 493. A digit 8 or 9, or other text,
        // throws FormatException, which ends in the catch below.
        try
        {
            // Convert string like "755" to an integer value
            var permInt = Convert.ToInt32(octalPermissions.Trim(), 8);
            await _sftp.ChmodAsync(item.FullPath, permInt);
            StatusMessage = $"Updated permissions on '{item.Name}' to {octalPermissions.Trim()}.";
            await RefreshRemoteFilesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Chmod error: {ex.Message}";
        }
    }

    public async Task UploadLocalPathAsync(string localFilePath)
    {
        // Builds from a bare path the same item shape that LoadLocalFiles produces, then reuses
        // UploadFileAsync. A missing file or a disconnected session returns silently.
        if (!_sftp.IsConnected || !File.Exists(localFilePath))
        {
            return;
        }

        var fi = new FileInfo(localFilePath);
        var item = new SftpFileItem
        {
            Name = fi.Name,
            FullPath = fi.FullName,
            Size = fi.Length,
            IsDirectory = false,
            LastModified = fi.LastWriteTimeUtc
        };

        await UploadFileAsync(item);
    }

    public void Dispose()
    {
        // Only the manager is disposed here; each transfer disposes its own token source.
        _sftp.Dispose();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters call this with no
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? prop = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
