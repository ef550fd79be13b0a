/*
 * Starts a private OpenSSH server on loopback for the test collections and removes it afterwards.
 * The constructor makes host and user keys in a temp directory, authorizes the user key, picks a
 * free port, and as root also makes a password user. It then writes an sshd config and polls the
 * port until sshd accepts a connection. Run is the shared helper for external commands, also used
 * by the SSH tests. Dispose kills sshd and deletes the directory with its keys.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ZalveBex.Tests;

/// <summary>
/// An unprivileged OpenSSH server on 127.0.0.1 with host and user keys made for this run. When the
/// tests run as root it also makes a password user for the password login.
/// </summary>
public sealed class SshServerFixture : IDisposable
{
    /// <summary>
    /// A fixed name, so a later run finds the account and only resets its password.
    /// </summary>
    public const string PasswordUser = "zalvebextest";
    private readonly Process _sshd;

    /// <summary>
    /// A new uniquely named temp directory for each fixture instance.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("zalvebex-sshd").FullName;
    public int Port { get; }
    public string UserName { get; } = Environment.UserName;
    public string UserKeyPath => Path.Combine(Dir, "user_key");
    public string HostKeyPath => Path.Combine(Dir, "host_key");
    public string? Password { get; }

    public SshServerFixture()
    {
        // An empty passphrase lets keys load without a prompt.
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {HostKeyPath}");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {UserKeyPath}");
        // The config below points AuthorizedKeysFile at this copy.
        File.Copy(UserKeyPath + ".pub", Path.Combine(Dir, "authorized_keys"));

        // Binding port 0 makes the OS choose a free port, which is read and released for sshd.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        if (Environment.UserName == "root")
        {
            // Privilege separation directory that sshd needs when started as root.
            Directory.CreateDirectory("/run/sshd");
            // 12 random bytes give a 24-character hex password.
            Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
            // useradd runs only when id fails, and chpasswd sets the password on every run.
            Run("sh", $"-c \"id {PasswordUser} >/dev/null 2>&1 || useradd -m -s /bin/sh {PasswordUser}; echo {PasswordUser}:{Password} | chpasswd\"");
        }

        string config = Path.Combine(Dir, "sshd_config");
        // StrictModes no lets sshd read keys from the temp directory; internal-sftp serves SFTP
        // inside sshd.
        File.WriteAllLines(config, new[]
        {
            $"Port {Port}", "ListenAddress 127.0.0.1", $"HostKey {HostKeyPath}",
            $"PidFile {Dir}/sshd.pid", $"AuthorizedKeysFile {Dir}/authorized_keys",
            "UsePAM no", "StrictModes no", "PasswordAuthentication yes", "PermitRootLogin yes",
            "Subsystem sftp internal-sftp", "LogLevel ERROR"
        });
        // -D keeps sshd in the foreground and -e logs to stderr, which is redirected for the error
        // below.
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {config}") { RedirectStandardError = true })!;

        // Up to 100 attempts at 100 ms, about ten seconds.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException)
            {
                // A dead sshd stops the wait early.
                if (_sshd.HasExited) break;
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("sshd did not start: " + _sshd.StandardError.ReadToEnd());
    }

    /// <summary>
    /// Standard output is read before WaitForExit so a full pipe cannot block the child; stderr is
    /// read only after a failure.
    /// </summary>
    public static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args}: {p.StandardError.ReadToEnd()}");
        return output;
    }

    public void Dispose()
    {
        // Kill(true) ends sshd and any child processes before the directory is removed.
        _sshd.Kill(true);
        _sshd.Dispose();
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// Binds the "sshd" name to one shared SshServerFixture instance.
/// </summary>
[CollectionDefinition("sshd")]
public class SshServerCollection : ICollectionFixture<SshServerFixture> { }
