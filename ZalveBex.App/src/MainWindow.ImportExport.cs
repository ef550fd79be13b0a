/*
 * Handles two main-window menu actions: deleting a saved session after confirmation, and an import
 * and backup dialog. Each handler is async void and awaits a chain of ContentDialogs and pickers
 * before handing the work to the view model's async methods. The import and backup handler
 * branches on the combo box index chosen in the first dialog. The export and restore branches each
 * pick a file, ask for a passphrase in a second dialog, and then pass the file path and passphrase
 * to the view model. Cancelling at any step ends the action without a call.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using ZalveBex.App.ViewModels;
using Microsoft.UI.Xaml.Input;

namespace ZalveBex.App
{
    public sealed partial class MainWindow : Window
    {
    private async void OnDeleteSessionClick(object sender, RoutedEventArgs e)
    {
        // The handler acts only when the clicked item carries a session view model in its Tag; any
        // other sender or Tag does nothing.
        if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SessionItemViewModel session)
        {
            var dialog = new ContentDialog
            {
                Title = "Delete Session",
                Content = $"Permanently delete '{session.Name}' ({session.DisplayHost})?",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.Content.XamlRoot
            };
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                await ViewModel.DeleteSessionAsync(session.Id);
            }
        }
    }
    private async void OnImportExportClick(object sender, RoutedEventArgs e)
    {
        var actionCombo = new ComboBox { Header = "Select Action" };
        actionCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        // These items' positions are the indexes 0 to 4 tested after the dialog closes, so
        // reordering them means changing the branches below.
        actionCombo.Items.Add("Import from PuTTY (Windows Registry)");
        actionCombo.Items.Add("Import from OpenSSH (~/.ssh/config)");
        actionCombo.Items.Add("Export Encrypted Session Backup (.ushbak)");
        actionCombo.Items.Add("Import Encrypted Session Backup (.ushbak)");
        actionCombo.Items.Add("Import from KiTTY (sessions .ini file)");
        // Preselecting the first item gives a valid index even when Continue is pressed without
        // touching the list.
        actionCombo.SelectedIndex = 0;

        var dialog = new ContentDialog
        {
            Title = "Import & Encrypted Backup",
            Content = actionCombo,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // The combo box is still readable after the dialog closes, so the choice is taken from
            // it here.
            var selectedIndex = actionCombo.SelectedIndex;
            if (selectedIndex == 0)
            {
                // The count shown is whatever the view model returns; exceptions from the two
                // plain imports are not caught in this method.
                var importedCount = await ViewModel.ImportFromPuttyAsync();
                await ShowInfoDialogAsync("Import Complete", $"Imported {importedCount} PuTTY session(s).");
            }
            else if (selectedIndex == 1)
            {
                var importedCount = await ViewModel.ImportFromOpenSshConfigAsync();
                await ShowInfoDialogAsync("Import Complete", $"Imported {importedCount} OpenSSH session(s).");
            }
            else if (selectedIndex == 2)
            {
                var backupPicker = new FileSavePicker
                {
                    SuggestedStartLocation = PickerLocationId.DocumentsLibrary
                };
                // This is the only file type offered, so the saved name gets the .ushbak
                // extension.
                backupPicker.FileTypeChoices.Add("ZalveBex Encrypted Backup", new List<string> { ".ushbak" });
                backupPicker.SuggestedFileName = "zalvebex-backup";
                var windowHandle = WindowNative.GetWindowHandle(this);
                // In a desktop WinUI app a WinRT picker must be tied to the owning window's handle
                // before it is shown.
                InitializeWithWindow.Initialize(backupPicker, windowHandle);
                var backupFile = await backupPicker.PickSaveFileAsync();
                // A null file means the picker was cancelled, which ends the export with no
                // message.
                if (backupFile is not null)
                {
                    var passphraseBox = new PasswordBox { Header = "Enter a strong passphrase to encrypt this backup:" };
                    var passphraseDialog = new ContentDialog
                    {
                        Title = "Backup Passphrase",
                        Content = passphraseBox,
                        PrimaryButtonText = "Export",
                        CloseButtonText = "Cancel",
                        XamlRoot = this.Content.XamlRoot
                    };
                    var passphraseResult = await passphraseDialog.ShowAsync();
                    // The export runs only when the user presses Export and the passphrase is not
                    // empty; otherwise nothing is written through the view model.
                    if (passphraseResult == ContentDialogResult.Primary && !string.IsNullOrEmpty(passphraseBox.Password))
                    {
                        await ViewModel.ExportEncryptedBackupAsync(backupFile.Path, passphraseBox.Password);
                        await ShowInfoDialogAsync("Backup Exported", $"Encrypted backup saved to:\n{backupFile.Path}");
                    }
                }
            }
            else if (selectedIndex == 3)
            {
                var backupPicker = new FileOpenPicker
                {
                    SuggestedStartLocation = PickerLocationId.DocumentsLibrary
                };
                backupPicker.FileTypeFilter.Add(".ushbak");
                // The "*" filter also lets the user pick a backup whose extension was changed or
                // removed.
                backupPicker.FileTypeFilter.Add("*");
                var windowHandle = WindowNative.GetWindowHandle(this);
                InitializeWithWindow.Initialize(backupPicker, windowHandle);
                var backupFile = await backupPicker.PickSingleFileAsync();
                if (backupFile is not null)
                {
                    var passphraseBox = new PasswordBox { Header = "Enter backup decryption passphrase:" };
                    var passphraseDialog = new ContentDialog
                    {
                        Title = "Decrypt Backup",
                        Content = passphraseBox,
                        PrimaryButtonText = "Import",
                        CloseButtonText = "Cancel",
                        XamlRoot = this.Content.XamlRoot
                    };
                    var passphraseResult = await passphraseDialog.ShowAsync();
                    if (passphraseResult == ContentDialogResult.Primary && !string.IsNullOrEmpty(passphraseBox.Password))
                    {
                        // Only the restore is wrapped: any exception it throws is caught and its
                        // message shown under the title Decryption Failed, whatever the actual
                        // cause.
                        try
                        {
                            var imported = await ViewModel.ImportEncryptedBackupAsync(backupFile.Path, passphraseBox.Password);
                            await ShowInfoDialogAsync("Backup Imported", $"Restored {imported} session(s).");
                        }
                        catch (Exception ex)
                        {
                            await ShowInfoDialogAsync("Decryption Failed", ex.Message);
                        }
                    }
                }
            }
            else if (selectedIndex == 4)
            {
                var iniPicker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
                iniPicker.FileTypeFilter.Add(".ini");
                iniPicker.FileTypeFilter.Add("*");
                InitializeWithWindow.Initialize(iniPicker, WindowNative.GetWindowHandle(this));
                var iniFile = await iniPicker.PickSingleFileAsync();
                if (iniFile is not null)
                {
                    var importedCount = await ViewModel.ImportFromKittyIniAsync(iniFile.Path);
                    await ShowInfoDialogAsync("Import Complete", $"Imported {importedCount} KiTTY session(s).");
                }
            }
        }
    }
}
}
