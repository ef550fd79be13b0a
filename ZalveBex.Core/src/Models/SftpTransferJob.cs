/*
 * Models one queued SFTP transfer whose progress, status and error text notify binding when they
 * change. Each setter also raises change events for the read-only properties computed from it, so
 * a bound row redraws its percentage and status text. ProgressPercentage and StatusDisplay are
 * computed on every read from the three stored values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalveBex.Core.Models;

public enum TransferStatus
{
    InProgress,
    Completed,
    Cancelled,
    Failed
}

/// <summary>
/// One upload or download in the SFTP panel's transfer queue. Progress and status raise change
/// notifications, so a bound row updates while the transfer runs.
/// </summary>
public class SftpTransferJob : INotifyPropertyChanged
{
    private long _transferredBytes;
    private TransferStatus _status = TransferStatus.InProgress;
    private string? _errorMessage;

    /// <summary>
    /// Fixed for the job's lifetime, unlike the other settable fields.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();
    public string LocalPath { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    public bool IsUpload { get; set; }
    public bool IsDownload => !IsUpload;
    public long TotalBytes { get; set; }
    public DateTime? CompletedUtc { get; set; }

    public long TransferredBytes
    {
        get => _transferredBytes;
        // ProgressPercentage and StatusDisplay are computed from this value, so they are raised
        // too or a bound row would keep the old percentage; every set raises, even with an
        // unchanged value.
        set { _transferredBytes = value; OnPropertyChanged(); OnPropertyChanged(nameof(ProgressPercentage)); OnPropertyChanged(nameof(StatusDisplay)); }
    }

    public TransferStatus Status
    {
        get => _status;
        // Completed forces 100 percent and only InProgress shows a percentage, so a status change
        // affects all three derived properties.
        set
        {
            _status = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsInProgress));
            OnPropertyChanged(nameof(StatusDisplay));
            OnPropertyChanged(nameof(ProgressPercentage));
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        // Only the Failed branch of StatusDisplay reads the message.
        set { _errorMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusDisplay)); }
    }

    public bool IsInProgress => Status == TransferStatus.InProgress;

    /// <summary>0 to 100; a completed job shows 100 even when its size was unknown.</summary>
    public double ProgressPercentage => Status == TransferStatus.Completed ? 100
        : TotalBytes <= 0 ? 0
        : Math.Min(100, TransferredBytes * 100.0 / TotalBytes);

    /// <summary>
    /// With 50 of 200 bytes the percentage is 25, shown as "25%"; Failed with message "disk full"
    /// shows "Failed: disk full".
    /// </summary>
    public string StatusDisplay => Status switch
    {
        TransferStatus.InProgress => $"{ProgressPercentage:0}%",
        TransferStatus.Completed => "Done",
        TransferStatus.Cancelled => "Cancelled",
        _ => string.IsNullOrEmpty(ErrorMessage) ? "Failed" : $"Failed: {ErrorMessage}"
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
