/*
 * Holds the state behind the main window: saved sessions with their filtered and grouped views,
 * open terminal tabs, snippets, broadcast targets, the SFTP pane and app settings. InitializeAsync
 * must run before anything else, because it prepares the repository and loads settings, folders,
 * sessions and snippets. Every write to the repository is followed by a reload, and each reload
 * rebuilds Sessions and reruns ApplySessionFilter. That makes FilteredSessions and GroupedSessions
 * derived views that nothing else edits. Each tab owns a live session, and SelectedTab drives the
 * active-session properties. Host-key challenges from a session are raised on a background path
 * and re-raised on the UI thread through the dispatcher captured in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using ZalveBex.App.Services;
using ZalveBex.Core.Events;
using ZalveBex.Core.Interfaces;
using ZalveBex.Core.Models;
using ZalveBex.Storage;

namespace ZalveBex.App.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    private readonly ISessionRepository _repo;
    /// <summary>
    /// Secrets go to this store, keyed by a generated id. Settings keep only the metadata that
    /// points at them.
    /// </summary>
    private readonly Security.WindowsCredentialService _credService = new();
    /// <summary>
    /// GetForCurrentThread returns null on a thread without a dispatcher queue, so the view model
    /// has to be constructed on the UI thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;

    private string _searchFilter = string.Empty;
    private TerminalTabViewModel? _selectedTab;
    private bool _isSidebarOpen = true;
    private bool _isBroadcastDialogOpen = false;
    private bool _isSnippetsPaneOpen = false;
    private bool _isSftpPaneOpen = false;
    private SftpViewModel? _currentSftp;
    private AppSettings _settings = new();

    /// <summary>
    /// Master list of wrappers. The two collections below are rebuilt from it on every filter pass.
    /// </summary>
    public ObservableCollection<SessionItemViewModel> Sessions { get; } = new();
    public ObservableCollection<SessionItemViewModel> FilteredSessions { get; } = new();
    public ObservableCollection<SessionFolderGroup> GroupedSessions { get; } = new();
    public ObservableCollection<FolderItem> Folders { get; } = new();
    public ObservableCollection<TerminalTabViewModel> Tabs { get; } = new();
    public ObservableCollection<CommandSnippet> Snippets { get; } = new();
    public ObservableCollection<BroadcastSessionTarget> BroadcastTargets { get; } = new();

    public TerminalTabViewModel? SelectedTab
    {
        get => _selectedTab;
        // Raises HasActiveSession, ActiveHostDisplay and the two visibilities along with
        // SelectedTab, because all are computed from it.
        set
        {
            if (_selectedTab != value)
            {
                _selectedTab = value;
                OnPropertyChanged(nameof(SelectedTab));
                OnPropertyChanged(nameof(HasActiveSession));
                OnPropertyChanged(nameof(ActiveHostDisplay));
                OnPropertyChanged(nameof(EmptyStateVisibility));
                OnPropertyChanged(nameof(ActiveSessionVisibility));
            }
        }
    }

    public bool HasActiveSession => SelectedTab != null;
    public string ActiveHostDisplay => SelectedTab?.Config.DisplayHost ?? "No Active Session";

    public Visibility EmptyStateVisibility => HasActiveSession ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ActiveSessionVisibility => HasActiveSession ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SftpDrawerVisibility => IsSftpPaneOpen ? Visibility.Visible : Visibility.Collapsed;

    public string SearchFilter
    {
        get => _searchFilter;
        // The equality check skips a full filter rebuild when the same text is set again.
        set
        {
            if (_searchFilter != value)
            {
                _searchFilter = value;
                OnPropertyChanged(nameof(SearchFilter));
                ApplySessionFilter();
            }
        }
    }

    public bool IsSidebarOpen
    {
        get => _isSidebarOpen;
        // Unlike SearchFilter, these pane setters raise a change notification even when the value
        // is unchanged.
        set
        {
            _isSidebarOpen = value;
            OnPropertyChanged(nameof(IsSidebarOpen));
        }
    }

    public bool IsBroadcastDialogOpen
    {
        get => _isBroadcastDialogOpen;
        set
        {
            _isBroadcastDialogOpen = value;
            OnPropertyChanged(nameof(IsBroadcastDialogOpen));
        }
    }

    public bool IsSnippetsPaneOpen
    {
        get => _isSnippetsPaneOpen;
        set
        {
            _isSnippetsPaneOpen = value;
            OnPropertyChanged(nameof(IsSnippetsPaneOpen));
        }
    }

    public bool IsSftpPaneOpen
    {
        get => _isSftpPaneOpen;
        set
        {
            _isSftpPaneOpen = value;
            OnPropertyChanged(nameof(IsSftpPaneOpen));
            OnPropertyChanged(nameof(SftpDrawerVisibility));
        }
    }

    public SftpViewModel? CurrentSftp
    {
        get => _currentSftp;
        set { _currentSftp = value; OnPropertyChanged(nameof(CurrentSftp)); }
    }

    public AppSettings Settings
    {
        get => _settings;
        set { _settings = value; OnPropertyChanged(nameof(Settings)); }
    }

    public MainViewModel(ISessionRepository? repo = null)
    {
        // Without an injected repository, the SQLite-backed one is used.
        _repo = repo ?? new SqliteSessionRepository();
        _dispatcher = DispatcherQueue.GetForCurrentThread();
    }

    public async Task InitializeAsync()
    {
        // The repository is initialised before any read. Settings are loaded before the lists so
        // that Settings is ready for tabs opened afterwards.
        await _repo.InitializeAsync();

        Settings = await _repo.GetSettingsAsync();

        await LoadFoldersAsync();
        await LoadSessionsAsync();
        await LoadSnippetsAsync();

        // When no sessions are stored, two demo entries are saved and the list is reloaded so they
        // appear. This happens on any start with an empty store, not only the first one.
        if (Sessions.Count == 0)
        {
            var demo1 = new SshSessionConfig
            {
                Name = "Production Gateway (Demo)",
                Host = "127.0.0.1",
                Port = 22,
                Username = "admin",
                FolderId = "Production",
                ColorLabel = "#D13438",
                IsFavorite = true,
                Tags = new() { "prod", "gateway", "linux" }
            };
            var demo2 = new SshSessionConfig
            {
                Name = "Staging App Node",
                Host = "192.168.1.50",
                Port = 2222,
                Username = "deploy",
                FolderId = "Development",
                ColorLabel = "#0078D4",
                Tags = new() { "staging", "docker" }
            };
            await _repo.SaveSessionAsync(demo1);
            await _repo.SaveSessionAsync(demo2);
            await LoadSessionsAsync();
        }
    }

    public async Task LoadSessionsAsync()
    {
        var items = await _repo.GetAllSessionsAsync();
        // Each load creates fresh wrappers, so a Status set on a previous wrapper does not carry
        // over: new ones start Idle.
        Sessions.Clear();
        foreach (var item in items)
            Sessions.Add(new SessionItemViewModel(item));
        ApplySessionFilter();
    }

    public async Task LoadFoldersAsync()
    {
        var folders = await _repo.GetAllFoldersAsync();
        Folders.Clear();
        foreach (var f in folders)
            Folders.Add(f);
    }

    public async Task LoadSnippetsAsync()
    {
        var snippets = await _repo.GetAllSnippetsAsync();
        Snippets.Clear();
        foreach (var s in snippets)
            Snippets.Add(s);
    }

    /// <summary>
    /// Rebuilds both views from Sessions. For example, a filter of "  Prod " becomes "prod" and
    /// matches any session whose name, host, username, folder or any tag contains it. A matching
    /// favourite is added to the favourites group and also to its folder group. A blank folder goes
    /// under "General". Because the dictionary ignores case, "Production" and "production" merge
    /// into one group named after the first spelling seen. Favourites come first, but only when
    /// non-empty, and folder groups follow sorted case-insensitively.
    /// </summary>
    public void ApplySessionFilter()
    {
        FilteredSessions.Clear();
        GroupedSessions.Clear();

        var q = _searchFilter.Trim().ToLowerInvariant();

        var favGroup = new SessionFolderGroup { FolderName = "★ Favorites" };
        var folderDict = new Dictionary<string, SessionFolderGroup>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in Sessions)
        {
            var matchSearch = string.IsNullOrEmpty(q) ||
                              item.Name.ToLowerInvariant().Contains(q) ||
                              item.Host.ToLowerInvariant().Contains(q) ||
                              item.Username.ToLowerInvariant().Contains(q) ||
                              item.FolderId.ToLowerInvariant().Contains(q) ||
                              item.Tags.Any(t => t.ToLowerInvariant().Contains(q));

            // Skipped sessions are left out of FilteredSessions as well as the groups, so both
            // views always agree.
            if (!matchSearch) continue;

            FilteredSessions.Add(item);

            if (item.IsFavorite)
            {
                favGroup.Sessions.Add(item);
            }

            var folderKey = string.IsNullOrWhiteSpace(item.FolderId) ? "General" : item.FolderId.Trim();
            if (!folderDict.TryGetValue(folderKey, out var group))
            {
                group = new SessionFolderGroup { FolderName = folderKey };
                folderDict[folderKey] = group;
            }
            group.Sessions.Add(item);
        }

        if (favGroup.Sessions.Count > 0)
            GroupedSessions.Add(favGroup);

        foreach (var grp in folderDict.Values.OrderBy(g => g.FolderName, StringComparer.OrdinalIgnoreCase))
            GroupedSessions.Add(grp);
    }

    public async Task ConnectSessionAsync(SshSessionConfig config)
    {
        var tab = new TerminalTabViewModel(config, Settings);
        // The handler is attached before ConnectAsync so that a challenge raised during connection
        // reaches the UI. It captures this tab so listeners know which tab is asking.
        tab.Session.HostKeyChallengeReceived += (s, e) =>
        {
            _dispatcher.TryEnqueue(() =>
            {
                HostKeyChallengeRequested?.Invoke(this, (tab, e));
            });
        };

        // The tab is added and selected before the connection attempt, so it shows while
        // connecting.
        Tabs.Add(tab);
        SelectedTab = tab;

        await tab.ConnectAsync();

        // The timestamp is stamped and persisted only after ConnectAsync returns. If ConnectAsync
        // throws, nothing is saved.
        config.LastConnectedUtc = DateTime.UtcNow;
        await _repo.SaveSessionAsync(config);
    }

    public async Task CloseTabAsync(TerminalTabViewModel tab)
    {
        // Disconnect, remove and dispose happen in that order. Selection moves to the last
        // remaining tab, or to null, only when the closed tab was the selected one.
        await tab.DisconnectAsync();
        Tabs.Remove(tab);
        tab.Dispose();

        if (SelectedTab == tab)
        {
            SelectedTab = Tabs.LastOrDefault();
        }
    }

    public async Task DuplicateTabAsync(TerminalTabViewModel tab)
    {
        // Passes resetId false, unlike CloneSessionAsync. The save at the end of
        // ConnectSessionAsync then writes this config.
        var cloneConfig = tab.Config.Clone(resetId: false);
        await ConnectSessionAsync(cloneConfig);
    }

    public async Task CloseOtherTabsAsync(TerminalTabViewModel keepTab)
    {
        // Snapshotting with ToList is required, because CloseTabAsync removes from Tabs and
        // changing a collection while enumerating it throws.
        var others = Tabs.Where(t => t != keepTab).ToList();
        foreach (var t in others)
        {
            await CloseTabAsync(t);
        }
        // Reasserted because closing other tabs can never leave selection anywhere else, and
        // SelectedTab may be null if keepTab was not selected.
        SelectedTab = keepTab;
    }

    public async Task DisconnectActiveTabAsync()
    {
        if (SelectedTab != null)
            await SelectedTab.DisconnectAsync();
    }

    public async Task ReconnectActiveTabAsync()
    {
        if (SelectedTab != null)
            await SelectedTab.ReconnectAsync();
    }

    public async Task OpenSftpForActiveSessionAsync(string? password = null)
    {
        // Without an active tab this is a silent no-op. Otherwise any previous CurrentSftp is
        // replaced, and the pane opens before the connection finishes.
        if (SelectedTab == null) return;
        CurrentSftp = new SftpViewModel();
        IsSftpPaneOpen = true;
        await CurrentSftp.ConnectAsync(SelectedTab.Config, password);
    }

    public void OpenBroadcastDialog()
    {
        BroadcastTargets.Clear();
        // Every open tab is listed and preselected, disconnected ones included. IsConnected is
        // only recorded here, not used to filter.
        foreach (var tab in Tabs)
        {
            BroadcastTargets.Add(new BroadcastSessionTarget
            {
                SessionId = tab.TabId,
                Name = tab.Title,
                Host = tab.Config.Host,
                IsSelected = true,
                IsConnected = tab.Status == ConnectionStatus.Connected
            });
        }
        IsBroadcastDialogOpen = true;
    }

    public async Task ExecuteBroadcastCommandAsync(string commandText)
    {
        // Tabs are matched to ticked targets by TabId. Sends run one after another with a newline
        // appended. If a send throws, later tabs receive nothing and the dialog stays open.
        var targets = Tabs.Where(t => BroadcastTargets.Any(b => b.SessionId == t.TabId && b.IsSelected)).ToList();
        foreach (var t in targets)
        {
            await t.Session.SendInputAsync(commandText + "\n");
        }
        IsBroadcastDialogOpen = false;
    }

    public async Task ExecuteSnippetAsync(CommandSnippet snippet)
    {
        if (SelectedTab != null)
        {
            // Appends a newline so the shell runs the snippet. With no selected tab nothing is
            // sent.
            await SelectedTab.Session.SendInputAsync(snippet.CommandText + "\n");
        }
    }

    public async Task SaveNewSessionAsync(SshSessionConfig config)
    {
        await _repo.SaveSessionAsync(config);
        await LoadSessionsAsync();
    }

    public async Task DeleteSessionAsync(string id)
    {
        await _repo.DeleteSessionAsync(id);
        await LoadSessionsAsync();
    }

    public async Task CloneSessionAsync(SessionItemViewModel item)
    {
        var clone = item.Config.Clone(resetId: true);
        await _repo.SaveSessionAsync(clone);
        await LoadSessionsAsync();
    }

    public async Task ToggleFavoriteAsync(SessionItemViewModel item)
    {
        // The flag is flipped on the shared config object in place before saving, then the list is
        // rebuilt so the favourites group reflects it.
        item.Config.IsFavorite = !item.Config.IsFavorite;
        await _repo.SaveSessionAsync(item.Config);
        await LoadSessionsAsync();
    }

    public async Task SaveSnippetAsync(CommandSnippet snippet)
    {
        await _repo.SaveSnippetAsync(snippet);
        await LoadSnippetsAsync();
    }

    public async Task ExportEncryptedBackupAsync(string filePath, string passphrase)
    {
        // Exports from the repository rather than from the in-memory list, so sessions hidden by
        // the filter are included.
        var allSessions = await _repo.GetAllSessionsAsync();
        var json = EncryptedBackupService.ExportEncrypted(allSessions, passphrase);
        await System.IO.File.WriteAllTextAsync(filePath, json);
    }

    public async Task<int> ImportEncryptedBackupAsync(string filePath, string passphrase)
    {
        var json = await System.IO.File.ReadAllTextAsync(filePath);
        var imported = EncryptedBackupService.ImportEncrypted(json, passphrase);
        return await SaveImportedSessionsAsync(imported);
    }

    public async Task SaveSettingsAsync()
    {
        await _repo.SaveSettingsAsync(Settings);
    }

    public async Task<SavedCredentialMeta> SaveCredentialAsync(string label, string username, string secret)
    {
        var meta = new SavedCredentialMeta
        {
            Id = Guid.NewGuid().ToString(),
            Label = label.Trim(),
            Username = username.Trim(),
            CreatedUtc = DateTime.UtcNow
        };

        // The secret is stored first. If that fails, no metadata is added to settings.
        await _credService.StorePasswordAsync(meta.Id, secret);
        Settings.SavedCredentials.Add(meta);
        await _repo.SaveSettingsAsync(Settings);
        return meta;
    }

    public async Task<string?> RetrieveCredentialSecretAsync(string credentialId)
    {
        return await _credService.RetrievePasswordAsync(credentialId);
    }

    public async Task DeleteCredentialAsync(string credentialId)
    {
        await _credService.DeletePasswordAsync(credentialId);
        // Removes every metadata entry with this id, then persists settings.
        Settings.SavedCredentials.RemoveAll(c => c.Id == credentialId);
        await _repo.SaveSettingsAsync(Settings);
    }

    public async Task<int> ImportFromPuttyAsync()
    {
        var imported = PuTTYSessionImporter.ImportFromRegistry();
        return await SaveImportedSessionsAsync(imported);
    }

    public async Task<int> ImportFromKittyIniAsync(string filePath)
    {
        return await SaveImportedSessionsAsync(KiTTYSessionImporter.ImportFromIni(await System.IO.File.ReadAllTextAsync(filePath)));
    }

    public async Task<int> ImportFromOpenSshConfigAsync()
    {
        var sshDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        var configPath = System.IO.Path.Combine(sshDir, "config");
        // Reads %USERPROFILE%\.ssh\config. When the file is absent, returns 0 without reloading
        // anything.
        if (!System.IO.File.Exists(configPath)) return 0;

        var content = await System.IO.File.ReadAllTextAsync(configPath);
        var imported = OpenSshConfigImporter.ImportFromConfig(content);
        return await SaveImportedSessionsAsync(imported);
    }

    /// <summary>
    /// Each imported session is saved in turn and the list reloads once at the end. The returned
    /// count is the number imported, not a count of new rows.
    /// </summary>
    private async Task<int> SaveImportedSessionsAsync(List<SshSessionConfig> imported)
    {
        foreach (var session in imported)
        {
            await _repo.SaveSessionAsync(session);
        }
        await LoadSessionsAsync();
        return imported.Count;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Always raised on the UI thread via the dispatcher. It carries the originating tab so the
    /// handler can answer that tab's challenge.
    /// </summary>
    public event EventHandler<(TerminalTabViewModel Tab, HostKeyChallengeEventArgs Args)>? HostKeyChallengeRequested;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
