/*
 * Wraps one SSH terminal session for a tab. It turns session state changes into bindable status
 * text and colors, counts connected time with a one-second timer, shortens terminal titles for the
 * tab header, and retries dropped connections when settings allow. State and title events are
 * marshalled through the DispatcherQueue taken at construction. _userInitiatedDisconnect separates
 * deliberate disconnects from drops, and _isReconnecting keeps a second retry loop from starting.
 * A split pane is another instance of this class with a cloned config, and disconnecting and
 * disposing cascade to it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ZalveBex.Core.Events;
using ZalveBex.Core.Models;
using ZalveBex.App.Services;
using ZalveBex.SSH;

namespace ZalveBex.App.ViewModels;

/// <summary>
/// ViewModel wrapping an active SSH terminal tab.
/// Handles connection lifecycle, split state, connection timer, and search state.
/// </summary>
public class TerminalTabViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// A fresh GUID per instance, so a split pane gets its own id.
    /// </summary>
    public string TabId { get; } = Guid.NewGuid().ToString();
    public SshSessionConfig Config { get; }
    public OpenSshSession Session { get; }
    /// <summary>
    /// Null until EnableSplitAsync creates the split pane.
    /// </summary>
    public OpenSshSession? SplitSession => SplitTab?.Session;

    private string _title;
    public string Title
    {
        get => _title;
        set { _title = value; OnPropertyChanged(); }
    }

    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    public ConnectionStatus Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusDisplay));
                OnPropertyChanged(nameof(StatusBadgeColor));
                OnPropertyChanged(nameof(StatusBrush));
            }
        }
    }

    public string StatusDisplay => Status switch
    {
        ConnectionStatus.Connected => "Connected",
        ConnectionStatus.Connecting => "Connecting...",
        ConnectionStatus.Reconnecting => "Reconnecting...",
        ConnectionStatus.Failed => "Connection Failed",
        _ => "Disconnected"
    };

    public string StatusBadgeColor
    {
        get
        {
            // Reconnecting and Disconnected both fall to the grey default; only Connected,
            // Connecting and Failed get their own color.
            return Status switch
            {
                ConnectionStatus.Connected => "#107C41",
                ConnectionStatus.Connecting => "#FCE100",
                ConnectionStatus.Failed => "#D13438",
                _ => "#8A8886"
            };
        }
    }

    /// <summary>
    /// A new brush is built from the hex string on each read, so "#107C41" becomes RGB 16, 124, 65.
    /// </summary>
    public Brush StatusBrush => UiBrushHelper.BrushFromHex(StatusBadgeColor);

    private string _statusMessage = "Ready";
    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(); }
    }

    private bool _isLoggingActive;
    public bool IsLoggingActive
    {
        get => _isLoggingActive;
        set { _isLoggingActive = value; OnPropertyChanged(); }
    }

    private string _searchQuery = string.Empty;
    public string SearchQuery
    {
        get => _searchQuery;
        set { _searchQuery = value; OnPropertyChanged(); }
    }

    private int _searchMatchCount;
    public int SearchMatchCount
    {
        get => _searchMatchCount;
        set { _searchMatchCount = value; OnPropertyChanged(); }
    }

    private bool _isSearchOpen;
    public bool IsSearchOpen
    {
        get => _isSearchOpen;
        set { _isSearchOpen = value; OnPropertyChanged(); }
    }

    private SplitOrientation _split = SplitOrientation.None;
    public SplitOrientation Split
    {
        get => _split;
        set
        {
            if (_split != value)
            {
                _split = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsSplit));
                OnPropertyChanged(nameof(SplitHorizontalVisibility));
                OnPropertyChanged(nameof(SplitVerticalVisibility));
                OnPropertyChanged(nameof(IsSplitVisibility));
            }
        }
    }

    public bool IsSplit => _split != SplitOrientation.None;

    public Visibility IsSplitVisibility => IsSplit ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SplitHorizontalVisibility => _split == SplitOrientation.Horizontal ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SplitVerticalVisibility => _split == SplitOrientation.Vertical ? Visibility.Visible : Visibility.Collapsed;

    private TimeSpan _duration = TimeSpan.Zero;
    /// <summary>
    /// The custom format shows only the hours component, so whole days are dropped: 25 hours reads
    /// 01:00:00.
    /// </summary>
    public string DurationDisplay => _duration.ToString(@"hh\:mm\:ss");

    private DispatcherQueueTimer? _durationTimer;
    private readonly DispatcherQueue _dispatcher;
    private readonly AppSettings? _settings;
    /// <summary>
    /// Set by each deliberate disconnect path so the Disconnected event that follows does not start
    /// auto-reconnect; ConnectAsync clears it.
    /// </summary>
    private bool _userInitiatedDisconnect;
    /// <summary>
    /// True while TryAutoReconnectAsync runs, so further Disconnected events during its attempts do
    /// not start a second loop.
    /// </summary>
    private bool _isReconnecting;
    private TerminalTabViewModel? _splitTab;

    public TerminalTabViewModel? SplitTab
    {
        get => _splitTab;
        private set { _splitTab = value; OnPropertyChanged(); }
    }

    public TerminalTabViewModel(SshSessionConfig config, AppSettings? settings = null)
    {
        Config = config;
        _settings = settings;
        _title = config.Name;
        // Must run on a thread with a DispatcherQueue, because the state and title handlers and
        // the duration timer all use it.
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        Session = new OpenSshSession(config, settings, null);
        Session.StateChanged += OnSessionStateChanged;
        Session.Parser.TitleChanged += OnTerminalTitleChanged;
    }

    public async Task ConnectAsync()
    {
        _userInitiatedDisconnect = false;
        try
        {
            // The timer starts only if the connect returns without throwing; a failure leaves the
            // exception message in StatusMessage.
            await Session.ConnectAsync();
            StartDurationTimer();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    public async Task ReconnectAsync()
    {
        // Marks the disconnect as deliberate so it is not treated as a drop; ConnectAsync below
        // clears the flag again.
        _userInitiatedDisconnect = true;
        await Session.DisconnectAsync();
        await ConnectAsync();
    }

    public async Task DisconnectAsync()
    {
        _userInitiatedDisconnect = true;
        StopDurationTimer();
        await Session.DisconnectAsync();
        if (SplitTab != null)
        {
            await SplitTab.DisconnectAsync();
        }
    }

    public async Task EnableSplitAsync(SplitOrientation orientation)
    {
        // None means close, so the split pane is disposed rather than kept.
        if (orientation == SplitOrientation.None)
        {
            CloseSplit();
            return;
        }

        Split = orientation;
        // An existing split pane is kept and only the orientation changes, so switching from
        // horizontal to vertical opens no second connection.
        if (SplitTab == null)
        {
            // The pane gets its own cloned config and a fresh session, connected on its own.
            var splitConfig = Config.Clone(false);
            SplitTab = new TerminalTabViewModel(splitConfig, _settings);
            await SplitTab.ConnectAsync();
        }
    }

    public void CloseSplit()
    {
        Split = SplitOrientation.None;
        SplitTab?.Dispose();
        SplitTab = null;
    }

    private void StartDurationTimer()
    {
        // Each start resets the count, so after a reconnect the display shows time since that
        // connection, not since the tab opened.
        _duration = TimeSpan.Zero;
        StopDurationTimer();
        _durationTimer = _dispatcher.CreateTimer();
        _durationTimer.Interval = TimeSpan.FromSeconds(1);
        _durationTimer.Tick += (s, e) =>
        {
            // The display advances one second per tick, counting ticks rather than reading a
            // clock.
            _duration = _duration.Add(TimeSpan.FromSeconds(1));
            OnPropertyChanged(nameof(DurationDisplay));
        };
        _durationTimer.Start();
    }

    private void StopDurationTimer()
    {
        _durationTimer?.Stop();
        _durationTimer = null;
    }

    private void OnSessionStateChanged(object? sender, SessionStateChangedEventArgs e)
    {
        // Read when the change is raised, since a reconnect clears the flag before the queued
        // update runs.
        bool userInitiated = _userInitiatedDisconnect;
        _dispatcher.TryEnqueue(() =>
        {
            Status = e.NewStatus;
            if (!string.IsNullOrEmpty(e.Message))
            {
                StatusMessage = e.Message;
            }

            // Any status other than Connected stops the timer, including Reconnecting.
            if (e.NewStatus != ConnectionStatus.Connected)
            {
                StopDurationTimer();
            }

            // Auto-reconnect needs a Disconnected status, no deliberate disconnect and no retry
            // loop already running; the AutoReconnect setting then decides.
            if (e.NewStatus == ConnectionStatus.Disconnected && !userInitiated && !_isReconnecting)
            {
                if (_settings?.AutoReconnect == true)
                {
                    // The task is discarded, and connect exceptions are swallowed inside its loop.
                    _ = TryAutoReconnectAsync();
                }
            }
        });
    }

    private async Task TryAutoReconnectAsync()
    {
        _isReconnecting = true;
        // At least one attempt even if the setting is zero or negative.
        var maxAttempts = Math.Max(1, _settings?.MaxReconnectAttempts ?? 3);
        try
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                if (_userInitiatedDisconnect || Status == ConnectionStatus.Connected)
                {
                    break;
                }

                Status = ConnectionStatus.Reconnecting;
                StatusMessage = $"Reconnecting ({attempt}/{maxAttempts})...";
                // Linear backoff of attempt × 2 seconds: with 3 attempts the waits are 2, 4 and 6
                // seconds.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2));

                // Checked again after the wait, so a disconnect or dispose during the delay stops
                // the retry.
                if (_userInitiatedDisconnect)
                {
                    break;
                }

                try
                {
                    await Session.ConnectAsync();
                    // Reads Session.Status directly rather than the Status property, which changes
                    // only when the dispatched state handler runs.
                    if (Session.Status == ConnectionStatus.Connected)
                    {
                        StartDurationTimer();
                        return;
                    }
                }
                catch
                {
                    // Keep retrying up to maxAttempts.
                }
            }
        }
        finally
        {
            // Cleared on every exit, whether by success, break or the end of the loop, so a later
            // drop can start a new loop.
            _isReconnecting = false;
        }
    }

    private void OnTerminalTitleChanged(string newTitle)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!string.IsNullOrWhiteSpace(newTitle))
            {
                // Titles over 25 characters become the first 22 plus "...", 25 in total. A
                // 30-character title shows 22 characters and the ellipsis, and blank titles are
                // ignored.
                Title = newTitle.Length > 25 ? newTitle[..22] + "..." : newTitle;
            }
        });
    }

    public void Dispose()
    {
        // Marks the teardown as deliberate and unhooks the state handler before disposing the
        // session, so the resulting disconnect cannot start auto-reconnect.
        _userInitiatedDisconnect = true;
        StopDurationTimer();
        Session.StateChanged -= OnSessionStateChanged;
        Session.Dispose();
        SplitTab?.Dispose();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? prop = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
