/*
 * Integration tests for SftpManager against the sshd that the shared fixture starts on loopback.
 * One test runs a full key-login cycle of create, upload, rename, chmod, list, download and
 * delete, checking bytes and listing fields. Another tests password login and rejection, run only
 * when the fixture made a password user. A third checks the exceptions for no connection, missing
 * paths, ".." paths and a missing local file. Remote paths live under the fixture's temp
 * directory, so the test also checks results on the local filesystem.
 */
using Renci.SshNet.Common;
using ZalveBex.Core.Models;
using ZalveBex.SFTP;

namespace ZalveBex.Tests;

/// <summary>
/// Puts this class in the "sshd" collection, sharing one server fixture; xUnit runs tests in one
/// collection one after another.
/// </summary>
[Collection("sshd")]
public class SftpManagerTests
{
    private readonly SshServerFixture _server;

    public SftpManagerTests(SshServerFixture server) => _server = server;

    /// <summary>
    /// PrivateKey is an alias of PrivateKeyOrCertificate; the key is the fixture's user key listed
    /// in its authorized_keys.
    /// </summary>
    private SshSessionConfig KeyConfig() => new()
    {
        Host = "127.0.0.1", Port = _server.Port, Username = _server.UserName,
        AuthenticationMethod = AuthMethod.PrivateKey, PrivateKeyPath = _server.UserKeyPath
    };

    [Fact]
    public async Task KeyLoginDoesEveryFileOperation()
    {
        using var sftp = new SftpManager();
        await sftp.ConnectAsync(KeyConfig());
        Assert.True(sftp.IsConnected);

        string remote = $"{_server.Dir}/remote";
        await sftp.CreateDirectoryAsync(remote);
        string local = Path.Combine(_server.Dir, "upload.bin");
        // 100,000 bytes cycling through 0 to 255, so a truncated or reordered copy would not
        // compare equal.
        File.WriteAllBytes(local, Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray());
        var reported = new List<long>();
        // A synchronous IProgress records each report as it happens; Progress<T> would post
        // reports elsewhere, so the list could be incomplete at the asserts.
        await sftp.UploadFileAsync(local, $"{remote}/a.bin", new SyncProgress(reported.Add));
        // The last report is the full size and there is more than one, so progress came in steps.
        Assert.Equal(100_000, reported[^1]);
        Assert.True(reported.Count > 1);

        await sftp.RenameAsync($"{remote}/a.bin", $"{remote}/b.bin");
        await sftp.ChmodAsync($"{remote}/b.bin", Convert.ToInt32("640", 8));
        var item = Assert.Single(await sftp.ListDirectoryAsync(remote));
        // The permission string has the type character first, then owner, group and other bits.
        Assert.Equal(("b.bin", 100_000L, "-rw-r-----"), (item.Name, item.Size, item.Permissions));
        Assert.Equal(remote, sftp.CurrentRemoteDirectory);

        // The "down" folder is not created here, so the download has to create missing local
        // folders for the test to pass.
        string downloaded = Path.Combine(_server.Dir, "down", "b.bin");
        await sftp.DownloadFileAsync($"{remote}/b.bin", downloaded);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(downloaded));

        await sftp.DeleteFileAsync($"{remote}/b.bin");
        await sftp.DeleteDirectoryAsync(remote);
        // The server is local, so the remote path is checked on this machine's filesystem.
        Assert.False(Directory.Exists(remote));
        await sftp.DisconnectAsync();
        Assert.False(sftp.IsConnected);
    }

    [Fact]
    public async Task PasswordLoginListsHome()
    {
        // A password user can only be made when the tests run as root, as in CI.
        if (_server.Password == null) return;
        using var sftp = new SftpManager();
        // The password is passed apart from the config.
        await sftp.ConnectAsync(new SshSessionConfig { Host = "127.0.0.1", Port = _server.Port, Username = SshServerFixture.PasswordUser }, _server.Password);
        Assert.Equal($"/home/{SshServerFixture.PasswordUser}", sftp.CurrentRemoteDirectory);
        await sftp.ListDirectoryAsync(sftp.CurrentRemoteDirectory);
        // A wrong password surfaces as SSH.NET's SshAuthenticationException.
        await Assert.ThrowsAsync<SshAuthenticationException>(() =>
            sftp.ConnectAsync(new SshSessionConfig { Host = "127.0.0.1", Port = _server.Port, Username = SshServerFixture.PasswordUser }, "wrong"));
    }

    [Fact]
    public async Task MissingAndUnsafePathsAndNoConnectionFail()
    {
        using var sftp = new SftpManager();
        // Before ConnectAsync a listing throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sftp.ListDirectoryAsync("/"));
        await sftp.ConnectAsync(KeyConfig());
        await Assert.ThrowsAsync<SftpPathNotFoundException>(() => sftp.ListDirectoryAsync($"{_server.Dir}/missing"));
        // A path with a ".." segment is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => sftp.ListDirectoryAsync($"{_server.Dir}/../etc"));
        // A missing local source file gives FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => sftp.UploadFileAsync($"{_server.Dir}/none", $"{_server.Dir}/x"));
    }

    /// <summary>
    /// Calls the given action inline, on the reporting thread.
    /// </summary>
    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
