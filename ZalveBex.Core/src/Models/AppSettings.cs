namespace ZalveBex.Core.Models;

public enum AppThemeMode
{
    System,
    Dark,
    Light,
    DarkMode = Dark,
    LightMode = Light
}

public enum HostKeyVerificationPolicy
{
    AskUser,
    Strict,
    AcceptNew
}

/// <summary>
/// What is kept about a saved credential. The secret itself lives in the Windows Credential Manager
/// under Id.
/// </summary>
public class SavedCredentialMeta
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Label { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Application-wide settings, stored as one JSON value by the repository.
/// </summary>
public class AppSettings
{
    /// <summary>Empty means the Windows OpenSSH path that OpenSshSession names.</summary>
    public string OpenSshBinaryPath { get; set; } = string.Empty;
    public int DefaultKeepaliveIntervalSeconds { get; set; } = 15;
    public int DefaultTimeoutSeconds { get; set; } = 30;
    public HostKeyVerificationPolicy HostKeyPolicy { get; set; } = HostKeyVerificationPolicy.AskUser;
    public string? KnownHostsPath { get; set; }
    public bool AutoReconnect { get; set; } = true;
    public int MaxReconnectAttempts { get; set; } = 3;
    public AppThemeMode Theme { get; set; } = AppThemeMode.Dark;
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public string UpdateManifestUrl { get; set; } = string.Empty;
    public string DefaultUsername { get; set; } = string.Empty;
    public int DefaultPort { get; set; } = 22;
    public AuthMethod DefaultAuthentication { get; set; } = AuthMethod.PasswordOrCredentialRef;
    public bool EnableNotifications { get; set; } = true;
    public bool EnableSessionLogging { get; set; }
    public bool RedactSecretsInLogs { get; set; } = true;
    public bool UseNativeWindowsAuth { get; set; }
    public bool DownloadOpenSshAtStartup { get; set; }
    public List<SavedCredentialMeta> SavedCredentials { get; set; } = new();
}
