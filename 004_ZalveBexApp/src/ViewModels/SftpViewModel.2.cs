using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using ZalveBex.Core.Models;
using ZalveBex.SFTP;

namespace ZalveBex.App.ViewModels;

/// <summary>Dual-pane SFTP browser.</summary>
public class SftpViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly SftpManager _sftp = new();
    private readonly DispatcherQueue _dispatcher;

    private string _localCurrentPath;
    private string _remoteCurrentPath = "/";
    private bool _isLoading;
    private string _statusMessage = "Ready";

    public ObservableCollection<SftpFileItem> LocalFiles { get; } = new();
    public ObservableCollection<SftpFileItem> RemoteFiles { get; } = new();
    public ObservableCollection<SftpTransferJob> TransferQueue { get; } = new();

    public string LocalCurrentPath
    {
        get => _localCurrentPath;
        set { _localCurrentPath = value; OnPropertyChanged(); }
    }

    public string RemoteCurrentPath
    {
        get => _remoteCurrentPath;
        set { _remoteCurrentPath = value; OnPropertyChanged(); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(); }
    }

    public bool IsConnected => _sftp.IsConnected;

    /// <summary>
    /// Must be constructed on the UI thread, because the dispatcher captured here posts transfer
    /// progress back to it.
    /// </summary>
    public SftpViewModel()
    {
        _dispatcher = DispatcherQueue.GetForCurrentThread();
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
            OnPropertyChanged(nameof(IsConnected));
            StatusMessage = "SFTP Connected";
            await RefreshRemoteFilesAsync();
        }
        catch (Exception ex)
        {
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
            // A missing path returns without touching the current listing or LocalCurrentPath.
            if (!Directory.Exists(path)) return;

            LocalFiles.Clear();
            LocalCurrentPath = path;

            // Hidden directories and files are skipped, and directories are listed before files.
            // An exception part-way keeps the entries already added and is reported in
            // StatusMessage.
            var dirInfo = new DirectoryInfo(path);

            // Directories first
            var dirs = dirInfo.GetDirectories();
            foreach (var d in dirs)
            {
                if (d.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                LocalFiles.Add(new SftpFileItem
                {
                    Name = d.Name,
                    FullPath = d.FullName,
                    IsDirectory = true,
                    LastModified = d.LastWriteTimeUtc
                });
            }

            // Files
            var files = dirInfo.GetFiles();
            foreach (var f in files)
            {
                if (f.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                LocalFiles.Add(new SftpFileItem
                {
                    Name = f.Name,
                    FullPath = f.FullName,
                    Size = f.Length,
                    IsDirectory = false,
                    LastModified = f.LastWriteTimeUtc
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
        if (!_sftp.IsConnected) return;

        IsLoading = true;
        try
        {
            // The listing is awaited before Clear, so the previous items stay visible during the
            // request and after a failure.
            var items = await _sftp.ListDirectoryAsync(RemoteCurrentPath);
            RemoteFiles.Clear();
            foreach (var item in items) RemoteFiles.Add(item);
            // The displayed path is taken from the manager after listing, so it may differ from
            // the string that was requested.
            RemoteCurrentPath = _sftp.CurrentRemoteDirectory;
            StatusMessage = $"{RemoteFiles.Count} remote items loaded.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Remote error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task NavigateRemoteAsync(string path)
    {
        RemoteCurrentPath = path;
        await RefreshRemoteFilesAsync();
    }

    public async Task UploadFileAsync(SftpFileItem localFile)
    {
        if (localFile.IsDirectory) return;

        // TrimEnd avoids a double slash: "/home/u/" and "/home/u" both give "/home/u/a.txt", and
        // the root "/" gives "/a.txt".
        var remotePath = RemoteCurrentPath.TrimEnd('/') + "/" + localFile.Name;

        var job = new SftpTransferJob
        {
            LocalPath = localFile.FullPath,
            RemotePath = remotePath,
            IsUpload = true,
            TotalBytes = localFile.Size,
            Status = TransferStatus.Running
        };

        // The newest job goes to the top of the queue.
        TransferQueue.Insert(0, job);

        var progress = new Progress<long>(bytes =>
        {
            // Byte counts are posted through the captured dispatcher so job updates happen on the
            // UI thread.
            _dispatcher.TryEnqueue(() => job.TransferredBytes = bytes);
        });

        // Failures are recorded on the job and not rethrown. The remote list is reloaded only on
        // success.
        try
        {
            await _sftp.UploadFileAsync(localFile.FullPath, remotePath, progress);
            job.Status = TransferStatus.Completed;
            job.CompletedUtc = DateTime.UtcNow;
            await RefreshRemoteFilesAsync();
        }
        catch (Exception ex)
        {
            job.Status = TransferStatus.Failed;
            job.ErrorMessage = ex.Message;
        }
    }

    public async Task DownloadFileAsync(SftpFileItem remoteFile)
    {
        if (remoteFile.IsDirectory) return;

        var localPath = Path.Combine(LocalCurrentPath, remoteFile.Name);

        var job = new SftpTransferJob
        {
            LocalPath = localPath,
            RemotePath = remoteFile.FullPath,
            IsUpload = false,
            TotalBytes = remoteFile.Size,
            Status = TransferStatus.Running
        };

        TransferQueue.Insert(0, job);

        var progress = new Progress<long>(bytes =>
        {
            _dispatcher.TryEnqueue(() => job.TransferredBytes = bytes);
        });

        try
        {
            await _sftp.DownloadFileAsync(remoteFile.FullPath, localPath, progress);
            job.Status = TransferStatus.Completed;
            job.CompletedUtc = DateTime.UtcNow;
            // The local listing is reloaded after success so the downloaded file appears.
            LoadLocalFiles(LocalCurrentPath);
        }
        catch (Exception ex)
        {
            job.Status = TransferStatus.Failed;
            job.ErrorMessage = ex.Message;
        }
    }

    public async Task CreateRemoteDirectoryAsync(string folderName)
    {
        // Nothing happens when disconnected or when the name is blank. Surrounding whitespace is
        // trimmed from the name.
        if (!_sftp.IsConnected || string.IsNullOrWhiteSpace(folderName)) return;
        var newPath = RemoteCurrentPath.TrimEnd('/') + "/" + folderName.Trim();
        try
        {
            await _sftp.CreateDirectoryAsync(newPath);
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
        if (!_sftp.IsConnected) return;
        try
        {
            // Directories and files need different remote calls, and the item's IsDirectory flag
            // from the listing decides which one is used.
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

    /// <summary>
    /// Disposes the SFTP manager owned by this view model.
    /// </summary>
    public void Dispose() => _sftp.Dispose();

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
