namespace ZalveBex.Core.Models;

/// <summary>
/// How a session logs in. The names that differ between screens stand for the same two ways.
/// </summary>
public enum AuthMethod
{
    PasswordOrCredentialRef = 0,
    PrivateKeyOrCertificate = 1,
    Agent = 2,
    Password = PasswordOrCredentialRef,
    UsernamePassword = PasswordOrCredentialRef,
    PrivateKey = PrivateKeyOrCertificate,
    PublicKey = PrivateKeyOrCertificate,
    PublicKeyFile = PrivateKeyOrCertificate
}

/// <summary>
/// The combo boxes cast their index to this type: Local, Remote, then Dynamic (SOCKS5).
/// </summary>
public enum PortForwardType
{
    Local,
    Remote,
    Dynamic
}

public class PortForwardRule
{
    public PortForwardType Type { get; set; } = PortForwardType.Local;
    public string BindAddress { get; set; } = "127.0.0.1";
    public int SourcePort { get; set; }
    public string DestinationHost { get; set; } = "127.0.0.1";
    public int DestinationPort { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// The ssh flag and its value, separated by one space, e.g. "-L 127.0.0.1:8080:db:5432".
    /// </summary>
    public string ToSshArgument()
    {
        string bind = string.IsNullOrWhiteSpace(BindAddress) ? "" : BindAddress.Trim() + ":";
        return Type switch
        {
            PortForwardType.Remote => $"-R {bind}{SourcePort}:{DestinationHost}:{DestinationPort}",
            PortForwardType.Dynamic => $"-D {bind}{SourcePort}",
            _ => $"-L {bind}{SourcePort}:{DestinationHost}:{DestinationPort}"
        };
    }
}

public class TerminalSettings
{
    public int ScrollbackLines { get; set; } = 10000;
    public int FontSize { get; set; } = 14;
    public string FontFamily { get; set; } = "Cascadia Mono";
}

/// <summary>
/// One saved connection. The repository stores it whole as JSON.
/// </summary>
public class SshSessionConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 22;
    public string Username { get; set; } = string.Empty;
    public AuthMethod AuthenticationMethod { get; set; } = AuthMethod.PasswordOrCredentialRef;
    public string? PrivateKeyPath { get; set; }
    public string? CredentialId { get; set; }
    public string? KeyPassphraseCredentialId { get; set; }
    public string? ProxyJump { get; set; }
    public int KeepaliveIntervalSeconds { get; set; }
    public int TimeoutSeconds { get; set; }
    public List<PortForwardRule> PortForwards { get; set; } = new();
    public TerminalSettings? TerminalSettings { get; set; }
    public string? DefaultWorkingDirectory { get; set; }
    public string FolderId { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }
    public string ColorLabel { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public DateTime? LastConnectedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>user@host, with the port only when it is not 22.</summary>
    public string DisplayHost
    {
        get
        {
            string host = Port == 22 ? Host : $"{Host}:{Port}";
            return string.IsNullOrWhiteSpace(Username) ? host : $"{Username}@{host}";
        }
    }

    /// <summary>
    /// A deep copy through JSON. With resetId the copy gets a new Id, so saving it adds a session.
    /// </summary>
    public SshSessionConfig Clone(bool resetId = false)
    {
        var copy = System.Text.Json.JsonSerializer.Deserialize<SshSessionConfig>(System.Text.Json.JsonSerializer.Serialize(this))!;
        if (resetId)
        {
            copy.Id = Guid.NewGuid().ToString();
        }
        return copy;
    }
}
