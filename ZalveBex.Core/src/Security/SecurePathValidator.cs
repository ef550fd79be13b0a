namespace ZalveBex.Security;

public static class SecurePathValidator
{
    /// <summary>
    /// A remote path is safe when it is not empty, holds no control characters and climbs no
    /// directory with a ".." segment.
    /// </summary>
    public static bool IsSafeRemotePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.Any(char.IsControl)) return false;
        return !path.Split('/', '\\').Any(segment => segment == "..");
    }
}
