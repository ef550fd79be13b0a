/*
 * Builds the application settings dialog in code and opens file transfer for the selected session
 * tab. The settings handler fills controls from ViewModel.Settings and wires two update buttons
 * that share a captured manifest. It writes validated values back only when the user presses Save,
 * then applies the theme and persists. The update check fetches a manifest from the URL currently
 * typed in the box; a newer version reveals the apply button, which stages the package, starts the
 * returned launcher and exits the process. The file-transfer handler needs a selected tab, tries a
 * stored secret first, and prompts for a password only for password authentication.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Web.Http;
using ZalveBex.Core.Models;
using ZalveBex.Terminal;

namespace ZalveBex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// All dialog state lives in local variables and closures, so each click builds fresh controls
    /// and fresh update state; nothing is written to ViewModel.Settings until Save is pressed.
    /// </summary>
    private async void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        TextBox openSshPathBox = new()
        {
            Header = "OpenSSH Executable Path",
            Text = ViewModel.Settings.OpenSshBinaryPath
        };

        TextBox portBox = new() { Header = "Default SSH Port", Text = ViewModel.Settings.DefaultPort.ToString() };
        TextBox timeoutBox = new() { Header = "Connection Timeout (Seconds)", Text = ViewModel.Settings.DefaultTimeoutSeconds.ToString() };
        TextBox keepaliveBox = new() { Header = "Keepalive Interval (Seconds)", Text = ViewModel.Settings.DefaultKeepaliveIntervalSeconds.ToString() };

        ComboBox themeCombo = new()
        {
            Header = "Appearance Theme",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        themeCombo.Items.Add("System Default");
        themeCombo.Items.Add("Dark (ZalveBex Navy)");
        themeCombo.Items.Add("Light");
        // Maps the stored theme to a list position: System to 0, Light to 2, and any other value,
        // including Dark, to 1.
        themeCombo.SelectedIndex = ViewModel.Settings.Theme switch
        {
            AppThemeMode.System => 0,
            AppThemeMode.Light => 2,
            _ => 1
        };

        CheckBox autoReconnectCheck = new()
        {
            Content = "Auto-reconnect on connection drop",
            IsChecked = ViewModel.Settings.AutoReconnect
        };

        CheckBox loggingCheck = new()
        {
            Content = "Enable session logging to disk",
            IsChecked = ViewModel.Settings.EnableSessionLogging
        };

        CheckBox redactCheck = new()
        {
            Content = "Redact secrets in terminal logs",
            IsChecked = ViewModel.Settings.RedactSecretsInLogs
        };

        CheckBox checkUpdatesAutoCheck = new()
        {
            Content = "Check for updates automatically at startup",
            IsChecked = ViewModel.Settings.CheckForUpdatesAutomatically
        };

        // A blank or whitespace setting shows a default manifest address instead of an empty box.
        TextBox manifestUrlBox = new()
        {
            Header = "Update Manifest URL",
            Text = string.IsNullOrWhiteSpace(ViewModel.Settings.UpdateManifestUrl)
                ? "https://updates.example/manifest.json"
                : ViewModel.Settings.UpdateManifestUrl
        };

        string currentVer = ZalveBex.Updater.UpdateManager.GetCurrentAppVersion();
        TextBlock updateStatusText = new()
        {
            Text = $"Installed version: v{currentVer}",
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LightGray),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        // Shared by both update handlers: a successful check sets it, and the apply handler reads
        // it and does nothing while it is null.
        ZalveBex.Updater.UpdateManifest? availableManifest = null;
        // Declared before assignment because the apply handler disables and re-enables it; the
        // real button is assigned below, before the dialog is shown and any click can fire.
        Button checkUpdateBtn = null!;

        Button applyUpdateBtn = new()
        {
            Content = "Download & Apply Update",
            Visibility = Visibility.Collapsed,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 120, 212)),
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)
        };
        applyUpdateBtn.Click += async (s, _) =>
        {
            if (availableManifest == null)
            {
                return;
            }

            // Both buttons stay disabled during the download so a second apply or a new check
            // cannot start; both failure paths turn them back on.
            applyUpdateBtn.IsEnabled = false;
            checkUpdateBtn.IsEnabled = false;
            updateStatusText.Text = $"Downloading update v{availableManifest.Version}... This might take a moment.";

            try
            {
                string downloadDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveBex", "updates");
                var (downloaded, zipPath, error) = await ZalveBex.Updater.UpdateManager.DownloadAndVerifyAsync(availableManifest, downloadDir);
                // The verified package is staged and the patcher that restarts ZalveBex is started
                // by the updater itself.
                var outcome = downloaded && zipPath != null && Environment.ProcessPath != null
                    ? ZalveBex.Updater.UpdateManager.ApplyPortableUpdateAndRestart(zipPath, AppContext.BaseDirectory, Environment.ProcessPath)
                    : (success: false, error);

                if (outcome.success)
                {
                    updateStatusText.Text = "Update package successfully staged. Restarting ZalveBex to apply...";
                    // The short pause lets the staged message show before the process ends.
                    await Task.Delay(1500);
                    // Exits at once with code 0, so the dialog never returns and any unsaved edits
                    // in it are dropped.
                    Environment.Exit(0);
                }
                else
                {
                    updateStatusText.Text = $"Update failed to apply automatically: {outcome.error} Please download it manually from the download center.";
                    applyUpdateBtn.IsEnabled = true;
                    checkUpdateBtn.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                updateStatusText.Text = $"Error staging update: {ex.Message}";
                applyUpdateBtn.IsEnabled = true;
                checkUpdateBtn.IsEnabled = true;
            }
        };

        checkUpdateBtn = new()
        {
            Content = "Check for Updates"
        };
        checkUpdateBtn.Click += async (s, _) =>
        {
            checkUpdateBtn.IsEnabled = false;
            // Hides the apply button at the start of every check so it reappears only when this
            // check finds a newer version.
            applyUpdateBtn.Visibility = Visibility.Collapsed;
            updateStatusText.Text = "Checking for updates...";
            try
            {
                // Uses the URL as currently typed rather than the saved setting, so an address can
                // be tested before saving.
                string manifestUrl = manifestUrlBox.Text.Trim();
                var check = await ZalveBex.Updater.UpdateManager.CheckForUpdatesAsync(manifestUrl, currentVer);
                var manifest = check.LatestManifest;

                if (manifest == null)
                {
                    updateStatusText.Text = $"Could not retrieve manifest from update center. {check.ErrorMessage}";
                }
                else if (check.IsUpdateAvailable)
                {
                    availableManifest = manifest;
                    updateStatusText.Text = $"New version available: v{manifest.Version} (published {manifest.PublishDateUtc:d})";
                    applyUpdateBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    updateStatusText.Text = $"You are up to date. (Center target: v{manifest.Version})";
                }
            }
            catch (Exception ex)
            {
                updateStatusText.Text = $"Error checking updates: {ex.Message}";
            }
            // Runs after both the normal and the exception path, so the check button is enabled
            // again either way.
            checkUpdateBtn.IsEnabled = true;
        };

        StackPanel updatePanel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        updatePanel.Children.Add(checkUpdateBtn);
        updatePanel.Children.Add(applyUpdateBtn);

        StackPanel panel = new()
        {
            Width = 400,
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "ZalveBex Settings", FontWeight = Microsoft.UI.Text.FontWeights.Bold },
                themeCombo,
                openSshPathBox,
                portBox,
                timeoutBox,
                keepaliveBox,
                autoReconnectCheck,
                loggingCheck,
                redactCheck,
                checkUpdatesAutoCheck,
                manifestUrlBox,
                updatePanel,
                updateStatusText
            }
        };

        // The scroll viewer caps the visible height at 460 and scrolls the rest of the 400-wide
        // form.
        ContentDialog dialog = new()
        {
            Title = "Application Settings",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Reverse of the load mapping; any index other than 0 or 2, including -1 for no
            // selection, saves Dark.
            ViewModel.Settings.Theme = themeCombo.SelectedIndex switch
            {
                0 => AppThemeMode.System,
                2 => AppThemeMode.Light,
                _ => AppThemeMode.Dark
            };

            // A blank path keeps the previous value rather than clearing it.
            if (!string.IsNullOrWhiteSpace(openSshPathBox.Text))
            {
                ViewModel.Settings.OpenSshBinaryPath = openSshPathBox.Text.Trim();
            }

            // Non-numeric or out-of-range text leaves the old value unchanged: "70000" parses but
            // fails the 65535 bound, so DefaultPort stays as it was.
            if (int.TryParse(portBox.Text.Trim(), out int port) && port >= 1 && port <= 65535)
            {
                ViewModel.Settings.DefaultPort = port;
            }

            if (int.TryParse(timeoutBox.Text.Trim(), out int timeout) && timeout >= 1)
            {
                ViewModel.Settings.DefaultTimeoutSeconds = timeout;
            }

            // Keepalive accepts 0, while timeout requires at least 1.
            if (int.TryParse(keepaliveBox.Text.Trim(), out int keepalive) && keepalive >= 0)
            {
                ViewModel.Settings.DefaultKeepaliveIntervalSeconds = keepalive;
            }

            // As with the path, a blank URL keeps the previously saved address.
            if (!string.IsNullOrWhiteSpace(manifestUrlBox.Text))
            {
                ViewModel.Settings.UpdateManifestUrl = manifestUrlBox.Text.Trim();
            }

            // IsChecked is nullable; an indeterminate state is stored as false.
            ViewModel.Settings.AutoReconnect = autoReconnectCheck.IsChecked ?? false;
            ViewModel.Settings.EnableSessionLogging = loggingCheck.IsChecked ?? false;
            ViewModel.Settings.RedactSecretsInLogs = redactCheck.IsChecked ?? false;
            ViewModel.Settings.CheckForUpdatesAutomatically = checkUpdatesAutoCheck.IsChecked ?? false;

            // The theme is applied before the save is awaited.
            ApplyThemeSetting(ViewModel.Settings.Theme);
            await ViewModel.SaveSettingsAsync();
        }
    }

    /// <summary>
    /// Decides which password, if any, to hand to the file-transfer opener for the selected tab.
    /// </summary>
    private async void BtnSftp_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedTab == null)
        {
            ContentDialog warningDialog = new()
            {
                Title = "No Active Session",
                Content = "Please connect to an SSH session first before opening the SFTP client.",
                CloseButtonText = "OK",
                XamlRoot = Content.XamlRoot
            };
            await warningDialog.ShowAsync();
            return;
        }

        string? password = null;
        // A stored secret is looked up only when the session config names a credential.
        if (!string.IsNullOrWhiteSpace(ViewModel.SelectedTab.Config.CredentialId))
        {
            password = await ViewModel.RetrieveCredentialSecretAsync(ViewModel.SelectedTab.Config.CredentialId);
        }

        // Prompts only when no secret was found and the session uses password authentication;
        // other methods pass null through.
        if (password == null && ViewModel.SelectedTab.Config.AuthenticationMethod == AuthMethod.Password)
        {
            PasswordBox passwordBox = new()
            {
                Header = $"Password for {ViewModel.SelectedTab.Config.DisplayHost}"
            };

            ContentDialog dialog = new()
            {
                Title = "SFTP Authentication",
                Content = passwordBox,
                PrimaryButtonText = "Connect SFTP",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Cancel or closing the dialog aborts without opening file transfer.
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            // An empty box yields an empty string, not null, and is passed on as is.
            password = passwordBox.Password;
        }

        await ViewModel.OpenSftpForActiveSessionAsync(password);
    }
}
