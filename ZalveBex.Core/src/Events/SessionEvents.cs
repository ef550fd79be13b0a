/*
 * Defines the event arguments the core raises for session status changes, received terminal bytes
 * and SSH host key challenges. Each type is set once in its constructor and exposes only getters,
 * so handlers read the values but cannot change them.
 */
using ZalveBex.Core.Models;

namespace ZalveBex.Core.Events;

public class SessionStateChangedEventArgs : EventArgs
{
    public string SessionId { get; }
    public ConnectionStatus OldStatus { get; }
    public ConnectionStatus NewStatus { get; }
    public string? Message { get; }

    /// <summary>
    /// The message is optional and stays null when the caller gives none.
    /// </summary>
    public SessionStateChangedEventArgs(string sessionId, ConnectionStatus oldStatus, ConnectionStatus newStatus, string? message = null)
    {
        SessionId = sessionId;
        OldStatus = oldStatus;
        NewStatus = newStatus;
        Message = message;
    }
}

public class TerminalDataEventArgs : EventArgs
{
    public byte[] Data { get; }

    public TerminalDataEventArgs(byte[] data)
    {
        Data = data;
    }
}

/// <summary>
/// Raised when ssh asks about an unknown host key or warns that a known key changed.
/// </summary>
public class HostKeyChallengeEventArgs : EventArgs
{
    public string Host { get; }
    public int Port { get; }
    public string KeyType { get; }
    public string FingerprintSha256 { get; }
    /// <summary>
    /// When true, the window's challenge handler disconnects the tab whichever button is pressed;
    /// when false it asks whether to trust the key.
    /// </summary>
    public bool IsKeyMismatch { get; }

    public HostKeyChallengeEventArgs(string host, int port, string keyType, string fingerprintSha256, bool isMismatch)
    {
        Host = host;
        Port = port;
        KeyType = keyType;
        FingerprintSha256 = fingerprintSha256;
        IsKeyMismatch = isMismatch;
    }
}
