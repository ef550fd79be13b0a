using System.Collections.ObjectModel;

namespace ZalveBex.App.ViewModels;

/// <summary>
/// One group of the grouped session list: a folder (or the favourites) with its sessions.
/// </summary>
public class SessionFolderGroup
{
    public string FolderName { get; set; } = string.Empty;
    public ObservableCollection<SessionItemViewModel> Sessions { get; } = new();
}

/// <summary>
/// An open tab as offered in the broadcast dialog; IsSelected decides whether it gets the command.
/// </summary>
public class BroadcastSessionTarget
{
    public string SessionId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
    public bool IsConnected { get; set; }
}
