using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZalveBex.App.ViewModels;
using ZalveBex.Core.Models;
using ZalveBex.Core.Validation;
using Microsoft.UI;

namespace ZalveBex.App;

/// <summary>
/// Main application workspace window implementing a custom, premium Fluent Design title bar.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }

    public MainWindow()
    {
        // The view model is created before InitializeComponent, because the x:Bind paths in the
        // XAML read ViewModel and would find it null otherwise.
        ViewModel = new MainViewModel();
        // The handler is attached before InitializeAsync starts, so a host-key challenge raised
        // during start-up already has a listener.
        ViewModel.HostKeyChallengeRequested += OnHostKeyChallengeRequested;

        // InitializeComponent must run before the title bar setup, since AppTitleBar only exists
        // after it.
        InitializeComponent();
        ConfigureFluentTitleBar();

        // Start-up runs without being awaited, so the window can show before sessions and settings
        // finish loading.
        _ = ViewModel.InitializeAsync();
    }

    private void ConfigureFluentTitleBar()
    {
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        // Title bar colours and the icon are cosmetic, so any failure here is swallowed and the
        // system defaults stay.
        try
        {
            var titleBar = AppWindow.TitleBar;
            titleBar.ButtonBackgroundColor = Colors.Transparent;
            titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            // 228,228,231 is #E4E4E7, the same light grey used for the title text in the XAML.
            titleBar.ButtonForegroundColor = Microsoft.UI.ColorHelper.FromArgb(255, 228, 228, 231);
            titleBar.ButtonHoverForegroundColor = Colors.White;
            // 45,45,52 is #2D2D34 for hover and 63,63,70 is #3F3F46 for pressed, both a little
            // lighter than the #1F1F23 title bar.
            titleBar.ButtonHoverBackgroundColor = Microsoft.UI.ColorHelper.FromArgb(255, 45, 45, 52);
            titleBar.ButtonPressedBackgroundColor = Microsoft.UI.ColorHelper.FromArgb(255, 63, 63, 70);
            // 113,113,122 is #71717A, the same grey as the idle status dot.
            titleBar.ButtonInactiveForegroundColor = Microsoft.UI.ColorHelper.FromArgb(255, 113, 113, 122);
            
            string iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            // The icon is optional: when the file is absent the window keeps its default icon.
            if (System.IO.File.Exists(iconPath))
            {
                AppWindow.SetIcon(iconPath);
            }
        }
        catch
        {
        }
    }

    // ==========================================
    // INTERACTION & WIRING HANDLERS
    // ==========================================

    private async void OnHostKeyChallengeRequested(object? sender, (TerminalTabViewModel Tab, Core.Events.HostKeyChallengeEventArgs Challenge) e)
    {
        var challenge = e.Challenge;
        var tab = e.Tab;

        var contentPanel = new StackPanel { Width = 400, Spacing = 8 };
        
        if (challenge.IsKeyMismatch)
        {
            contentPanel.Children.Add(new TextBlock
            {
                Text = "WARNING: REMOTE HOST IDENTIFICATION HAS CHANGED!",
                Foreground = new SolidColorBrush(Colors.Red),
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
                Text = $"The authenticity of host '{challenge.Host}:{challenge.Port}' can't be established.",
                TextWrapping = TextWrapping.Wrap
            });
        }

        contentPanel.Children.Add(new TextBlock
        {
            Text = $"Fingerprint: {challenge.FingerprintSha256}",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });

        var dialog = new ContentDialog
        {
            Title = challenge.IsKeyMismatch ? "Host Key Mismatch Warning" : "Verify SSH Host Key",
            Content = contentPanel,
            PrimaryButtonText = challenge.IsKeyMismatch ? "Disconnect (Recommended)" : "Trust & Connect",
            CloseButtonText = challenge.IsKeyMismatch ? "Close" : "Reject & Disconnect",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // On a key mismatch the tab is disconnected whichever button was pressed, so both buttons
        // and dismissing the dialog end the connection.
        if (challenge.IsKeyMismatch)
        {
            await tab.DisconnectAsync();
            return;
        }

        if (result == ContentDialogResult.Primary)
        {
            // The choice is written to the session as typed input, answering the host-key question
            // with the newline that submits it.
            await tab.Session.SendInputAsync("yes\n");
        }
        else
        {
            // Rejecting sends "no" first, then disconnects the tab.
            await tab.Session.SendInputAsync("no\n");
            await tab.DisconnectAsync();
        }
    }

    private async void OnSessionDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // The session comes from the list's selected item, not from the tapped element.
        if (sender is ListView lv && lv.SelectedItem is SessionItemViewModel session)
        {
            await ViewModel.ConnectSessionAsync(session.Config);
        }
    }

    private async void OnTabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        if (args.Item is TerminalTabViewModel tabVm)
        {
            // TabView only raises the request; the tab is removed through the view model because
            // the tabs come from the bound collection.
            await ViewModel.CloseTabAsync(tabVm);
        }
    }

    private async void OnQuickConnectClicked(object sender, RoutedEventArgs e)
    {
        await ExecuteQuickConnectAsync();
    }

    private async void OnQuickConnectKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            await ExecuteQuickConnectAsync();
        }
    }

    private async Task ExecuteQuickConnectAsync()
    {
        var text = QuickConnectBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        string user = string.Empty;
        string host = text;
        int port = 22;

        if (host.Contains('@'))
        {
            var split = host.Split('@', 2);
            user = split[0];
            host = split[1];
        }

        // The first ':' splits host from port. A port that does not parse, as in "host:abc",
        // leaves the port at 22.
        if (host.Contains(':'))
        {
            var split = host.Split(':', 2);
            host = split[0];
            if (int.TryParse(split[1], out int parsedPort)) port = parsedPort;
        }

        if (!HostValidator.IsValidHost(host))
        {
            var validationDialog = new ContentDialog
            {
                Title = "Invalid Hostname",
                Content = $"'{host}' is not a valid hostname or IP address.",
                CloseButtonText = "OK",
                XamlRoot = Content.XamlRoot
            };
            await validationDialog.ShowAsync();
            return;
        }

        var config = new SshSessionConfig
        {
            Name = $"{host}:{port}",
            Host = host,
            Port = port,
            Username = user
        };

        // The box is cleared before connecting, so it is already empty while the connection is
        // being made.
        QuickConnectBox.Text = string.Empty;
        await ViewModel.ConnectSessionAsync(config);
    }

    private async void OnNewSessionClicked(object sender, RoutedEventArgs e)
    {
        var nameBox = new TextBox { Header = "Session Name", Text = "New Server", Margin = new Thickness(0, 0, 0, 8) };
        var hostBox = new TextBox { Header = "Hostname or IP", PlaceholderText = "e.g. 192.168.1.100", Margin = new Thickness(0, 0, 0, 8) };
        var portBox = new TextBox { Header = "Port", Text = ViewModel.Settings.DefaultPort.ToString(), Margin = new Thickness(0, 0, 0, 8) };
        var userBox = new TextBox { Header = "Username", PlaceholderText = "e.g. root", Margin = new Thickness(0, 0, 0, 8) };
        
        var authCombo = new ComboBox { Header = "Authentication Method", Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
        authCombo.Items.Add("SSH Agent / Default");
        authCombo.Items.Add("Public Key File");
        authCombo.Items.Add("Password");
        authCombo.SelectedIndex = 0;

        // Smart SSH key discovery
        var discoveredKeys = DiscoverLocalSshKeys();

        var keyBox = new ComboBox
        {
            Header = "Private Key (optional — search ~/.ssh or browse)",
            IsEditable = true,
            PlaceholderText = "Select or browse a private key...",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (var key in discoveredKeys)
        {
            keyBox.Items.Add(key);
        }

        var browseBtn = new Button
        {
            Content = "Browse...",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6, 0, 0, 0)
        };
        browseBtn.Click += async (s, args) =>
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            // "*" allows files with no extension, which is common for private keys.
            picker.FileTypeFilter.Add("*");
            picker.FileTypeFilter.Add(".pem");
            picker.FileTypeFilter.Add(".key");
            picker.FileTypeFilter.Add(".ppk");

            // A desktop WinUI 3 app must link the picker to its window handle before showing it.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            if (file != null)
            {
                keyBox.Text = file.Path;
                // Picking a key file moves the default Agent choice to Public Key File, but leaves
                // an explicit Password choice alone.
                if (authCombo.SelectedIndex == 0)
                {
                    authCombo.SelectedIndex = 1;
                }
            }
        };

        var keyGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        keyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        keyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(keyBox, 0);
        Grid.SetColumn(browseBtn, 1);
        keyGrid.Children.Add(keyBox);
        keyGrid.Children.Add(browseBtn);

        var panel = new StackPanel { Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(hostBox);
        panel.Children.Add(portBox);
        panel.Children.Add(userBox);
        panel.Children.Add(authCombo);
        panel.Children.Add(keyGrid);

        var dialog = new ContentDialog
        {
            Title = "New SSH Session",
            Content = panel,
            PrimaryButtonText = "Connect & Save",
            SecondaryButtonText = "Save Only",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary || result == ContentDialogResult.Secondary)
        {
            var host = hostBox.Text.Trim();
            // An invalid host closes the dialog without saving anything.
            if (!HostValidator.IsValidHost(host))
            {
                return;
            }

            // A port that does not parse or is zero or negative falls back to 22, not to
            // Settings.DefaultPort shown in the box.
            if (!int.TryParse(portBox.Text.Trim(), out int port) || port <= 0)
            {
                port = 22;
            }

            var authIndex = authCombo.SelectedIndex;
            // Index 0 maps to Agent, 1 to PublicKeyFile and 2 to Password; this must follow the
            // order of the Items.Add calls above.
            var auth = authIndex == 1 ? AuthMethod.PublicKeyFile : (authIndex == 2 ? AuthMethod.Password : AuthMethod.Agent);
            // The key box is editable, so Text holds either a typed path or a picked one; blank
            // means no key path.
            var keyPath = string.IsNullOrWhiteSpace(keyBox.Text) ? null : keyBox.Text.Trim();

            var config = new SshSessionConfig
            {
                Name = string.IsNullOrWhiteSpace(nameBox.Text) ? host : nameBox.Text.Trim(),
                Host = host,
                Port = port,
                Username = userBox.Text.Trim(),
                AuthenticationMethod = auth,
                PrivateKeyPath = keyPath,
                ColorLabel = "#0078D4"
            };

            // The session is saved before any connect, so both "Connect & Save" and "Save Only"
            // store it.
            await ViewModel.SaveNewSessionAsync(config);

            if (result == ContentDialogResult.Primary)
            {
                await ViewModel.ConnectSessionAsync(config);
            }
        }
    }

    /// <summary>
    /// Searches the user's ~/.ssh folder for private key files (id_rsa, id_ed25519, *.pem, etc.).
    /// </summary>
    private static List<string> DiscoverLocalSshKeys()
    {
        // Returns full paths of files directly in ~/.ssh, without searching subfolders. The list
        // is empty when the folder is missing or cannot be read.
        var found = new List<string>();
        try
        {
            var sshDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
            if (!System.IO.Directory.Exists(sshDir)) return found;

            // Well-known files in ~/.ssh that are not private keys
            var skipFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "config", "known_hosts", "known_hosts.old", "authorized_keys", "environment",
            };

            foreach (var file in System.IO.Directory.GetFiles(sshDir))
            {
                var fileName = System.IO.Path.GetFileName(file);

                // Skip .pub files and known non-key files
                if (fileName.EndsWith(".pub", StringComparison.OrdinalIgnoreCase)) continue;
                // Anything not skipped here is offered, so files in ~/.ssh that are not keys can
                // also show up.
                if (skipFiles.Contains(fileName)) continue;

                // Include everything else — could be id_rsa, id_ed25519, server.pem, key.ppk, etc.
                found.Add(file);
            }
        }
        catch
        {
            // Silently ignore permission errors or locked folders
        }
        return found;
    }

    private void OnBroadcastClicked(object sender, RoutedEventArgs e)
    {
        // The view model is told first; the dialog is then shown without being awaited.
        ViewModel.OpenBroadcastDialog();
        ShowBroadcastDialog();
    }

    private async void ShowBroadcastDialog()
    {
        var inputBox = new TextBox
        {
            Header = "Command to broadcast to all selected sessions:",
            PlaceholderText = "e.g. uptime",
            AcceptsReturn = false
        };

        var panel = new StackPanel { Width = 380, Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "⚠️ WARNING: This command will be sent simultaneously to all active selected SSH sessions.",
            Foreground = new SolidColorBrush(Colors.Orange),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(inputBox);

        var dialog = new ContentDialog
        {
            Title = "Broadcast Command Execution",
            Content = panel,
            PrimaryButtonText = "Confirm & Execute",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // A blank or whitespace-only command is dropped even after confirming.
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(inputBox.Text))
        {
            await ViewModel.ExecuteBroadcastCommandAsync(inputBox.Text.Trim());
        }
    }

    private async void OnSnippetsClicked(object sender, RoutedEventArgs e)
    {
        // Filtering works on this copy, so the dialog list does not change if the view model's
        // snippets change while it is open.
        var allSnippets = ViewModel.Snippets.ToList();

        var categoryCombo = new ComboBox { Header = "Category", HorizontalAlignment = HorizontalAlignment.Stretch };
        // "All Categories" sits at index 0 and stands for no category filter.
        categoryCombo.Items.Add("All Categories");
        foreach (var cat in allSnippets.Select(s => s.Category).Distinct().OrderBy(c => c))
        {
            categoryCombo.Items.Add(cat);
        }
        categoryCombo.SelectedIndex = 0;

        var searchBox = new TextBox { PlaceholderText = "Filter snippets..." };

        var filteredSnippets = new System.Collections.ObjectModel.ObservableCollection<CommandSnippet>(allSnippets);

        void ApplyFilter()
        {
            var selectedCat = categoryCombo.SelectedItem as string ?? "All Categories";
            // Lowercasing both sides makes the search case-insensitive across title, command and
            // description.
            var query = searchBox.Text.Trim().ToLowerInvariant();

            // The same collection is cleared and refilled, so the ListView stays bound to it.
            filteredSnippets.Clear();
            foreach (var s in allSnippets)
            {
                var matchesCat = selectedCat == "All Categories" || s.Category == selectedCat;
                var matchesQuery = string.IsNullOrEmpty(query) ||
                                   s.Title.ToLowerInvariant().Contains(query) ||
                                   s.CommandText.ToLowerInvariant().Contains(query) ||
                                   (s.Description ?? string.Empty).ToLowerInvariant().Contains(query);

                if (matchesCat && matchesQuery)
                {
                    filteredSnippets.Add(s);
                }
            }
        }

        categoryCombo.SelectionChanged += (s, args) => ApplyFilter();
        searchBox.TextChanged += (s, args) => ApplyFilter();

        var list = new ListView
        {
            ItemsSource = filteredSnippets,
            MaxHeight = 320
        };

        // Enhanced premium template with Category tags
        list.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
                <Grid Margin=""0,4"">
                    <StackPanel Spacing=""2"">
                        <StackPanel Orientation=""Horizontal"" Spacing=""8"">
                            <TextBlock Text=""{Binding Title}"" FontWeight=""Bold""/>
                            <Border Background=""#16335B"" CornerRadius=""3"" Padding=""5,1"">
                                <TextBlock Text=""{Binding Category}"" FontSize=""10"" Foreground=""#00D4FF""/>
                            </Border>
                        </StackPanel>
                        <TextBlock Text=""{Binding CommandText}"" FontFamily=""Cascadia Mono, Consolas"" Foreground=""#00D4FF"" FontSize=""12"" TextWrapping=""Wrap""/>
                        <TextBlock Text=""{Binding Description}"" Foreground=""#8FA8C8"" FontSize=""11""/>
                    </StackPanel>
                </Grid>
            </DataTemplate>");

        var panel = new StackPanel { Width = 440, Spacing = 8 };
        panel.Children.Add(categoryCombo);
        panel.Children.Add(searchBox);
        panel.Children.Add(list);

        var dialog = new ContentDialog
        {
            Title = "Command Snippets Library",
            Content = panel,
            PrimaryButtonText = "Execute Selected",
            CloseButtonText = "Close",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && list.SelectedItem is CommandSnippet selected)
        {
            // Snippets flagged for confirmation need a second Run click; its default button is
            // Cancel.
            if (selected.RequiresConfirmation)
            {
                var confirmDialog = new ContentDialog
                {
                    Title = "Confirm Snippet Execution",
                    Content = $"Run '{selected.Title}'?\n\n{selected.CommandText}",
                    PrimaryButtonText = "Run",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Content.XamlRoot
                };
                if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;
            }
            await ViewModel.ExecuteSnippetAsync(selected);
        }
    }

    private async void OnSftpClicked(object sender, RoutedEventArgs e)
    {
        // SFTP opens over the selected tab, so it needs one.
        if (ViewModel.SelectedTab == null)
        {
            var dialog = new ContentDialog
            {
                Title = "No Active Session",
                Content = "Please connect to an SSH session first before opening the SFTP client.",
                CloseButtonText = "OK",
                XamlRoot = Content.XamlRoot
            };
            await dialog.ShowAsync();
            return;
        }

        await ViewModel.OpenSftpForActiveSessionAsync();
    }

    private void OnCloseSftpClicked(object sender, RoutedEventArgs e)
    {
        // The pane is hidden before the client is disposed, then the reference is cleared so the
        // drawer binding lets go of it.
        ViewModel.IsSftpPaneOpen = false;
        ViewModel.CurrentSftp?.Dispose();
        ViewModel.CurrentSftp = null;
    }

    private async void OnReconnectClicked(object sender, RoutedEventArgs e)
    {
        await ViewModel.ReconnectActiveTabAsync();
    }

    private async void OnDisconnectClicked(object sender, RoutedEventArgs e)
    {
        await ViewModel.DisconnectActiveTabAsync();
    }

    private async void OnImportClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Import SSH Sessions",
            Content = "Choose a source to import saved SSH sessions from:",
            PrimaryButtonText = "Import PuTTY (Registry)",
            SecondaryButtonText = "Import OpenSSH (~/.ssh/config)",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        int count = 0;
        if (result == ContentDialogResult.Primary)
        {
            count = await ViewModel.ImportFromPuttyAsync();
        }
        else if (result == ContentDialogResult.Secondary)
        {
            count = await ViewModel.ImportFromOpenSshConfigAsync();
        }
        else
        {
            return;
        }

        var completeDialog = new ContentDialog
        {
            Title = "Import Complete",
            Content = $"Imported {count} session(s).",
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        await completeDialog.ShowAsync();
    }

    private async void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        var binaryPathBox = new TextBox
        {
            Header = "OpenSSH Executable Path",
            Text = ViewModel.Settings.OpenSshBinaryPath
        };
        var portBox = new TextBox
        {
            Header = "Default SSH Port",
            Text = ViewModel.Settings.DefaultPort.ToString()
        };
        var timeoutBox = new TextBox
        {
            Header = "Connection Timeout (Seconds)",
            Text = ViewModel.Settings.DefaultTimeoutSeconds.ToString()
        };
        var keepaliveBox = new TextBox
        {
            Header = "Keepalive Interval (Seconds)",
            Text = ViewModel.Settings.DefaultKeepaliveIntervalSeconds.ToString()
        };
        var autoReconnectBox = new CheckBox
        {
            Content = "Auto-reconnect on connection drop",
            IsChecked = ViewModel.Settings.AutoReconnect
        };
        var redactLogsBox = new CheckBox
        {
            Content = "Redact secrets in terminal logs",
            IsChecked = ViewModel.Settings.RedactSecretsInLogs
        };

        var panel = new StackPanel { Width = 360, Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "ZalveBex Settings", FontWeight = Microsoft.UI.Text.FontWeights.Bold });
        panel.Children.Add(binaryPathBox);
        panel.Children.Add(portBox);
        panel.Children.Add(timeoutBox);
        panel.Children.Add(keepaliveBox);
        panel.Children.Add(autoReconnectBox);
        panel.Children.Add(redactLogsBox);

        var dialog = new ContentDialog
        {
            Title = "Application Settings",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Each field is written only when valid; blank or out-of-range input keeps the
            // previous value without a message.
            if (!string.IsNullOrWhiteSpace(binaryPathBox.Text))
            {
                ViewModel.Settings.OpenSshBinaryPath = binaryPathBox.Text.Trim();
            }
            // The port must be in 1–65535 and the timeout at least 1 second. A keepalive of 0 is
            // accepted.
            if (int.TryParse(portBox.Text.Trim(), out int port) && port >= 1 && port <= 65535)
            {
                ViewModel.Settings.DefaultPort = port;
            }
            if (int.TryParse(timeoutBox.Text.Trim(), out int timeout) && timeout >= 1)
            {
                ViewModel.Settings.DefaultTimeoutSeconds = timeout;
            }
            if (int.TryParse(keepaliveBox.Text.Trim(), out int keepalive) && keepalive >= 0)
            {
                ViewModel.Settings.DefaultKeepaliveIntervalSeconds = keepalive;
            }
            // An indeterminate checkbox counts as unchecked.
            ViewModel.Settings.AutoReconnect = autoReconnectBox.IsChecked ?? false;
            ViewModel.Settings.RedactSecretsInLogs = redactLogsBox.IsChecked ?? false;

            await ViewModel.SaveSettingsAsync();
        }
    }
}
