/*
 * Plain data types for the session tree's folders, saved command snippets, rows of an SFTP listing
 * and a connection's status. Only SftpFileItem computes anything: a human-readable size and a
 * fixed-format modification time for display.
 */
namespace ZalveBex.Core.Models;

public class FolderItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    public string Icon { get; set; } = "Folder";
    public int SortOrder { get; set; }
}

public class CommandSnippet
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = string.Empty;
    public string CommandText { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public bool RequiresConfirmation { get; set; }
    public string? Description { get; set; }
}

public class SftpFileItem
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public bool IsDirectory { get; set; }
    public bool IsSymlink { get; set; }
    public string Permissions { get; set; } = string.Empty;
    public long OwnerUid { get; set; }
    public long GroupGid { get; set; }
    public DateTime LastModified { get; set; }

    /// <summary>
    /// Anything not flagged as a directory counts as a file, symlinks included.
    /// </summary>
    public bool IsFile => !IsDirectory;

    /// <summary>Size in B, KB, MB, GB or TB (1024 steps); blank for a directory.</summary>
    public string FormattedSize
    {
        get
        {
            if (IsDirectory) return string.Empty;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = Size;
            int unit = 0;
            // Divides by 1024 until below 1024 or at TB: 1536 becomes 1.5 KB, and five pebibytes
            // stop at 5120 TB because the list ends there.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // Below 1024 the raw integer is shown, so bytes never get decimals; above, "0.#" gives
            // at most one decimal and invariant culture gives a dot.
            return unit == 0 ? $"{Size} B" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{size:0.#} {units[unit]}");
        }
    }

    /// <summary>
    /// Invariant culture and a 24-hour clock; the value is formatted as stored, with no time zone
    /// conversion.
    /// </summary>
    public string LastModifiedDisplay => LastModified.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Failed,
    /// <summary>
    /// Error shares Failed's value, so the two compare equal and cannot be told apart.
    /// </summary>
    Error = Failed,
    Idle
}
