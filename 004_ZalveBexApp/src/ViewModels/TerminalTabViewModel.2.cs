using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using ZalveBex.Core.Events;
using ZalveBex.Core.Models;
using ZalveBex.SSH;
using ZalveBex.App.Services;

namespace ZalveBex.App.ViewModels;

/// <summary>ViewModel representing a single terminal connection tab.</summary>
public class TerminalTabViewModel : INotifyPropertyChanged, IDisposable
{
    private string _title;
    private ConnectionStatus _status;
    private string _statusMessage = "Ready";
    private bool _isLoggingActive;
    private string _searchQuery = string.Empty;
    private int _searchMatchCount;
    private bool _isSearchOpen;
    private SplitOrientation _split;
    private TimeSpan _duration = TimeSpan.Zero;
    private DispatcherQueueTimer? _durationTimer;
    private readonly DispatcherQueue _dispatcher;

    public string TabId { get; } = Guid.NewGuid().ToString();
    public SshSessionConfig Config { get; }
    public OpenSshSession Session { get; }
    public OpenSshSession? SplitSession { get; private set; }

    public string Title
    {
        get => _title;
        set { _title = value; OnPropertyChanged(); }
    }

    public ConnectionStatus Status
    {
        get => _status;
        set
        {
            // Raises only on an actual change, and also refreshes the two derived properties.
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusDisplay));
                OnPropertyChanged(nameof(StatusBadgeColor));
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

    /// <summary>
    /// Reconnecting has no colour of its own and falls through to the grey used for Disconnected.
    /// </summary>
    public string StatusBadgeColor => Status switch
    {
        ConnectionStatus.Connected => "#107C41",
        ConnectionStatus.Connecting => "#FCE100",
        ConnectionStatus.Failed => "#D13438",
        _ => "#8A8886"
    };

    public Brush StatusBrush => UiBrushHelper.BrushFromHex(StatusBadgeColor);

    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(); }
    }

    public bool IsLoggingActive
    {
        get => _isLoggingActive;
        set { _isLoggingActive = value; OnPropertyChanged(); }
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set { _searchQuery = value; OnPropertyChanged(); }
    }

    public int SearchMatchCount
    {
        get => _searchMatchCount;
        set { _searchMatchCount = value; OnPropertyChanged(); }
    }

    public bool IsSearchOpen
    {
        get => _isSearchOpen;
        set { _isSearchOpen = value; OnPropertyChanged(); }
    }

    public SplitOrientation Split
    {
        get => _split;
        set { _split = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsSplit)); }
    }

    public bool IsSplit => Split != SplitOrientation.None;

    /// <summary>
    /// hh is the hours within a day, so a 25-hour session shows 01:00:00.
    /// </summary>
    public string DurationDisplay => _duration.ToString(@"hh\:mm\:ss");

    public TerminalTabViewModel(SshSessionConfig config, AppSettings? settings = null)
    {
        Config = config;
        _title = config.Name;
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        Session = new OpenSshSession(config, settings);
        Session.StateChanged += OnSessionStateChanged;
        Session.Parser.TitleChanged += OnTerminalTitleChanged;
    }

    public async Task ConnectAsync()
    {
        try
        {
            await Session.ConnectAsync();
            // The timer starts only after a successful connect. A failed connect leaves its
            // message in StatusMessage and is not rethrown.
            StartDurationTimer();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    public async Task ReconnectAsync()
    {
        // Reconnecting goes through ConnectAsync, so the duration restarts from zero.
        await Session.DisconnectAsync();
        await ConnectAsync();
    }

    public async Task DisconnectAsync()
    {
        StopDurationTimer();
        await Session.DisconnectAsync();
        // The split session is disconnected but kept, so a later EnableSplitAsync reuses it
        // instead of creating another.
        if (SplitSession != null)
        {
            await SplitSession.DisconnectAsync();
        }
    }

    public async Task EnableSplitAsync(SplitOrientation orientation)
    {
        // Split is set before connecting so the layout changes at once. A second call only changes
        // the orientation.
        Split = orientation;
        if (SplitSession == null)
        {
            var clonedConfig = Config.Clone(false);
            SplitSession = new OpenSshSession(clonedConfig);
            await SplitSession.ConnectAsync();
        }
    }

    public void CloseSplit()
    {
        Split = SplitOrientation.None;
        // Disposed and cleared so the next split opens a fresh session.
        SplitSession?.Dispose();
        SplitSession = null;
    }

    private void StartDurationTimer()
    {
        _duration = TimeSpan.Zero;
        _durationTimer = _dispatcher.CreateTimer();
        _durationTimer.Interval = TimeSpan.FromSeconds(1);
        _durationTimer.Tick += (s, e) =>
        {
            // Duration counts timer ticks, not elapsed wall time.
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
        // State and title events are handled on the tab's dispatcher so bound properties change on
        // the UI thread.
        _dispatcher.TryEnqueue(() =>
        {
            Status = e.NewStatus;
            if (!string.IsNullOrEmpty(e.Message)) StatusMessage = e.Message!;
            if (e.NewStatus != ConnectionStatus.Connected)
            {
                StopDurationTimer();
            }
        });
    }

    private void OnTerminalTitleChanged(string newTitle)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!string.IsNullOrWhiteSpace(newTitle))
            {
                // Titles over 25 characters become the first 22 plus "...", 25 in total. Blank
                // titles are ignored.
                Title = newTitle.Length > 25 ? newTitle[..22] + "..." : newTitle;
            }
        });
    }

    public void Dispose()
    {
        StopDurationTimer();
        Session.StateChanged -= OnSessionStateChanged;
        Session.Dispose();
        SplitSession?.Dispose();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
