/*
 * Persists SSH session configurations, folders, command snippets and one application-settings
 * record in a single SQLite database file. Every method opens its own short-lived connection from
 * the stored connection string, runs one statement and disposes it, so no connection is shared
 * between calls. InitializeAsync creates the four tables and their indexes and must run before any
 * other method, because every other query assumes those tables exist. Sessions keep their whole
 * object as JSON, plus copies of selected fields in ordinary columns. Folders and snippets are
 * mapped column by column, and saves are upserts keyed on Id.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using ZalveBex.Core.Interfaces;
using ZalveBex.Core.Models;

namespace ZalveBex.Storage;

/// <summary>
/// SQLite-backed implementation of ISessionRepository; its only state is the connection string, so
/// instances can be created freely and each call is independent.
/// </summary>
public class SqliteSessionRepository : ISessionRepository
{
    /// <summary>
    /// Built once in the constructor and reused for every connection; it names the database file
    /// and allows creating it when absent.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// A null, empty or whitespace path falls back to LocalApplicationData/ZalveBex/zalvebex.db.
    /// </summary>
    public SqliteSessionRepository(string? dbPath = null)
    {
        // A caller-supplied path is used as given, so its directory must already exist; only the
        // fallback location gets its directory created here.
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveBex");
            if (!Directory.Exists(appData))
            {
                Directory.CreateDirectory(appData);
            }
            // With no path supplied, this resolves to the ZalveBex folder under
            // LocalApplicationData with the file name zalvebex.db.
            dbPath = Path.Combine(appData, "zalvebex.db");
        }

        // ReadWriteCreate lets the first OpenAsync create an empty database file, which
        // InitializeAsync then fills with tables.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
    }

    /// <summary>
    /// Safe to call on every start: the schema uses IF NOT EXISTS, and seeding only adds default
    /// snippets whose titles are not already present.
    /// </summary>
    public async Task InitializeAsync()
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // Sessions duplicate Name, Host, Port and similar fields outside JsonData so they can be
        // sorted and indexed in SQL, but reads rebuild sessions from JsonData alone. Snippets
        // default RequiresConfirmation to 1 when a row omits it.
        var createStmt = @"
            CREATE TABLE IF NOT EXISTS Sessions (
                Id TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                Host TEXT NOT NULL,
                Port INTEGER NOT NULL,
                Username TEXT,
                FolderId TEXT,
                IsFavorite INTEGER NOT NULL DEFAULT 0,
                ColorLabel TEXT,
                JsonData TEXT NOT NULL,
                LastConnectedUtc TEXT,
                UpdatedUtc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS Folders (
                Id TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                ParentId TEXT,
                Icon TEXT,
                SortOrder INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS Snippets (
                Id TEXT PRIMARY KEY,
                Title TEXT NOT NULL,
                CommandText TEXT NOT NULL,
                Category TEXT NOT NULL,
                RequiresConfirmation INTEGER NOT NULL DEFAULT 1,
                Description TEXT
            );

            CREATE TABLE IF NOT EXISTS Settings (
                Key TEXT PRIMARY KEY,
                Value TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_sessions_host ON Sessions(Host);
            CREATE INDEX IF NOT EXISTS idx_sessions_folder ON Sessions(FolderId);
        ";

        using var cmd = new SqliteCommand(createStmt, conn);
        // The command text holds several statements, and Microsoft.Data.Sqlite runs them in order
        // within this one call.
        await cmd.ExecuteNonQueryAsync();

        // Seed default command snippets if Snippets table is empty or missing entries
        var existing = await GetAllSnippetsAsync();
        // Seeding happens after the table exists; the snippet list is read through a separate
        // connection while this one is still open.
        await SeedDefaultSnippetsAsync(existing);
    }

    /// <summary>
    /// Ordering uses the Name column, while the returned objects come only from the JSON, so the
    /// two must be written together, as SaveSessionAsync does.
    /// </summary>
    public async Task<List<SshSessionConfig>> GetAllSessionsAsync()
    {
        var list = new List<SshSessionConfig>();
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new SqliteCommand("SELECT JsonData FROM Sessions ORDER BY Name ASC", conn);
        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            var json = reader.GetString(0);
            var session = JsonSerializer.Deserialize<SshSessionConfig>(json);
            // A stored JSON literal null deserializes to null and is skipped rather than added to
            // the list.
            if (session != null)
            {
                list.Add(session);
            }
        }

        return list;
    }

    /// <summary>
    /// Id is the primary key, so at most one row matches; the result is null when there is no row
    /// or when the stored JSON is the literal null.
    /// </summary>
    public async Task<SshSessionConfig?> GetSessionByIdAsync(string id)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new SqliteCommand("SELECT JsonData FROM Sessions WHERE Id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);

        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            var json = reader.GetString(0);
            return JsonSerializer.Deserialize<SshSessionConfig>(json);
        }

        return null;
    }

    /// <summary>
    /// Upsert: a new Id inserts a row, and an existing Id overwrites every column, including
    /// JsonData, with the current values.
    /// </summary>
    public async Task SaveSessionAsync(SshSessionConfig session)
    {
        // The timestamp is set before serializing so the JSON copy and the UpdatedUtc column carry
        // the same value; the caller's object is also changed.
        session.UpdatedUtc = DateTime.UtcNow;
        var json = JsonSerializer.Serialize(session);

        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        var stmt = @"
            INSERT INTO Sessions (Id, Name, Host, Port, Username, FolderId, IsFavorite, ColorLabel, JsonData, LastConnectedUtc, UpdatedUtc)
            VALUES (@id, @name, @host, @port, @user, @folder, @fav, @color, @json, @lastConn, @updated)
            ON CONFLICT(Id) DO UPDATE SET
                Name = @name,
                Host = @host,
                Port = @port,
                Username = @user,
                FolderId = @folder,
                IsFavorite = @fav,
                ColorLabel = @color,
                JsonData = @json,
                LastConnectedUtc = @lastConn,
                UpdatedUtc = @updated;
        ";

        using var cmd = new SqliteCommand(stmt, conn);
        cmd.Parameters.AddWithValue("@id", session.Id);
        cmd.Parameters.AddWithValue("@name", session.Name);
        cmd.Parameters.AddWithValue("@host", session.Host);
        cmd.Parameters.AddWithValue("@port", session.Port);
        // Null username and folder are written as SQL NULL explicitly, matching the nullable
        // columns.
        cmd.Parameters.AddWithValue("@user", session.Username ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@folder", session.FolderId ?? (object)DBNull.Value);
        // SQLite has no boolean type, so the flag is stored as 1 or 0.
        cmd.Parameters.AddWithValue("@fav", session.IsFavorite ? 1 : 0);
        cmd.Parameters.AddWithValue("@color", session.ColorLabel);
        cmd.Parameters.AddWithValue("@json", json);
        // Times are stored as text in round-trip "O" format; a missing LastConnectedUtc becomes
        // NULL.
        cmd.Parameters.AddWithValue("@lastConn", session.LastConnectedUtc.HasValue ? session.LastConnectedUtc.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@updated", session.UpdatedUtc.ToString("O"));

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deleting an Id that does not exist affects no rows and raises no error.
    /// </summary>
    public async Task DeleteSessionAsync(string id)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new SqliteCommand("DELETE FROM Sessions WHERE Id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);

        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<FolderItem>> GetAllFoldersAsync()
    {
        var list = new List<FolderItem>();
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // Folders come back ordered by SortOrder first, so two folders with SortOrder 0 are then
        // ordered by Name.
        using var cmd = new SqliteCommand("SELECT Id, Name, ParentId, Icon, SortOrder FROM Folders ORDER BY SortOrder ASC, Name ASC", conn);
        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            list.Add(new FolderItem
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                ParentId = reader.IsDBNull(2) ? null : reader.GetString(2),
                Icon = reader.IsDBNull(3) ? "Folder" : reader.GetString(3),
                SortOrder = reader.GetInt32(4)
            });
        }

        return list;
    }

    public async Task SaveFolderAsync(FolderItem folder)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        var stmt = @"
            INSERT INTO Folders (Id, Name, ParentId, Icon, SortOrder)
            VALUES (@id, @name, @parent, @icon, @sort)
            ON CONFLICT(Id) DO UPDATE SET
                Name = @name,
                ParentId = @parent,
                Icon = @icon,
                SortOrder = @sort;
        ";

        using var cmd = new SqliteCommand(stmt, conn);
        cmd.Parameters.AddWithValue("@id", folder.Id);
        cmd.Parameters.AddWithValue("@name", folder.Name);
        cmd.Parameters.AddWithValue("@parent", folder.ParentId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@icon", folder.Icon);
        cmd.Parameters.AddWithValue("@sort", folder.SortOrder);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only the folder row is removed; Sessions rows with this FolderId and Folders rows with this
    /// ParentId are not changed here.
    /// </summary>
    public async Task DeleteFolderAsync(string id)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new SqliteCommand("DELETE FROM Folders WHERE Id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);

        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<CommandSnippet>> GetAllSnippetsAsync()
    {
        var list = new List<CommandSnippet>();
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // Snippets are grouped by Category and then ordered by Title within each category.
        using var cmd = new SqliteCommand("SELECT Id, Title, CommandText, Category, RequiresConfirmation, Description FROM Snippets ORDER BY Category ASC, Title ASC", conn);
        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            list.Add(new CommandSnippet
            {
                Id = reader.GetString(0),
                Title = reader.GetString(1),
                CommandText = reader.GetString(2),
                Category = reader.GetString(3),
                RequiresConfirmation = reader.GetInt32(4) == 1,
                Description = reader.IsDBNull(5) ? string.Empty : reader.GetString(5)
            });
        }

        return list;
    }

    /// <summary>
    /// Same upsert pattern as folders and sessions; seeding also goes through this method, so
    /// default snippets are stored exactly like user snippets.
    /// </summary>
    public async Task SaveSnippetAsync(CommandSnippet snippet)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        var stmt = @"
            INSERT INTO Snippets (Id, Title, CommandText, Category, RequiresConfirmation, Description)
            VALUES (@id, @title, @cmd, @cat, @req, @desc)
            ON CONFLICT(Id) DO UPDATE SET
                Title = @title,
                CommandText = @cmd,
                Category = @cat,
                RequiresConfirmation = @req,
                Description = @desc;
        ";

        using var cmd = new SqliteCommand(stmt, conn);
        cmd.Parameters.AddWithValue("@id", snippet.Id);
        cmd.Parameters.AddWithValue("@title", snippet.Title);
        cmd.Parameters.AddWithValue("@cmd", snippet.CommandText);
        cmd.Parameters.AddWithValue("@cat", snippet.Category);
        cmd.Parameters.AddWithValue("@req", snippet.RequiresConfirmation ? 1 : 0);
        // A null Description is stored as NULL and later read back as an empty string.
        cmd.Parameters.AddWithValue("@desc", snippet.Description ?? (object)DBNull.Value);

        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteSnippetAsync(string id)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new SqliteCommand("DELETE FROM Snippets WHERE Id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// All settings live in one Settings row under the fixed key app_settings, serialized as a
    /// single JSON document.
    /// </summary>
    public async Task<AppSettings> GetSettingsAsync()
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new SqliteCommand("SELECT Value FROM Settings WHERE Key = 'app_settings'", conn);
        using var reader = await cmd.ExecuteReaderAsync();

        if (await reader.ReadAsync())
        {
            var json = reader.GetString(0);
            // The stored JSON literal null falls back to a default AppSettings instead of
            // returning null.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }

        // With no stored row, a fresh AppSettings is returned but not written; the row first
        // appears on SaveSettingsAsync.
        return new AppSettings();
    }

    public async Task SaveSettingsAsync(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings);
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // Upsert on the fixed key, so repeated saves replace the one settings row instead of
        // adding rows.
        using var cmd = new SqliteCommand("INSERT INTO Settings (Key, Value) VALUES ('app_settings', @val) ON CONFLICT(Key) DO UPDATE SET Value = @val", conn);
        cmd.Parameters.AddWithValue("@val", json);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Adds each built-in snippet whose title is not already stored, matching titles only and not
    /// command text or Id.
    /// </summary>
    private async Task SeedDefaultSnippetsAsync(List<CommandSnippet> existing)
    {
        // Titles are compared case-insensitively: a stored "check disk usage" blocks the default
        // "Check Disk Usage", while a renamed default no longer matches and the original is added
        // again.
        var existingTitles = new HashSet<string>(existing.Select(s => s.Title), StringComparer.OrdinalIgnoreCase);

        // Of these 27 defaults, only Restart Nginx, Reboot Server and Shutdown Server set
        // RequiresConfirmation to true.
        var defaults = new List<CommandSnippet>
        {
            // System & Resources
            new CommandSnippet { Title = "Check Disk Usage", CommandText = "df -h", Category = "System", RequiresConfirmation = false, Description = "Display filesystem disk space usage" },
            new CommandSnippet { Title = "Largest Top-Level Directories", CommandText = "du -sh /* 2>/dev/null | sort -hr | head -n 15", Category = "System", RequiresConfirmation = false, Description = "Find directories consuming the most disk space" },
            new CommandSnippet { Title = "Check Memory Usage", CommandText = "free -m -h", Category = "System", RequiresConfirmation = false, Description = "Display free and used RAM/swap" },
            new CommandSnippet { Title = "System Uptime & Load", CommandText = "uptime", Category = "System", RequiresConfirmation = false, Description = "Show uptime and 1/5/15m load averages" },
            new CommandSnippet { Title = "CPU & Kernel Info", CommandText = "uname -a && lscpu | head -n 20", Category = "System", RequiresConfirmation = false, Description = "Show kernel version and CPU architecture" },
            new CommandSnippet { Title = "Top Processes (Snapshot)", CommandText = "ps aux --sort=-%cpu | head -n 15", Category = "System", RequiresConfirmation = false, Description = "List top 15 CPU-consuming processes" },

            // Networking
            new CommandSnippet { Title = "Active Network Ports", CommandText = "ss -tulpn", Category = "Network", RequiresConfirmation = false, Description = "Show listening TCP and UDP sockets" },
            new CommandSnippet { Title = "Network Interfaces & IPs", CommandText = "ip -br addr", Category = "Network", RequiresConfirmation = false, Description = "Show compact IPv4/IPv6 addresses per interface" },
            new CommandSnippet { Title = "Routing Table", CommandText = "ip route", Category = "Network", RequiresConfirmation = false, Description = "Display kernel IP routing table" },
            new CommandSnippet { Title = "Firewall Status (UFW)", CommandText = "sudo ufw status verbose", Category = "Network", RequiresConfirmation = false, Description = "Check UFW firewall rules and status" },
            new CommandSnippet { Title = "Check HTTP Endpoint Headers", CommandText = "curl -fsSLI http://localhost", Category = "Network", RequiresConfirmation = false, Description = "Inspect HTTP response headers from localhost" },

            // Services & Logs
            new CommandSnippet { Title = "Running Systemd Services", CommandText = "systemctl list-units --type=service --state=running --no-pager", Category = "Services & Logs", RequiresConfirmation = false, Description = "List all active systemd services" },
            new CommandSnippet { Title = "Failed Systemd Units", CommandText = "systemctl --failed --no-pager", Category = "Services & Logs", RequiresConfirmation = false, Description = "Show failed systemd units" },
            new CommandSnippet { Title = "Inspect System Logs", CommandText = "journalctl -xe -n 50 --no-pager", Category = "Services & Logs", RequiresConfirmation = false, Description = "Show last 50 system journal log entries" },
            new CommandSnippet { Title = "Follow Nginx Logs", CommandText = "journalctl -u nginx -n 100 --no-pager", Category = "Services & Logs", RequiresConfirmation = false, Description = "Inspect recent nginx service logs" },
            new CommandSnippet { Title = "Restart Nginx", CommandText = "sudo systemctl restart nginx", Category = "Services & Logs", RequiresConfirmation = true, Description = "Restart the nginx web server" },

            // Docker & Containers
            new CommandSnippet { Title = "Docker Containers", CommandText = "docker ps -a --format 'table {{.Names}}\\t{{.Status}}\\t{{.Ports}}'", Category = "Docker & Containers", RequiresConfirmation = false, Description = "List all Docker containers and ports" },
            new CommandSnippet { Title = "Docker Live Stats (Snapshot)", CommandText = "docker stats --no-stream", Category = "Docker & Containers", RequiresConfirmation = false, Description = "Show CPU/RAM usage for running containers" },
            new CommandSnippet { Title = "Docker Disk Usage", CommandText = "docker system df", Category = "Docker & Containers", RequiresConfirmation = false, Description = "Show space used by images, containers, and volumes" },
            new CommandSnippet { Title = "Docker Compose Status", CommandText = "docker compose ps", Category = "Docker & Containers", RequiresConfirmation = false, Description = "List services in current Compose project" },

            // Git & Deploy
            new CommandSnippet { Title = "Git Status & Branch", CommandText = "git status -sb", Category = "Git & Deploy", RequiresConfirmation = false, Description = "Show short git status and current branch" },
            new CommandSnippet { Title = "Git Recent Commits", CommandText = "git log -n 10 --oneline --decorate", Category = "Git & Deploy", RequiresConfirmation = false, Description = "Show last 10 commits" },

            // Security & Users
            new CommandSnippet { Title = "Logged-In Users", CommandText = "who -a", Category = "Security & Users", RequiresConfirmation = false, Description = "Show currently logged-in users" },
            new CommandSnippet { Title = "Recent Login History", CommandText = "last -n 15", Category = "Security & Users", RequiresConfirmation = false, Description = "Show last 15 user logins" },
            new CommandSnippet { Title = "Recent Failed SSH Logins", CommandText = "sudo grep -i 'Failed password' /var/log/auth.log 2>/dev/null | tail -n 20", Category = "Security & Users", RequiresConfirmation = false, Description = "Inspect recent failed SSH authentication attempts" },

            // Dangerous tasks
            new CommandSnippet { Title = "Reboot Server", CommandText = "sudo reboot", Category = "Dangerous", RequiresConfirmation = true, Description = "Gracefully restart remote host" },
            new CommandSnippet { Title = "Shutdown Server", CommandText = "sudo systemctl poweroff", Category = "Dangerous", RequiresConfirmation = true, Description = "Power off the remote host" }
        };

        // InitializeAsync reads the stored snippets again on each run, so a default the user
        // deleted is added back the next time it runs.
        foreach (var snippet in defaults)
        {
            if (!existingTitles.Contains(snippet.Title))
            {
                // Each insert opens its own connection through SaveSnippetAsync, one per missing
                // default.
                await SaveSnippetAsync(snippet);
            }
        }
    }
}
