/*
 * Unit tests for host validation, transfer job progress and notifications, and file size
 * formatting, all without a server.
 */
using ZalveBex.Core.Models;
using ZalveBex.Core.Validation;

namespace ZalveBex.Tests;

// Logic the WinUI app rests on that runs without WinUI.
public class AppLogicTests
{
    /// <summary>
    /// "10.1" parses as an address but has two parts, and "-oProxyCommand=x" matches neither an
    /// address nor a host name.
    /// </summary>
    [Theory]
    [InlineData("example.com", true)]
    [InlineData("192.168.1.50", true)]
    [InlineData("[::1]", true)]
    [InlineData("10.1", false)]
    [InlineData("-oProxyCommand=x", false)]
    [InlineData("", false)]
    public void HostValidator_AcceptsHostsAndRejectsOptionsAndPartialAddresses(string host, bool valid)
    {
        Assert.Equal(valid, HostValidator.IsValidHost(host));
    }

    [Fact]
    public void TransferJob_ReportsProgressAndFinalStatus()
    {
        // With 200 bytes total, 50 transferred is 25 percent.
        var job = new SftpTransferJob { TotalBytes = 200, IsUpload = true };
        var changed = new List<string?>();
        job.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        job.TransferredBytes = 50;
        Assert.Equal(25, job.ProgressPercentage);
        Assert.Equal("25%", job.StatusDisplay);
        Assert.Contains(nameof(SftpTransferJob.ProgressPercentage), changed);
        Assert.True(job.IsInProgress);

        // Failed with a message shows both, and IsInProgress turns false.
        job.Status = TransferStatus.Failed;
        job.ErrorMessage = "disk full";
        Assert.False(job.IsInProgress);
        Assert.Equal("Failed: disk full", job.StatusDisplay);

        // TotalBytes is 0 here, yet Completed still reports 100.
        var unknownSize = new SftpTransferJob { Status = TransferStatus.Completed };
        Assert.Equal(100, unknownSize.ProgressPercentage);
    }

    /// <summary>
    /// 1536 / 1024 = 1.5 gives "1.5 KB"; a directory is blank whatever its size.
    /// </summary>
    [Theory]
    [InlineData(false, 512, "512 B")]
    [InlineData(false, 1536, "1.5 KB")]
    [InlineData(true, 4096, "")]
    public void SftpFileItem_FormatsSizeForTheFileList(bool isDirectory, long size, string expected)
    {
        Assert.Equal(expected, new SftpFileItem { IsDirectory = isDirectory, Size = size }.FormattedSize);
    }
}
