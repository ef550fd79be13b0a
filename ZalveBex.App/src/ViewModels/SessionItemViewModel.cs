/*
 * Wraps one saved session config for display in the session list. The identifying and display
 * properties read straight through to Config on every access. The only local state is a connection
 * Status, whose change also raises notifications for its text and colour.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.UI.Xaml.Media;
using ZalveBex.Core.Events;
using ZalveBex.Core.Models;

namespace ZalveBex.App.ViewModels;

public class SessionItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Read-through properties raise no notifications when Config changes. The main view model
    /// instead rebuilds these wrappers after each save.
    /// </summary>
    public SshSessionConfig Config { get; }
    public string Id => Config.Id;
    public string Name => Config.Name;
    public string Host => Config.Host;
    public int Port => Config.Port;
    public string Username => Config.Username;
    public string DisplayHost => Config.DisplayHost;
    public string ColorLabel => Config.ColorLabel;
    public bool IsFavorite => Config.IsFavorite;
    public string FolderId => Config.FolderId;
    public List<string> Tags => Config.Tags;

    private ConnectionStatus _status = ConnectionStatus.Idle;
    public ConnectionStatus Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Connected, Connecting, Reconnecting and Failed get their own text. Idle and any other value
    /// fall through to "Idle".
    /// </summary>
    public string StatusText => _status switch
    {
        ConnectionStatus.Connected    => "Connected",
        ConnectionStatus.Connecting   => "Connecting...",
        ConnectionStatus.Reconnecting => "Reconnecting...",
        ConnectionStatus.Failed       => "Failed",
        _                             => "Idle"
    };

    /// <summary>
    /// Hex colour strings consumed by StatusBrush. Every value not listed takes the last one.
    /// </summary>
    public string StatusColor => _status switch
    {
        ConnectionStatus.Connected    => "#107C41",
        ConnectionStatus.Connecting   => "#FCE100",
        ConnectionStatus.Reconnecting => "#FF8C00",
        ConnectionStatus.Failed       => "#D13438",
        _                             => "#8A8886"
    };

    /// <summary>
    /// A new brush is built from the hex string on each read.
    /// </summary>
    public Brush StatusBrush => Services.UiBrushHelper.BrushFromHex(StatusColor);
    public Brush ColorBrush => Services.UiBrushHelper.BrushFromHex(ColorLabel);

    /// <summary>
    /// Converts the stored UTC time to local time using the general short date-time format "g".
    /// Null shows "Never".
    /// </summary>
    public string LastConnectedDisplay => Config.LastConnectedUtc.HasValue
        ? Config.LastConnectedUtc.Value.ToLocalTime().ToString("g")
        : "Never";

    public SessionItemViewModel(SshSessionConfig config)
    {
        Config = config;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
