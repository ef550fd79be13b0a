/*
 * Handles four interactive actions of the main window, each building its dialog content in code
 * and awaiting a ContentDialog on this window's XamlRoot. Quick connect parses typed
 * user@host:port text into a session config and hands it to the view model. The credentials dialog
 * lists, deletes and adds saved passwords through the view model. The updates dialog checks a
 * manifest, downloads and verifies a package, launches the patcher and exits. The host key handler
 * answers a session's trust prompt or disconnects, with each dialog's state held in locals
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
using ZalveBex.App.Theming;
using ZalveBex.App.ViewModels;
using ZalveBex.Core.Models;
using ZalveBex.Core.Parsers;
using ZalveBex.Core.Validation;
using System.Runtime.InteropServices.WindowsRuntime;
using VirtualKey = global::Windows.System.VirtualKey;
using ZalveBex.Core.Events;
using ZalveBex.Sftp;
using ZalveBex.Updater;

namespace ZalveBex.App
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Parses the input in two splits: the first '@' separates the user, then the first ':' in
        /// the rest separates the port. For example "root@db1:2200" gives user "root", host "db1"
        /// and port 2200, while "db1" alone gives an empty user and port 22.
        /// </summary>
        private async Task OnQuickConnect(object sender, RoutedEventArgs e)
        {
            string input = QuickConnectBox.Text.Trim();
            // Whitespace-only input trims to empty, so nothing happens and the box keeps its text.
            if (string.IsNullOrEmpty(input))
                return;

            string parsedUser = string.Empty;
            string address = input;
            int parsedPort = 22;

            if (address.Contains('@'))
            {
                // A split limit of 2 keeps any later '@' in the host part, so only the first '@'
                // ends the username.
                var userParts = address.Split('@', 2);
                parsedUser = userParts[0];
                address = userParts[1];
            }

            if (address.Contains(':'))
            {
                var portParts = address.Split(':', 2);
                address = portParts[0];
                // A port that does not parse as an integer, such as in "db1:ssh", is ignored and
                // the default 22 stays, but the host is still cut at the colon.
                if (int.TryParse(portParts[1], out int p))
                {
                    parsedPort = p;
                }
            }

            // Validation runs only on the host part, after user and port are removed; on failure
            // the box is not cleared, so the text can be corrected.
            if (!HostValidator.IsValidHost(address))
            {
                var dlg = new ContentDialog
                {
                    Title = "Invalid Hostname",
                    Content = $"'{address}' is not a valid hostname or IP address.",
                    CloseButtonText = "OK",
                    XamlRoot = Content.XamlRoot
                };
                await dlg.ShowAsync();
                return;
            }

            // The name combines the host and the final port, so "db1" and "db1:22" both give the
            // name "db1:22".
            var config = new SshSessionConfig
            {
                Name = $"{address}:{parsedPort}",
                Host = address,
                Port = parsedPort,
                Username = parsedUser
            };

            // The box is cleared before the connection is awaited, so it is already empty while
            // the session connects.
            QuickConnectBox.Text = string.Empty;
            await ViewModel.ConnectSessionAsync(config);
        }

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
            var currentVer = AppVersion.Current;
            var prefs = await ViewModel.LoadPreferencesAsync();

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
                await ViewModel.SavePreferencesAsync(prefs);
            }
        }

        /// <summary>
        /// Shows a trust dialog for a host key challenge raised by a terminal tab, then replies
        /// through that tab. A key mismatch disconnects whichever button is pressed; for an unknown
        /// key the primary button writes "yes" and a newline to the session input, and any other
        /// result writes "no" and disconnects.
        /// </summary>
        private async void OnTerminalHostKeyChallenge(object? sender, (TerminalTabViewModel Tab, HostKeyChallengeEventArgs Args) e)
        {
            var contentPanel = new StackPanel { Width = 400, Spacing = 8 };
            if (e.Args.IsKeyMismatch)
            {
                contentPanel.Children.Add(new TextBlock
                {
                    Text = "WARNING: REMOTE HOST IDENTIFICATION HAS CHANGED!",
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red),
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap
                });
                contentPanel.Children.Add(new TextBlock
                {
                    Text = "Someone could be eavesdropping on you right now (man-in-the-middle attack), or the host key may have been rotated.",
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else
            {
                contentPanel.Children.Add(new TextBlock
                {
                    Text = $"The authenticity of host '{e.Args.Host}:{e.Args.Port}' can't be established.",
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // The SHA-256 fingerprint uses a monospace font so it can be compared character by
            // character.
            contentPanel.Children.Add(new TextBlock
            {
                Text = $"Fingerprint: {e.Args.FingerprintSha256}",
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });

            // Primary is the default button in both cases, so Enter picks Disconnect on a mismatch
            // and Trust & Connect for an unknown key.
            var dlg = new ContentDialog
            {
                Title = e.Args.IsKeyMismatch ? "Host Key Mismatch Warning" : "Verify SSH Host Key",
                Content = contentPanel,
                PrimaryButtonText = e.Args.IsKeyMismatch ? "Disconnect (Recommended)" : "Trust & Connect",
                CloseButtonText = e.Args.IsKeyMismatch ? "Close" : "Reject & Disconnect",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            // Closing the dialog any way other than the primary button, Escape included, yields a
            // non-primary result and so counts as a rejection for an unknown key.
            var result = await dlg.ShowAsync();

            if (e.Args.IsKeyMismatch)
            {
                await e.Tab.DisconnectAsync();
            }
            else if (result == ContentDialogResult.Primary)
            {
                await e.Tab.Session.SendInputAsync("yes\n");
            }
            else
            {
                await e.Tab.Session.SendInputAsync("no\n");
                await e.Tab.DisconnectAsync();
            }
        }
    }
}
