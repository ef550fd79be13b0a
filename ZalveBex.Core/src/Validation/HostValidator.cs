using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ZalveBex.Core.Validation;

/// <summary>
/// Checks the parts of a destination before they are handed to ssh as arguments.
/// </summary>
public static class HostValidator
{
    // RFC 1123 labels: letters, digits and inner hyphens, 1 to 63 characters each.
    private static readonly Regex HostNameRegex = new(
        @"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*\.?$",
        RegexOptions.Compiled);

    // POSIX-style user names; a leading '-' would be read by ssh as an option.
    private static readonly Regex UserNameRegex = new(@"^[A-Za-z0-9_][A-Za-z0-9_.\\-]{0,63}$", RegexOptions.Compiled);

    /// <summary>
    /// A host name, an IPv4 address or an IPv6 address (bare or in brackets).
    /// </summary>
    public static bool IsValidHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        host = host.Trim();

        string unbracketed = host.StartsWith('[') && host.EndsWith(']') ? host[1..^1] : host;
        if (IPAddress.TryParse(unbracketed, out var ip))
        {
            // A dotted string only counts as IPv4 when it has four parts, so "10.1" is no address.
            return ip.AddressFamily == AddressFamily.InterNetworkV6 || unbracketed.Split('.').Length == 4;
        }

        // A name that is all digits and dots was meant as an IPv4 address and failed above.
        if (Regex.IsMatch(host, @"^[0-9.]+$")) return false;

        return HostNameRegex.IsMatch(host);
    }

    public static bool IsValidPort(int port) => port is >= 1 and <= 65535;

    public static bool IsValidUsername(string? username)
    {
        return !string.IsNullOrWhiteSpace(username) && UserNameRegex.IsMatch(username.Trim());
    }
}

public static class ArgSanitizer
{
    private static readonly char[] ShellMetacharacters = { ';', '&', '|', '`', '$', '<', '>', '(', ')', '{', '}', '\n', '\r', '\0', '\'', '"', '*', '?', '!' };

    /// <summary>
    /// True when the value holds a character that a shell or ssh's own command line would treat
    /// as more than text.
    /// </summary>
    public static bool ContainsShellMetacharacters(string? value)
    {
        return !string.IsNullOrEmpty(value) && value.IndexOfAny(ShellMetacharacters) >= 0;
    }
}
