/*
 * Tests for building ssh arguments and for OpenSshSession against the fixture's sshd. The builder
 * tests check argument order, values taken from config or settings, rejection of bad parts and
 * Windows command-line quoting. The session tests run /usr/bin/ssh with a per-test known_hosts
 * file. They check the status sequence and output of a shell echo, and that a changed host key
 * raises a mismatch challenge. They also check that a failed start ends in Failed, that Dispose
 * does not block on its own posting context, and that Dispose after a remote exit releases the ssh
 * process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using ZalveBex.Core.Events;
using ZalveBex.Core.Models;
using ZalveBex.SSH;

namespace ZalveBex.Tests;

public class SshArgumentBuilderTests
{
    /// <summary>
    /// The expected order is port, user, key, keepalive options, timeout, host key options, jump,
    /// enabled forwards, then the host last.
    /// </summary>
    [Fact]
    public void BuildsPortUserKeyJumpForwardsAndKeepAlive()
    {
        var config = new SshSessionConfig
        {
            Host = "db.example.org", Port = 2222, Username = "alice", PrivateKeyPath = "/keys/id ed25519",
            ProxyJump = "bastion", KeepaliveIntervalSeconds = 20,
            PortForwards =
            {
                new PortForwardRule { SourcePort = 8080, DestinationHost = "db", DestinationPort = 5432 },
                new PortForwardRule { Type = PortForwardType.Dynamic, SourcePort = 1080 },
                new PortForwardRule { SourcePort = 9, DestinationPort = 9, IsEnabled = false }
            }
        };
        // The config's keepalive of 20 wins over the settings default, while its zero timeout
        // yields the settings value of 7.
        var settings = new AppSettings { DefaultTimeoutSeconds = 7, HostKeyPolicy = HostKeyVerificationPolicy.AcceptNew, KnownHostsPath = "/tmp/kh" };

        var args = SshArgumentBuilder.BuildArguments(config, settings);

        // The disabled rule on port 9 is absent, the dynamic rule has no destination, and each
        // flag and value are separate elements.
        Assert.Equal(new[]
        {
            "-p", "2222", "-l", "alice", "-i", "/keys/id ed25519",
            "-o", "ServerAliveInterval=20", "-o", "ServerAliveCountMax=3", "-o", "ConnectTimeout=7",
            "-o", "StrictHostKeyChecking=accept-new", "-o", "UserKnownHostsFile=\"/tmp/kh\"",
            "-J", "bastion", "-L", "127.0.0.1:8080:db:5432", "-D", "127.0.0.1:1080", "db.example.org"
        }, args);
        // The key path holds a space, so the joined command line quotes it.
        Assert.StartsWith("-p 2222 -l alice -i \"/keys/id ed25519\" ", SshArgumentBuilder.ToCommandLineString(args));
    }

    [Fact]
    public void DefaultsComeFromSettingsOrBuiltInValues()
    {
        var config = new SshSessionConfig { Host = "10.0.0.5" };
        // Without settings the policy is ask.
        Assert.Contains("StrictHostKeyChecking=ask", SshArgumentBuilder.BuildArguments(config));
        // The config's keepalive is 0, so the settings value 5 is used; Strict maps to yes.
        var args = SshArgumentBuilder.BuildArguments(config, new AppSettings { DefaultKeepaliveIntervalSeconds = 5, HostKeyPolicy = HostKeyVerificationPolicy.Strict });
        Assert.Contains("ServerAliveInterval=5", args);
        Assert.Contains("StrictHostKeyChecking=yes", args);
    }

    /// <summary>
    /// Rejected: a space in the host, a two-part IPv4, port 0, a user name starting with "-", and a
    /// ';' in the jump host.
    /// </summary>
    [Theory]
    [InlineData("bad host", 22, null, null)]
    [InlineData("10.1", 22, null, null)]
    [InlineData("host", 0, null, null)]
    [InlineData("host", 22, "-oProxyCommand=x", null)]
    [InlineData("host", 22, null, "jump;rm -rf /")]
    public void InvalidPartsThrowBeforeAnyArgument(string host, int port, string? user, string? jump)
    {
        var config = new SshSessionConfig { Host = host, Port = port, Username = user ?? "", ProxyJump = jump };
        Assert.Throws<ArgumentException>(() => SshArgumentBuilder.BuildArguments(config));
    }

    [Fact]
    public void QuotingFollowsWindowsArgvRules()
    {
        // A trailing backslash before the closing quote is doubled, and in x\"y the backslash is
        // doubled and the quote escaped as \".
        Assert.Equal("a \"C:\\My Dir\\\\\" \"x\\\\\\\"y\"", SshArgumentBuilder.ToCommandLineString(new() { "a", "C:\\My Dir\\", "x\\\"y" }));
    }
}

[Collection("sshd")]
public class OpenSshSessionTests
{
    private readonly SshServerFixture _server;

    public OpenSshSessionTests(SshServerFixture server) => _server = server;

    /// <summary>
    /// Each test passes its own known_hosts path, so host key state is not shared between tests.
    /// </summary>
    private OpenSshSession NewSession(HostKeyVerificationPolicy policy, string knownHosts) =>
        new(new SshSessionConfig { Host = "127.0.0.1", Port = _server.Port, Username = _server.UserName, PrivateKeyPath = _server.UserKeyPath },
            new AppSettings { OpenSshBinaryPath = "/usr/bin/ssh", HostKeyPolicy = policy, KnownHostsPath = knownHosts });

    [Fact]
    public async Task ConnectsRunsEchoAndDisconnects()
    {
        // AcceptNew with an empty known_hosts file lets the first connection record the key
        // without a prompt.
        using var session = NewSession(HostKeyVerificationPolicy.AcceptNew, Path.Combine(_server.Dir, "known_hosts_echo"));
        // Events may fire on other threads, hence the concurrent queue and the lock on output.
        var states = new ConcurrentQueue<ConnectionStatus>();
        var output = new StringBuilder();
        session.StateChanged += (_, e) => states.Enqueue(e.NewStatus);
        session.OutputReceived += (_, e) => { lock (output) output.Append(Encoding.UTF8.GetString(e.Data)); };

        await session.ConnectAsync();
        // The remote shell expands $((6*7)) to 42, so "zalvebex-42" appears only as command
        // output, not as echoed input.
        await session.SendInputAsync("echo zalvebex-$((6*7))\n");
        await WaitFor(() => { lock (output) return output.ToString().Contains("zalvebex-42"); });
        Assert.Contains("zalvebex-42", session.Buffer.GetAllVisibleText());

        await session.DisconnectAsync();
        // Exactly these three states in this order, with none in between.
        Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Connected, ConnectionStatus.Disconnected }, states);
        Assert.Equal(ConnectionStatus.Disconnected, session.Status);
    }

    [Fact]
    public async Task ChangedHostKeyRaisesMismatchChallenge()
    {
        string other = Path.Combine(_server.Dir, "other_key");
        SshServerFixture.Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {other}");
        string knownHosts = Path.Combine(_server.Dir, "known_hosts_changed");
        // A different key recorded for the [host]:port form used for non-standard ports makes the
        // server's real key a mismatch.
        File.WriteAllText(knownHosts, $"[127.0.0.1]:{_server.Port} {File.ReadAllText(other + ".pub")}");
        // ssh-keygen -l prints size, fingerprint, comment and type; the second field is the SHA256
        // fingerprint.
        string expected = SshServerFixture.Run("ssh-keygen", $"-l -f {_server.HostKeyPath}.pub").Split(' ')[1];

        using var session = NewSession(HostKeyVerificationPolicy.Strict, knownHosts);
        HostKeyChallengeEventArgs? challenge = null;
        session.HostKeyChallengeReceived += (_, e) => challenge = e;
        // ConnectAsync completes without throwing; the mismatch arrives later through the event.
        await session.ConnectAsync();
        await WaitFor(() => challenge != null);

        Assert.True(challenge!.IsKeyMismatch);
        Assert.Equal(expected, challenge.FingerprintSha256);
        Assert.Equal(("127.0.0.1", _server.Port), (challenge.Host, challenge.Port));
    }

    [Fact]
    public async Task AFailedStartReportsFailed()
    {
        using var session = new OpenSshSession(new SshSessionConfig { Host = "bad host" }, new AppSettings());
        // "bad host" fails validation, the exception reaches the caller, and the status is left at
        // Failed.
        await Assert.ThrowsAsync<ArgumentException>(() => session.ConnectAsync());
        Assert.Equal(ConnectionStatus.Failed, session.Status);
    }

    [Fact]
    public async Task DisposeOnAThreadThatRunsPostsOnlyWhenFreeReturns()
    {
        var session = NewSession(HostKeyVerificationPolicy.AcceptNew, Path.Combine(_server.Dir, "known_hosts_dispose"));
        await session.ConnectAsync();
        Assert.Equal(ConnectionStatus.Connected, session.Status);

        // Like a UI dispatcher: posted work runs only after the thread's current work ends.
        var thread = new Thread(() =>
        {
            // This context only queues posts; they run after Dispose returns, so a Dispose that
            // waited on its own posted work would never finish.
            var context = new QueueingContext();
            SynchronizationContext.SetSynchronizationContext(context);
            session.Dispose();
            while (context.Posted.TryDequeue(out var post)) post.Callback(post.State);
        });
        thread.Start();
        // The ten-second join turns such a hang into a failure.
        Assert.True(thread.Join(TimeSpan.FromSeconds(10)), "Dispose waited on its own thread");
    }

    [Fact]
    public async Task DisposeAfterARemoteCloseReleasesTheProcess()
    {
        var session = NewSession(HostKeyVerificationPolicy.AcceptNew, Path.Combine(_server.Dir, "known_hosts_exit"));
        await session.ConnectAsync();
        // Reads the private process field by reflection so its release can be checked after
        // Dispose.
        var process = (Process)typeof(OpenSshSession).GetField("_pipeProcess", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(session)!;
        // exit ends the remote shell, which should move the session to Disconnected on its own.
        await session.SendInputAsync("exit\n");
        await WaitFor(() => session.Status == ConnectionStatus.Disconnected);

        session.Dispose();
        // Process.Id throws InvalidOperationException once the process object has been released.
        Assert.Throws<InvalidOperationException>(() => process.Id);
    }

    private sealed class QueueingContext : SynchronizationContext
    {
        public readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> Posted = new();
        /// <summary>
        /// Only Post is overridden; Send keeps the base behaviour of running the callback inline.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue((d, state));
    }

    internal static async Task WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms up to 200 times, about 20 seconds, then checks once more so a timeout
        // fails clearly.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition(), "timed out");
    }
}
