/*
 * Exercises the SQLite repository against a throwaway database file and the backup and session
 * importers against inline text. Each repository test builds its own repository on a fresh temp
 * path, calls InitializeAsync first, and then does save, read and delete round trips. Dispose
 * releases pooled connections before deleting the file. The importer tests feed literal config,
 * INI and registry-export text and check which entries survive and how their fields are parsed.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ZalveBex.Core.Models;
using ZalveBex.Storage;

namespace ZalveBex.Tests;

public class SqliteSessionRepositoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own database file under a
    /// new GUID name.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"zalvebex-{Guid.NewGuid():N}.db");
    private readonly SqliteSessionRepository _repo;

    public SqliteSessionRepositoryTests() => _repo = new SqliteSessionRepository(_dbPath);

    public void Dispose()
    {
        // Pooled connections can keep the database file open, and File.Delete may then fail with
        // the file in use, so the pools are emptied first.
        SqliteConnection.ClearAllPools();
        File.Delete(_dbPath);
    }

    [Fact]
    public async Task SavesGetsAndDeletesSessionsFoldersSnippetsAndSettings()
    {
        await _repo.InitializeAsync();
        var session = new SshSessionConfig { Name = "web", Host = "web.local", Port = 2200, Username = "ops", Tags = { "prod" } };
        // The session is saved twice with the same Id. The single row from GetAllSessionsAsync
        // shows that the second save updates the row rather than adding a duplicate.
        await _repo.SaveSessionAsync(session);
        session.Name = "web-renamed";
        await _repo.SaveSessionAsync(session);
        var loaded = await _repo.GetSessionByIdAsync(session.Id);
        Assert.Equal(("web-renamed", 2200, "prod"), (loaded!.Name, loaded.Port, loaded.Tags.Single()));
        Assert.Single(await _repo.GetAllSessionsAsync());
        await _repo.DeleteSessionAsync(session.Id);
        Assert.Null(await _repo.GetSessionByIdAsync(session.Id));

        // Both folders share SortOrder 1. The expected order Alpha, Beta therefore shows that ties
        // are broken by name and not by insertion order.
        await _repo.SaveFolderAsync(new FolderItem { Id = "b", Name = "Beta", SortOrder = 1 });
        await _repo.SaveFolderAsync(new FolderItem { Id = "a", Name = "Alpha", SortOrder = 1, ParentId = "b" });
        Assert.Equal(new[] { "Alpha", "Beta" }, (await _repo.GetAllFoldersAsync()).Select(f => f.Name));
        // Deleting the child "a" must leave its parent "b" in place.
        await _repo.DeleteFolderAsync("a");
        Assert.Equal("b", Assert.Single(await _repo.GetAllFoldersAsync()).Id);

        var snippet = new CommandSnippet { Title = "Zz mine", CommandText = "ls", Category = "Mine" };
        await _repo.SaveSnippetAsync(snippet);
        // InitializeAsync seeds 27 snippets, as the next test pins, so one user snippet brings the
        // count to 28.
        Assert.Equal(28, (await _repo.GetAllSnippetsAsync()).Count);
        await _repo.DeleteSnippetAsync(snippet.Id);

        await _repo.SaveSettingsAsync(new AppSettings { OpenSshBinaryPath = "/usr/bin/ssh", Theme = AppThemeMode.Light });
        var settings = await _repo.GetSettingsAsync();
        // The settings path and theme are expected back exactly as saved.
        Assert.Equal(("/usr/bin/ssh", AppThemeMode.Light), (settings.OpenSshBinaryPath, settings.Theme));
    }

    [Fact]
    public async Task InitializeSeedsOnceAndKeepsUserEdits()
    {
        await _repo.InitializeAsync();
        var snippets = await _repo.GetAllSnippetsAsync();
        // A fresh database receives exactly 27 seeded snippets, and the reboot snippet is flagged
        // for confirmation.
        Assert.Equal(27, snippets.Count);
        Assert.True(snippets.Single(s => s.Title == "Reboot Server").RequiresConfirmation);

        var disk = snippets.Single(s => s.Title == "Check Disk Usage");
        disk.CommandText = "df -hT";
        await _repo.SaveSnippetAsync(disk);
        // Calling InitializeAsync a second time must neither reseed, which would raise the count,
        // nor overwrite the edited command text.
        await _repo.InitializeAsync();
        snippets = await _repo.GetAllSnippetsAsync();
        Assert.Equal(27, snippets.Count);
        Assert.Equal("df -hT", snippets.Single(s => s.Title == "Check Disk Usage").CommandText);
        // No settings were saved in this test, so AskUser is the default host key policy that
        // GetSettingsAsync returns.
        Assert.Equal(HostKeyVerificationPolicy.AskUser, (await _repo.GetSettingsAsync()).HostKeyPolicy);
    }
}

public class BackupAndImportTests
{
    [Fact]
    public void EncryptedBackupRoundTripsAndRefusesWrongPassphrase()
    {
        var sessions = new List<SshSessionConfig> { new() { Name = "a", Host = "a.local", Username = "u" }, new() { Name = "b", Host = "b.local", Port = 2022 } };
        string backup = EncryptedBackupService.ExportEncrypted(sessions, "correct horse");

        var restored = EncryptedBackupService.ImportEncrypted(backup, "correct horse");
        Assert.Equal(sessions.Select(s => (s.Id, s.Host, s.Port, s.Username)), restored.Select(s => (s.Id, s.Host, s.Port, s.Username)));
        // ThrowsAny also accepts subclasses of CryptographicException, so an authentication tag
        // mismatch from a wrong passphrase passes.
        Assert.ThrowsAny<CryptographicException>(() => EncryptedBackupService.ImportEncrypted(backup, "wrong"));
        // An empty passphrase is rejected as an argument error before any decryption is tried.
        Assert.Throws<ArgumentException>(() => EncryptedBackupService.ImportEncrypted(backup, ""));
        // Ten bytes decode as valid base64 but do not form a backup, and this is expected to fail
        // with InvalidOperationException rather than a crypto error.
        Assert.Throws<InvalidOperationException>(() => EncryptedBackupService.ImportEncrypted(Convert.ToBase64String(new byte[10]), "x"));
    }

    [Fact]
    public void OpenSshConfigImportReadsEachHostBlock()
    {
        // The text has a comment line, a block indented with spaces, a blank line and a
        // tab-indented option, so all of these must be handled while the blocks are split on
        // "Host".
        var sessions = OpenSshConfigImporter.ImportFromConfig("# comment\nHost web\n  HostName 10.0.0.2\n  Port 2222\n  User deploy\n  IdentityFile ~/.ssh/web\n\nHost db\n\tProxyJump web\n");
        Assert.Equal(2, sessions.Count);
        Assert.Equal(("web", "10.0.0.2", 2222, "deploy", "~/.ssh/web", AuthMethod.PrivateKeyOrCertificate),
            (sessions[0].Name, sessions[0].Host, sessions[0].Port, sessions[0].Username, sessions[0].PrivateKeyPath, sessions[0].AuthenticationMethod));
        // The "db" block has no HostName, so the alias doubles as the host and the port falls back
        // to 22.
        Assert.Equal(("db", "db", 22, "web"), (sessions[1].Name, sessions[1].Host, sessions[1].Port, sessions[1].ProxyJump));
    }

    [Fact]
    public void KittyIniImportSkipsSectionsWithoutHost()
    {
        // The HostName line before the first section belongs to no session and is ignored. The
        // "[empty]" section has no HostName, so it is dropped.
        var sessions = KiTTYSessionImporter.ImportFromIni("HostName=ignored\n[prod]\nHostName=prod.local\nPortNumber=2200\nUserName=root\nPublicKeyFile=C:\\k.ppk\n[empty]\nUserName=x\n[dev]\nHostName=dev.local");
        Assert.Equal(new[] { "prod", "dev" }, sessions.Select(s => s.Name));
        Assert.Equal((2200, "root", "C:\\k.ppk", AuthMethod.PrivateKeyOrCertificate), (sessions[0].Port, sessions[0].Username, sessions[0].PrivateKeyPath, sessions[0].AuthenticationMethod));
        // "dev" has no PortNumber and no key file, so it gets port 22 and password authentication.
        Assert.Equal((22, AuthMethod.PasswordOrCredentialRef), (sessions[1].Port, sessions[1].AuthenticationMethod));
    }

    [Fact]
    public void PuttyRegFileImportDecodesNamesHexPortsAndPaths()
    {
        const string reg = "Windows Registry Editor Version 5.00\r\n\r\n" +
            "[HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\Sessions\\My%20Server]\r\n\"HostName\"=\"srv.local\"\r\n\"PortNumber\"=dword:00000016\r\n\"UserName\"=\"admin\"\r\n\"PublicKeyFile\"=\"C:\\\\keys\\\\id.ppk\"\r\n\r\n" +
            "[HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\Sessions\\Default%20Settings]\r\n\"HostName\"=\"\"\r\n";
        // Of the two sections, only the named session must survive. The "Default Settings" entry
        // has an empty HostName and is skipped.
        var s = Assert.Single(PuTTYSessionImporter.ImportFromRegFileContent(reg));
        // Three decodings are checked here: "%20" in the key name becomes a space, dword 00000016
        // hex becomes port 22, and the doubled backslashes in the .reg string collapse to single
        // ones.
        Assert.Equal(("My Server", "srv.local", 22, "admin", "C:\\keys\\id.ppk"), (s.Name, s.Host, s.Port, s.Username, s.PrivateKeyPath));
    }
}
