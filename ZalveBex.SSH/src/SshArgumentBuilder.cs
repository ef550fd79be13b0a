/*
 * Turns a session configuration and app settings into an ssh argument list and a single Windows
 * command-line string. BuildArguments validates host, port, username and paths first, throwing
 * ArgumentException at the first bad value, then adds options in a fixed order with the
 * destination host last. ToCommandLineString quotes and escapes that list so it can follow the
 * executable path when the process is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalveBex.Core.Models;
using ZalveBex.Core.Validation;

namespace ZalveBex.SSH;

/// <summary>
/// Compiles custom application models into valid native OpenSSH shell command arguments.
/// Enforces client verification security, allocates local/remote port forwarding, and escapes paths.
/// </summary>
public static class SshArgumentBuilder
{
    /// <summary>
    /// Compiles a full list of active arguments to launch the native OpenSSH binary executable.
    /// </summary>
    public static List<string> BuildArguments(SshSessionConfig config, AppSettings? settings = null)
    {
        var args = new List<string>();

        // Host and port are checked before anything is added, and each later check throws before
        // its own option is added.
        if (!HostValidator.IsValidHost(config.Host))
        {
            throw new ArgumentException($"Invalid host format: {config.Host}");
        }

        if (!HostValidator.IsValidPort(config.Port))
        {
            throw new ArgumentException($"Invalid port number: {config.Port}");
        }

        // Port
        args.Add("-p");
        args.Add(config.Port.ToString());

        // Username override
        if (!string.IsNullOrWhiteSpace(config.Username))
        {
            // The untrimmed name is validated, but the trimmed one is passed to ssh.
            if (!HostValidator.IsValidUsername(config.Username))
            {
                throw new ArgumentException($"Invalid username format: {config.Username}");
            }
            args.Add("-l");
            args.Add(config.Username.Trim());
        }

        // Private key identity
        if (!string.IsNullOrWhiteSpace(config.PrivateKeyPath))
        {
            if (ArgSanitizer.ContainsShellMetacharacters(config.PrivateKeyPath))
            {
                throw new ArgumentException("Private key path contains illegal characters.");
            }
            args.Add("-i");
            args.Add(config.PrivateKeyPath.Trim());
        }

        // Keepalive settings
        int keepalive = config.KeepaliveIntervalSeconds > 0 ? config.KeepaliveIntervalSeconds : settings?.DefaultKeepaliveIntervalSeconds ?? 15;
        // Each value takes the session setting when above zero, then the app default, then a fixed
        // fallback; a session keepalive of 0 with no settings gives 15, and its timeout gives 30.
        int timeout = config.TimeoutSeconds > 0 ? config.TimeoutSeconds : settings?.DefaultTimeoutSeconds ?? 30;

        args.Add("-o");
        args.Add($"ServerAliveInterval={keepalive}");
        args.Add("-o");
        // With three unanswered keepalives allowed, ssh drops a dead link after about three
        // intervals, for example 45 seconds at an interval of 15.
        args.Add("ServerAliveCountMax=3");
        args.Add("-o");
        args.Add($"ConnectTimeout={timeout}");

        // Host key checking behaviors
        var policy = settings?.HostKeyPolicy ?? HostKeyVerificationPolicy.AskUser;
        // Any policy other than Strict or AcceptNew, including AskUser, maps to ask, which makes
        // ssh print the prompt OpenSshSession scans for.
        string strictness = policy switch
        {
            HostKeyVerificationPolicy.Strict => "yes",
            HostKeyVerificationPolicy.AcceptNew => "accept-new",
            _ => "ask"
        };
        args.Add("-o");
        args.Add($"StrictHostKeyChecking={strictness}");

        if (!string.IsNullOrWhiteSpace(settings?.KnownHostsPath))
        {
            var khPath = settings.KnownHostsPath;
            args.Add("-o");
            // The path is wrapped in double quotes inside one argument; ToCommandLineString then
            // escapes them, so the path C:\a b is written as "UserKnownHostsFile=\"C:\a b\"".
            args.Add($"UserKnownHostsFile=\"{khPath}\"");
        }

        // Jump Host (ProxyJump)
        if (!string.IsNullOrWhiteSpace(config.ProxyJump))
        {
            if (ArgSanitizer.ContainsShellMetacharacters(config.ProxyJump))
            {
                throw new ArgumentException("ProxyJump parameter contains illegal characters.");
            }
            args.Add("-J");
            args.Add(config.ProxyJump.Trim());
        }

        // Tunneling / Port Forwards
        if (config.PortForwards != null)
        {
            foreach (var pf in config.PortForwards.Where(r => r.IsEnabled))
            {
                var tunnelArg = pf.ToSshArgument();
                if (!string.IsNullOrEmpty(tunnelArg))
                {
                    // OpenSSH treats "-L local:remote" as "-L", "local:remote" separated args
                    var parts = tunnelArg.Split(' ', 2);
                    // An empty forward string or one without a space is skipped; "-L
                    // 8080:localhost:80" becomes the two arguments "-L" and "8080:localhost:80".
                    if (parts.Length == 2)
                    {
                        args.Add(parts[0]);
                        args.Add(parts[1]);
                    }
                }
            }
        }

        // Destination host
        args.Add(config.Host.Trim());

        // The destination host was added last, since ssh reads anything after it as a remote
        // command.
        return args;
    }

    /// <summary>
    /// Converts a compiled argument list back into a readable shell string for execution.
    /// </summary>
    public static string ToCommandLineString(List<string> arguments)
    {
        var sb = new StringBuilder();
        foreach (var arg in arguments)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }
            // Only arguments with a space, tab or double quote are quoted; others, including paths
            // with backslashes, are copied unchanged.
            if (arg.Contains(' ') || arg.Contains('\t') || arg.Contains('"'))
            {
                sb.Append('"');
                // Backslashes are counted rather than copied, because how many get written depends
                // on the character after them.
                int backslashes = 0;
                foreach (char c in arg)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }
                    // Before a quote the run is doubled plus one so the quote stays literal;
                    // before any other character it is written as is, so a\"b becomes a\\\"b.
                    sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                    sb.Append(c);
                    backslashes = 0;
                }
                // Trailing backslashes are doubled so the closing quote is not escaped: the
                // argument a b\ is written as "a b\\".
                sb.Append('\\', backslashes * 2).Append('"');
            }
            else
            {
                sb.Append(arg);
            }
        }
        return sb.ToString();
    }
}
