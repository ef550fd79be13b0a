/*
 * Turns INI-style text into session configs, one for each bracketed section that has a non-empty
 * HostName. While the lines are scanned, the current section's fields collect in local variables.
 * A new section header, or the end of the input, saves the pending section and then resets those
 * variables to their defaults (port 22, empty user, no key). Keys are matched ignoring case, and
 * any other line is ignored, including lines that come before the first header.
 */
using System;
using System.Collections.Generic;
using ZalveBex.Core.Models;

namespace ZalveBex.Storage;

public static class KiTTYSessionImporter
{
    public static List<SshSessionConfig> ImportFromIni(string iniContent)
    {
        var results = new List<SshSessionConfig>();
        var lines = iniContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        string currentSection = string.Empty;
        string? hostName = null;
        int port = 22;
        string userName = string.Empty;
        string? keyFile = null;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Any line wrapped in brackets counts as a header; a section that ended without a
            // HostName is dropped without notice.
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                // Save the previous session
                if (!string.IsNullOrEmpty(currentSection) && !string.IsNullOrEmpty(hostName))
                {
                    results.Add(new SshSessionConfig
                    {
                        Name = currentSection,
                        Host = hostName,
                        Port = port,
                        Username = userName,
                        AuthenticationMethod = string.IsNullOrEmpty(keyFile) ? AuthMethod.PasswordOrCredentialRef : AuthMethod.PrivateKeyOrCertificate,
                        PrivateKeyPath = keyFile,
                        FolderId = "Imported (KiTTY)"
                    });
                }

                // Strips the brackets, so "[web01]" gives "web01"; "[]" gives an empty name, so
                // that section's keys are gathered but never saved.
                currentSection = trimmed.Substring(1, trimmed.Length - 2);
                hostName = null;
                port = 22;
                userName = string.Empty;
                keyFile = null;
            }
            else if (trimmed.Contains('='))
            {
                // The count of 2 keeps any further '=' in the value, so "HostName=a=b" sets the
                // host to "a=b".
                var parts = trimmed.Split(new[] { '=' }, 2);
                var key = parts[0].Trim();
                var value = parts[1].Trim();

                // A PortNumber that int.TryParse rejects leaves port at its previous value, 22 or
                // an earlier valid line.
                if (key.Equals("HostName", StringComparison.OrdinalIgnoreCase))
                    hostName = value;
                else if (key.Equals("PortNumber", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var p))
                    port = p;
                else if (key.Equals("UserName", StringComparison.OrdinalIgnoreCase))
                    userName = value;
                else if (key.Equals("PublicKeyFile", StringComparison.OrdinalIgnoreCase))
                    keyFile = value;
            }
        }

        // Save the last session
        if (!string.IsNullOrEmpty(currentSection) && !string.IsNullOrEmpty(hostName))
        {
            results.Add(new SshSessionConfig
            {
                Name = currentSection,
                Host = hostName,
                Port = port,
                Username = userName,
                AuthenticationMethod = string.IsNullOrEmpty(keyFile) ? AuthMethod.PasswordOrCredentialRef : AuthMethod.PrivateKeyOrCertificate,
                PrivateKeyPath = keyFile,
                FolderId = "Imported (KiTTY)"
            });
        }

        return results;
    }
}
