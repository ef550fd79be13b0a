using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ZalveBex.App.ViewModels;
using Windows.Storage.Pickers;
using ZalveBex.Core.Models;
using System.Threading.Tasks;

namespace ZalveBex.App.Controls;

public sealed partial class SftpControl : UserControl
{
    /// <summary>
    /// Null whenever DataContext is not an SftpViewModel, so every handler checks it first.
    /// </summary>
    public SftpViewModel? ViewModel => DataContext as SftpViewModel;

    public SftpControl()
    {
        InitializeComponent();
    }

    private async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.LoadLocalFiles(ViewModel.LocalCurrentPath);
            // ConfigureAwait(true) resumes on the UI thread, which the bound view model updates
            // rely on.
            await ViewModel.RefreshRemoteFilesAsync().ConfigureAwait(true);
        }
    }

    private void OnLocalUpClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        var current = ViewModel.LocalCurrentPath;
        // GetParent returns null at a drive root, so Up does nothing there.
        var parent = System.IO.Directory.GetParent(current)?.FullName;
        if (parent is not null)
        {
            ViewModel.LoadLocalFiles(parent);
        }
    }

    private void OnLocalItemDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Acts on the current selection, not the tapped element. Double-tapping a file does
        // nothing.
        if (ViewModel is not null && LocalListView.SelectedItem is SftpFileItem item && item.IsDirectory)
        {
            ViewModel.LoadLocalFiles(item.FullPath);
        }
    }

    private async void OnRemoteUpClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        var current = ViewModel.RemoteCurrentPath.TrimEnd('/');
        var lastSlash = current.LastIndexOf('/');
        // Strips a trailing slash, then cuts at the last one. For example, "/home/user/" gives
        // "/home", "/home" gives "/", and "/" (which trims to "", index -1) stays "/".
        var parent = lastSlash <= 0 ? "/" : current[..lastSlash];
        await ViewModel.NavigateRemoteAsync(parent).ConfigureAwait(true);
    }

    private async void OnRemoteItemDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (ViewModel is not null && RemoteListView.SelectedItem is SftpFileItem item && item.IsDirectory)
        {
            await ViewModel.NavigateRemoteAsync(item.FullPath).ConfigureAwait(true);
        }
    }

    private async void OnUploadClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null && LocalListView.SelectedItem is SftpFileItem item)
        {
            await ViewModel.UploadFileAsync(item).ConfigureAwait(true);
        }
    }

    private async void OnDownloadClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null && RemoteListView.SelectedItem is SftpFileItem item)
        {
            await ViewModel.DownloadFileAsync(item).ConfigureAwait(true);
        }
    }

    private async void OnNewRemoteFolderClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            var input = new TextBox
            {
                Header = "Folder Name",
                Text = "new_folder"
            };

            var dialog = new ContentDialog
            {
                Title = "Create Remote Directory",
                Content = input,
                PrimaryButtonText = "Create",
                CloseButtonText = "Cancel",
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();
            // A cancelled dialog or a blank name creates nothing. Surrounding whitespace is
            // trimmed.
            if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(input.Text))
            {
                await ViewModel.CreateRemoteDirectoryAsync(input.Text.Trim()).ConfigureAwait(true);
            }
        }
    }

    private async void OnDeleteRemoteClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null && RemoteListView.SelectedItem is SftpFileItem item)
        {
            var dialog = new ContentDialog
            {
                Title = "Confirm Remote Deletion",
                Content = $"Are you sure you want to permanently delete remote file '{item.Name}'?",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                await ViewModel.DeleteRemoteItemAsync(item).ConfigureAwait(true);
            }
        }
    }
}
