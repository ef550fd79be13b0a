/*
 * Turns the toolbar, double-tap, context-menu and drag-and-drop events of a two-pane file browser
 * into calls on the view model taken from DataContext. Local browsing runs synchronously through
 * LoadLocalFiles, while server listing, transfers and edits are awaited. Toolbar handlers act on a
 * ListView's current selection, but context-menu handlers take the item from the clicked entry's
 * Tag, so they act on the right-clicked row even if it isn't selected. Rename, permissions and
 * delete from both routes share the same dialog helpers. When DataContext is not an SftpViewModel,
 * ViewModel is null and the handlers or their helpers do nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZalveBex.App.ViewModels;
using ZalveBex.Core.Models;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ZalveBex.App.Controls;

public sealed partial class SftpControl : UserControl
{
    /// <summary>
    /// Read from DataContext on every access; null when DataContext is unset or of another type.
    /// </summary>
    public SftpViewModel? ViewModel => DataContext as SftpViewModel;

    public SftpControl()
    {
        this.InitializeComponent();
        // x:Bind reads ViewModel once; a new SftpViewModel handed in as DataContext needs a rebind.
        DataContextChanged += (_, _) => Bindings.Update();
    }

    /// <summary>
    /// The local list reloads before the remote refresh is awaited, so the local pane is already
    /// updated when a slow or failing remote listing is still pending.
    /// </summary>
    private async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            ViewModel.LoadLocalFiles(ViewModel.LocalCurrentPath);
            await ViewModel.RefreshRemoteFilesAsync();
        }
    }

    private void OnLocalUpClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        // GetParent returns null at a drive root such as C:\, so Up does nothing there.
        var dirInfo = Directory.GetParent(ViewModel.LocalCurrentPath);
        if (dirInfo != null)
            ViewModel.LoadLocalFiles(dirInfo.FullName);
    }

    private void OnLocalItemDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Uses the selected item, not the element under the pointer; files are ignored and only
        // directories are entered.
        if (ViewModel == null || LocalListView.SelectedItem is not SftpFileItem item) return;
        if (item.IsDirectory)
        {
            ViewModel.LoadLocalFiles(item.FullPath);
        }
    }

    private async void OnRemoteUpClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        // Parent is found by string work on the remote path. For "/home/user/docs/", trimming
        // gives "/home/user/docs", the last slash is at index 10, and the parent is "/home/user".
        // For "/home" the slash is at 0, and with no slash it is -1; both cases give "/".
        var path = ViewModel.RemoteCurrentPath.TrimEnd('/');
        var lastSlash = path.LastIndexOf('/');
        var parentPath = lastSlash <= 0 ? "/" : path.Substring(0, lastSlash);
        await ViewModel.NavigateRemoteAsync(parentPath);
    }

    private async void OnRemoteItemDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (ViewModel == null || RemoteListView.SelectedItem is not SftpFileItem item) return;
        if (item.IsDirectory)
        {
            await ViewModel.NavigateRemoteAsync(item.FullPath);
        }
    }

    private async void OnUploadClicked(object sender, RoutedEventArgs e)
    {
        // Requires a selection in the local pane; nothing happens without one.
        if (ViewModel == null || LocalListView.SelectedItem is not SftpFileItem item) return;
        await ViewModel.UploadFileAsync(item);
    }

    private async void OnBrowseUploadClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        // The "*" filter lets any file type be picked.
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, FileTypeFilter = { "*" } };
        // A desktop WinUI picker must be bound to a window handle before it is shown, so
        // Initialize has to run ahead of PickSingleFileAsync.
        var hwnd = WindowNative.GetWindowHandle(App.MainWindowInstance);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        // PickSingleFileAsync returns null when the user cancels.
        if (file != null)
        {
            await ViewModel.UploadLocalPathAsync(file.Path);
        }
    }

    private async void OnDownloadClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || RemoteListView.SelectedItem is not SftpFileItem item) return;
        await ViewModel.DownloadFileAsync(item);
    }

    private async void OnNewRemoteFolderClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;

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
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Cancel, or a blank or whitespace-only name, skips the call; otherwise the name is passed
        // trimmed.
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(input.Text))
        {
            await ViewModel.CreateRemoteDirectoryAsync(input.Text.Trim());
        }
    }

    private async void OnRenameRemoteClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || RemoteListView.SelectedItem is not SftpFileItem item) return;

        await RenameRemoteItemWithDialogAsync(item);
    }

    /// <summary>
    /// Shared by the toolbar button and the context menu; the context handler does no null check of
    /// its own, so this method checks ViewModel itself.
    /// </summary>
    private async Task RenameRemoteItemWithDialogAsync(SftpFileItem item)
    {
        if (ViewModel == null) return;

        var input = new TextBox
        {
            Header = "New Name",
            Text = item.Name
        };

        var dialog = new ContentDialog
        {
            Title = $"Rename '{item.Name}'",
            Content = input,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            XamlRoot = this.XamlRoot,
            DefaultButton = ContentDialogButton.Primary
        };

        var result = await dialog.ShowAsync();
        // The TextBox starts with the current name; a blank result is dropped and others are
        // trimmed.
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(input.Text))
        {
            await ViewModel!.RenameRemoteItemAsync(item, input.Text.Trim());
        }
    }

    private async void OnChmodRemoteClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || RemoteListView.SelectedItem is not SftpFileItem item) return;

        await ChmodRemoteItemWithDialogAsync(item);
    }

    private async Task ChmodRemoteItemWithDialogAsync(SftpFileItem item)
    {
        if (ViewModel == null) return;

        // The box always starts at 644, not at the item's current mode. This dialog checks no
        // octal form; it only rejects blank input.
        var input = new TextBox
        {
            Header = "Octal Permissions (e.g. 644, 755)",
            Text = "644"
        };

        var dialog = new ContentDialog
        {
            Title = $"Change Permissions — {item.Name}",
            Content = input,
            PrimaryButtonText = "Apply",
            CloseButtonText = "Cancel",
            XamlRoot = this.XamlRoot,
            DefaultButton = ContentDialogButton.Primary
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(input.Text))
        {
            await ViewModel!.ChmodRemoteItemAsync(item, input.Text.Trim());
        }
    }

    private async void OnRemoteContextDownloadClicked(object sender, RoutedEventArgs e)
    {
        // Tag is bound to the row's SftpFileItem, so the download targets the right-clicked row.
        if (ViewModel != null && sender is MenuFlyoutItem menuItem && menuItem.Tag is SftpFileItem item)
        {
            await ViewModel.DownloadFileAsync(item);
        }
    }

    private async void OnRemoteContextRenameClicked(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SftpFileItem item)
        {
            await RenameRemoteItemWithDialogAsync(item);
        }
    }

    private async void OnRemoteContextChmodClicked(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SftpFileItem item)
        {
            await ChmodRemoteItemWithDialogAsync(item);
        }
    }

    private async void OnRemoteContextDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SftpFileItem item)
        {
            await DeleteRemoteItemWithDialogAsync(item);
        }
    }

    private async void OnDeleteRemoteClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || RemoteListView.SelectedItem is not SftpFileItem item) return;

        await DeleteRemoteItemWithDialogAsync(item);
    }

    private async Task DeleteRemoteItemWithDialogAsync(SftpFileItem item)
    {
        if (ViewModel == null) return;

        // DefaultButton is Close, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            Title = "Confirm Remote Deletion",
            Content = $"Are you sure you want to permanently delete remote file '{item.Name}'?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            XamlRoot = this.XamlRoot,
            DefaultButton = ContentDialogButton.Close
        };

        var result = await dialog.ShowAsync();
        // Only the Delete button triggers the removal; closing the dialog any other way leaves the
        // item.
        if (result == ContentDialogResult.Primary)
        {
            await ViewModel!.DeleteRemoteItemAsync(item);
        }
    }

    private void OnRemoteDragOver(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        // Offering Copy only for storage items keeps AcceptedOperation at None for other data, and
        // then Drop is not raised.
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        }
    }

    private async void OnRemoteDrop(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        if (ViewModel == null) return;

        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            // Each StorageFile is uploaded in turn, waiting for one before the next; folders and
            // other non-file items in the drop are skipped.
            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var storageItem in items)
            {
                if (storageItem is Windows.Storage.StorageFile file)
                {
                    await ViewModel.UploadLocalPathAsync(file.Path);
                }
            }
        }
    }

    private void OnCancelTransferClicked(object sender, RoutedEventArgs e)
    {
        // Tag is bound to the row's SftpTransferJob, and the markup enables this button only while
        // IsInProgress is true.
        if (ViewModel != null && sender is Button btn && btn.Tag is SftpTransferJob job)
        {
            ViewModel.CancelTransfer(job);
        }
    }
}
