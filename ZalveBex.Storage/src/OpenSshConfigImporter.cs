/*
 * Turns config text of the ssh_config kind into session configs. Each "Host" line starts a new
 * config whose name and host are both its value. Later keywords change that config until the next
 * Host line or the end of the text, and at either point the config is added. Keywords before the
 * first Host line are ignored.
 */
using System;
using System.Collections.Generic;
using ZalveBex.Core.Models;

namespace ZalveBex.Storage;

public static class OpenSshConfigImporter
{
    public static List<SshSessionConfig> ImportFromConfig(string configContent)
    {
        var results = new List<SshSessionConfig>();
        var lines = configContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        SshSessionConfig? current = null;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#"))
                continue;

            // Splits only at the first run of spaces or tabs, so "Port 2222" gives ["Port",
            // "2222"]; a bare keyword or the "Port=2222" form gives one part and is skipped.
            var parts = trimmed.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;

            var keyword = parts[0].Trim();
            var value = parts[1].Trim();

            // The value is kept as it stands, so "Host a b" names a session "a b" and a pattern
            // such as "*" also becomes a session.
            if (keyword.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                if (current != null && !string.IsNullOrEmpty(current.Host))
                    results.Add(current);

                current = new SshSessionConfig
                {
                    Name = value,
                    Host = value,
                    FolderId = "Imported (OpenSSH)"
                };
            }
            else if (current != null)
            {
                if (keyword.Equals("HostName", StringComparison.OrdinalIgnoreCase))
                    current.Host = value;
                else if (keyword.Equals("Port", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var port))
                    current.Port = port;
                else if (keyword.Equals("User", StringComparison.OrdinalIgnoreCase))
                    current.Username = value;
                else if (keyword.Equals("IdentityFile", StringComparison.OrdinalIgnoreCase))
                {
                    // Setting a key path switches to key authentication; if IdentityFile appears
                    // more than once, the last one wins.
                    current.PrivateKeyPath = value;
                    current.AuthenticationMethod = AuthMethod.PrivateKeyOrCertificate;
                }
                else if (keyword.Equals("ProxyJump", StringComparison.OrdinalIgnoreCase))
                    current.ProxyJump = value;
            }
        }

        // Adds the last Host block, which no following Host line flushed.
        if (current != null && !string.IsNullOrEmpty(current.Host))
            results.Add(current);

        return results;
    }
}
