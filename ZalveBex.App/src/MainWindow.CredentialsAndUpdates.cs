/*
 * Handles two interactive actions of the main window, each building its dialog content in code
 * and awaiting a ContentDialog on this window's XamlRoot. The credentials dialog lists, deletes
 * and adds saved passwords through the view model. The updates dialog checks a manifest, downloads
 * and verifies a package, launches the patcher and exits, with each dialog's state held in locals
 * captured by its button lambdas.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZalveBex.App.ViewModels;
using ZalveBex.Core.Models;
using ZalveBex.Core.Validation;
using System.Runtime.InteropServices.WindowsRuntime;
using VirtualKey = global::Windows.System.VirtualKey;
using ZalveBex.Core.Events;
using ZalveBex.Updater;

namespace ZalveBex.App
{
    public sealed partial class MainWindow : Window
    {
        private async void OnManageCredentials(object sender, RoutedEventArgs e)
        {
            var listPanel = new StackPanel { Spacing = 6 };

            // Rebuilds the whole list from SavedCredentials each time it runs; it is called once
            // before the dialog opens and again after each delete, so the open dialog shows the
            // current set.
            void RefreshList()
            {
                listPanel.Children.Clear();
                if (ViewModel.Settings.SavedCredentials.Count == 0)
                {
                    listPanel.Children.Add(new TextBlock
                    {
                        Text = "No saved credentials yet. Passwords are stored in Windows Credential Manager (never in plaintext JSON).",
                        Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12
                    });
                    return;
                }

                // The loop runs over a copy made by ToList rather than over SavedCredentials
                // itself.
                foreach (var cred in ViewModel.Settings.SavedCredentials.ToList())
                {
                    var row = new Grid { ColumnSpacing = 8 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var label = new TextBlock
                    {
                        Text = $"{cred.Label} ({cred.Username})",
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    var delBtn = new Button
                    {
                        Content = "Delete",
                        Padding = new Thickness(8, 3, 8, 3)
                    };
                    // Each handler captures its own cred, so a click deletes that entry by Id and
                    // then redraws the list while the dialog stays open.
                    delBtn.Click += async (s, a) =>
                    {
                        await ViewModel.DeleteCredentialAsync(cred.Id);
                        RefreshList();
                    };

                    Grid.SetColumn(label, 0);
                    Grid.SetColumn(delBtn, 1);
                    row.Children.Add(label);
                    row.Children.Add(delBtn);
                    listPanel.Children.Add(row);
                }
            }

            RefreshList();

            var labelBox = new TextBox { Header = "Credential Label", PlaceholderText = "e.g. Production Root" };
            var userBox = new TextBox { Header = "Username (optional)", PlaceholderText = "e.g. root" };
            var passBox = new PasswordBox { Header = "Password or Key Passphrase" };

            var content = new StackPanel { Width = 400, Spacing = 10 };
            content.Children.Add(new ScrollViewer { MaxHeight = 160, Content = listPanel });
            content.Children.Add(new TextBlock { Text = "Add New Credential", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            content.Children.Add(labelBox);
            content.Children.Add(userBox);
            content.Children.Add(passBox);

            var dlg = new ContentDialog
            {
                Title = "Windows Credential Manager",
                Content = content,
                PrimaryButtonText = "Save Credential",
                CloseButtonText = "Close",
                XamlRoot = Content.XamlRoot
            };

            // Saving happens only after the dialog closes with the primary button, and only when
            // the label is not blank and a password was entered; the username may be empty, and
            // otherwise the typed values are discarded.
            var result = await dlg.ShowAsync();
            if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(labelBox.Text) && !string.IsNullOrEmpty(passBox.Password))
            {
                await ViewModel.SaveCredentialAsync(labelBox.Text, userBox.Text, passBox.Password);
            }
        }

        /// <summary>
        /// The manifest URL box starts from stored preferences, or a built-in default when none is
        /// stored, and is written back only when the dialog closes with Save &amp; Close.
        /// </summary>
        private async void OnUpdatesClick(object sender, RoutedEventArgs e)
        {
            var currentVer = UpdateManager.GetCurrentAppVersion();
            var prefs = ViewModel.Settings;

            var manifestUrlBox = new TextBox
            {
                Header = "Update Manifest URL",
                Text = string.IsNullOrWhiteSpace(prefs.UpdateManifestUrl)
                    ? "https://updates.example/manifest.json"
                    : prefs.UpdateManifestUrl,
                PlaceholderText = "https://your-site.com/manifest.json"
            };

            var checkUpdateBtn = new Button { Content = "Check for Updates" };
            var applyUpdateBtn = new Button { Content = "Install & Restart", Visibility = Visibility.Collapsed };

            var updateStatusText = new TextBlock
            {
                Text = "Idle. Click Check for Updates to poll manifest.json.",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420
            };

            // Shared by both button handlers: a check that finds an update sets it and the install
            // handler reads it, so install uses the manifest from the most recent check that found
            // one.
            UpdateManifest? availableManifest = null;

            applyUpdateBtn.Click += async (s, args) =>
            {
                if (availableManifest == null) return;
                // The button stays disabled during the download and is re-enabled on every failure
                // path, so a failed attempt can be retried without reopening the dialog.
                applyUpdateBtn.IsEnabled = false;
                updateStatusText.Text = $"Downloading and verifying v{availableManifest.Version}...";

                string downloadDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZalveBex",
                    "updates"
                );

                // Both a false flag and an empty path count as failure, and the update manager's
                // error text is shown as given.
                var (ok, zipPath, err) = await UpdateManager.DownloadAndVerifyAsync(availableManifest, downloadDir);
                if (!ok || string.IsNullOrEmpty(zipPath))
                {
                    updateStatusText.Text = $"Update failed: {err}";
                    applyUpdateBtn.IsEnabled = true;
                    return;
                }

                // Launch self-updater and terminate application seamlessly
                string? currentExePath = Environment.ProcessPath;
                // ProcessPath may be null or empty; without it there is no executable to restart,
                // so installing stops here with a message.
                if (string.IsNullOrEmpty(currentExePath))
                {
                    updateStatusText.Text = "Cannot determine executable path for self-update.";
                    applyUpdateBtn.IsEnabled = true;
                    return;
                }

                // Receives the verified package, the app's base folder and the running executable;
                // the app exits only after a reported launch, so a failed launch leaves it running
                // with the error shown.
                var (launched, launchErr) = UpdateManager.ApplyPortableUpdateAndRestart(zipPath, AppContext.BaseDirectory, currentExePath);
                if (!launched)
                {
                    updateStatusText.Text = $"Patch launch failed: {launchErr}";
                    applyUpdateBtn.IsEnabled = true;
                    return;
                }

                Application.Current.Exit();
            };

            // Each check first hides the install button, so an offer from an earlier check stays
            // hidden unless this check finds an update again.
            checkUpdateBtn.Click += async (s, args) =>
            {
                checkUpdateBtn.IsEnabled = false;
                applyUpdateBtn.Visibility = Visibility.Collapsed;
                updateStatusText.Text = "Checking updates.example...";

                // A blank URL box falls back to the same default as the initial text, otherwise
                // the text is trimmed.
                var result = await UpdateManager.CheckForUpdatesAsync(
                    string.IsNullOrWhiteSpace(manifestUrlBox.Text) ? "https://updates.example/manifest.json" : manifestUrlBox.Text.Trim(),
                    currentVer);

                // An error message takes priority over the update flag; an update is offered only
                // when the flag is set and a manifest came back, and in every other case the
                // current version is reported as latest.
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    updateStatusText.Text = $"Update check: {result.ErrorMessage}";
                }
                else if (result.IsUpdateAvailable && result.LatestManifest != null)
                {
                    availableManifest = result.LatestManifest;
                    updateStatusText.Text = $"Update available: v{result.LatestManifest.Version}\n{result.LatestManifest.ReleaseNotes}";
                    applyUpdateBtn.Content = $"Install v{result.LatestManifest.Version} & Restart";
                    applyUpdateBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    updateStatusText.Text = $"You are running the latest version (v{currentVer}).";
                }

                // No branch above returns early, so the check button is re-enabled after every
                // outcome.
                checkUpdateBtn.IsEnabled = true;
            };

            var panel = new StackPanel { Width = 420, Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = $"ZalveBex v{currentVer}", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(manifestUrlBox);
            panel.Children.Add(checkUpdateBtn);
            panel.Children.Add(applyUpdateBtn);
            panel.Children.Add(updateStatusText);

            var dlg = new ContentDialog
            {
                Title = "Software Updates Center",
                Content = panel,
                PrimaryButtonText = "Save & Close",
                CloseButtonText = "Close",
                XamlRoot = Content.XamlRoot
            };

            // Save & Close stores the trimmed URL even when empty, in which case the next opening
            // shows the default again; Close keeps the stored preference.
            var result = await dlg.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                prefs.UpdateManifestUrl = manifestUrlBox.Text.Trim();
                await ViewModel.SaveSettingsAsync();
            }
        }
    }
}
