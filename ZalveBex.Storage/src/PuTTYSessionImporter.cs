/*
 * Reads saved sessions into configs in two ways: from the live current-user registry (Windows
 * only) or from the text of a .reg export. Both paths skip sessions that have no HostName, default
 * the port to 22 and URL-decode the session name. Both choose key authentication when a
 * PublicKeyFile value is present and put every result in the same import folder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ZalveBex.Core.Models;

namespace ZalveBex.Storage;

[SupportedOSPlatform("windows")]
public static class PuTTYSessionImporter
{
    public static List<SshSessionConfig> ImportFromRegistry()
    {
        var results = new List<SshSessionConfig>();
        try
        {
            // Null means no sessions have been saved, so an empty list is returned.
            using var sessionsKey = Registry.CurrentUser.OpenSubKey(@"Software\SimonTatham\PuTTY\Sessions");
            if (sessionsKey == null)
                return results;

            foreach (var sessionName in sessionsKey.GetSubKeyNames())
            {
                using var sessionKey = sessionsKey.OpenSubKey(sessionName);
                if (sessionKey == null) continue;

                // The "as string" cast treats a value that is not a string the same as a missing
                // one.
                var hostName = sessionKey.GetValue("HostName") as string;
                if (string.IsNullOrWhiteSpace(hostName)) continue;

                // A DWORD registry value comes back as an int; any other type, or a missing value,
                // falls back to 22.
                var port = sessionKey.GetValue("PortNumber") is int p ? p : 22;
                var userName = sessionKey.GetValue("UserName") as string ?? string.Empty;
                var publicKeyFile = sessionKey.GetValue("PublicKeyFile") as string;

                // PuTTY session names are usually URL encoded
                var decodedName = Uri.UnescapeDataString(sessionName);

                results.Add(new SshSessionConfig
                {
                    Name = decodedName,
                    Host = hostName,
                    Port = port,
                    Username = userName,
                    AuthenticationMethod = string.IsNullOrEmpty(publicKeyFile) ? AuthMethod.PasswordOrCredentialRef : AuthMethod.PrivateKeyOrCertificate,
                    PrivateKeyPath = publicKeyFile,
                    FolderId = "Imported (PuTTY)"
                });
            }
        }
        catch { }

        // Any exception thrown during the scan is swallowed, and the sessions collected up to that
        // point are returned.
        return results;
    }

    public static List<SshSessionConfig> ImportFromRegFileContent(string regContent)
    {
        var results = new List<SshSessionConfig>();
        // With a capturing group, Regex.Split puts each captured session name into the result, so
        // the array goes preamble, name, body, name, body, and so on.
        var sections = Regex.Split(regContent, @"\[HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\Sessions\\([^\]]+)\]");

        // sections[0] is the preamble, sections[1] is name 1, sections[2] is content 1, etc.
        for (int i = 1; i < sections.Length; i += 2)
        {
            var sessionName = sections[i];
            // Each captured name is followed by its body, which may be empty, so i + 1 is always
            // in range.
            var sectionContent = sections[i + 1];
            // Names are stored URL-encoded, so "my%20server" becomes "my server".
            var decodedName = Uri.UnescapeDataString(sessionName);

            // Finds the first HostName line anywhere in this section's body; a section without one
            // adds no session.
            var hostNameMatch = Regex.Match(sectionContent, @"""HostName""=""([^""]+)""");
            if (hostNameMatch.Success)
            {
                var host = hostNameMatch.Groups[1].Value;
                var portMatch = Regex.Match(sectionContent, @"""PortNumber""=dword:([0-9a-fA-F]+)");
                // .reg files write DWORDs in hex, so "dword:00000016" gives port 22.
                var port = portMatch.Success ? Convert.ToInt32(portMatch.Groups[1].Value, 16) : 22;
                var userMatch = Regex.Match(sectionContent, @"""UserName""=""([^""]+)""");
                var userName = userMatch.Success ? userMatch.Groups[1].Value : string.Empty;
                var keyFileMatch = Regex.Match(sectionContent, @"""PublicKeyFile""=""([^""]+)""");
                // .reg text doubles its backslashes, so "C:\\keys\\a.ppk" becomes "C:\keys\a.ppk".
                var keyFile = keyFileMatch.Success ? keyFileMatch.Groups[1].Value.Replace("\\\\", "\\") : null;

                results.Add(new SshSessionConfig
                {
                    Name = decodedName,
                    Host = host,
                    Port = port,
                    Username = userName,
                    AuthenticationMethod = string.IsNullOrEmpty(keyFile) ? AuthMethod.PasswordOrCredentialRef : AuthMethod.PrivateKeyOrCertificate,
                    PrivateKeyPath = keyFile,
                    FolderId = "Imported (PuTTY)"
                });
            }
        }

        return results;
    }
}
